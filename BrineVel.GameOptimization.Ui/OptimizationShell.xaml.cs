/*
 * Builds a bar of toggle-styled radio buttons above one content area. The first page stacks the
 * graphics view above the optimize view, and the other three pages reuse a single GameToolsView
 * that is switched by page key. The shell relays the running-operation events of both views,
 * disables the bar while either view is busy, and raises the event again as its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BrineVel.GameOptimization.Ui;

/// <summary>
/// Hosts one-click optimize (with the graphics card above it) and the power, NVIDIA and filter
/// pages of GameToolsView. Page switches are locked while either view runs an operation.
/// </summary>
public partial class OptimizationShell : UserControl
{
    private readonly OptimizationView _optimization;
    private readonly GameToolsView _tools;

    public OptimizationShell(OptimizationView optimization, GpuModelView gpu, IPowerPlanService power, IGameOptimizationService system, FrameworkElement filters)
    {
        _optimization = optimization ?? throw new ArgumentNullException(nameof(optimization));
        ArgumentNullException.ThrowIfNull(gpu);
        // InitializeComponent must run before AddPage, which fills Navigation and PageContent.
        // _tools must also exist before the pages are added, because their handlers call it.
        InitializeComponent();
        _tools = new GameToolsView(power, system, filters);
        var home = new DockPanel();
        DockPanel.SetDock(gpu, Dock.Top);
        home.Children.Add(gpu);
        home.Children.Add(optimization);
        AddPage("一键优化", home, null);
        AddPage("电源计划", _tools, "power");
        AddPage("NVIDIA 电源管理", _tools, "nvidia");
        AddPage("画面滤镜", _tools, "filters");
        optimization.OperationRunningChanged += OnOperationRunningChanged;
        _tools.OperationRunningChanged += OnOperationRunningChanged;
    }

    public bool IsOperationRunning => _optimization.IsOperationRunning || _tools.IsOperationRunning;
    public event EventHandler? OperationRunningChanged;

    private void AddPage(string title, FrameworkElement content, string? toolPage)
    {
        var button = new RadioButton
        {
            Content = title,
            GroupName = "OptimizationPages",
            Style = (Style)FindResource(typeof(ToggleButton)),
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The shared tools view is switched to its page before it becomes the content. The home
        // page passes a null key and skips the switch.
        button.Checked += (_, _) =>
        {
            if (toolPage is not null) _tools.ShowPage(toolPage);
            PageContent.Content = content;
        };
        Navigation.Children.Add(button);
        // The first page is shown at construction.
        if (Navigation.Children.Count == 1) button.IsChecked = true;
    }

    private void OnOperationRunningChanged(object? sender, EventArgs e)
    {
        // Both flags are read again, so the bar stays disabled until neither view reports a
        // running operation.
        Navigation.IsEnabled = !IsOperationRunning;
        OperationRunningChanged?.Invoke(this, EventArgs.Empty);
    }
}
