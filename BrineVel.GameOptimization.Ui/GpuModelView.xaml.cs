/*
 * Shows each graphics adapter and driver version from IGpuModelService in one text block, read
 * again on every Loaded event; an empty list or a failed read becomes a message in that text
 * block.
 */
using System.Windows.Controls;

namespace BrineVel.GameOptimization.Ui;

public partial class GpuModelView : UserControl
{
    private readonly IGpuModelService _gpu;

    public GpuModelView(IGpuModelService gpu)
    {
        _gpu = gpu ?? throw new ArgumentNullException(nameof(gpu));
        InitializeComponent();
        // Read again each time the view is shown, e.g. after a driver update.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            var models = await _gpu.ReadAsync();
            ModelsText.Text = models.Count == 0
                ? "未找到显卡信息。"
                : string.Join("\n", models.Select(model => string.IsNullOrEmpty(model.DriverVersion) ? model.Name : $"{model.Name} · 驱动 {model.DriverVersion}"));
        }
        catch (Exception error)
        {
            // Every exception is caught here because the Loaded handler that awaits this method
            // has nowhere else to report it.
            ModelsText.Text = "显卡信息读取失败：" + error.Message;
        }
    }
}
