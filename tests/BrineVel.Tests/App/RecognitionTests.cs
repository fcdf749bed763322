using BrineVel.App;
using BrineVel.Auth;
using BrineVel.Core;
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Pipeline;
using BrineVel.Inference.Postprocessing;
using BrineVel.Inference.Runtime;
using BrineVel.Platform.Windows;
using BrineVel.Tests.Core;
using BrineVel.Tests.Inference;
using BrineVel.Tests.InferencePipeline;
using BrineVel.Tests.PriceSync;
using Microsoft.Extensions.Time.Testing;

namespace BrineVel.Tests.App;

public sealed class RecognitionTests
{
    private const string ClassifierId = "general-cls-test-onnx-dynamic";

    /// <summary>
    /// The tiny ONNX classifier's package with catalogue names in its class map; the class it
    /// always ranks first (the last) is the bandage.
    /// </summary>
    private static Dictionary<string, ReadOnlyMemory<byte>> ClassifierPackage(string[] names) =>
        InferenceTestData.Package(ClassifierId, InferenceTestData.Classifier(names.Length), names.Length, names: names);

    /// <summary>A 1280 x 720 harvest page: the rendered title and a backpack of 3 x 2 cards.</summary>
    private static (byte[] Pixels, List<YoloDetection> Detections) HarvestPage()
    {
        var (pixels, width, _, detections) = PipelineImages.Inventory(1280, 720, background: 20, left: 600, top: 200);
        PipelineImages.Title(pixels, width, "本局收获", 200, 100);
        return (pixels, detections);
    }

    [Fact]
    public void CapturedHarvestPageIsRecognizedPricedAndTotalled()
    {
        var (pixels, detections) = HarvestPage();
        string[] names = ["物品0", "物品1", "物品2", "弹力绷带"];
        using var package = InMemoryModelPackageLoader.Load(ClassifierPackage(names));
        // The tiny classifier ranks its last class first at about 0.46, so the test lowers the
        // acceptance floors to that; every other rule stays as shipped.
        var options = new FrameRecognitionOptions
        {
            UseGeneralClassifierOnly = true, LocalizedTitleOcrBudget = 0,
            GeneralClassifierThreshold = 0.4f, GeneralClassifierMinimumConfidence = 0.4f, GeneralClassifierMinimumMargin = 0.1f,
        };
        using var recognizer = new WindowsFrameRecognizer(new FixedDetector(detections), null,
            new OrtItemClassifier(package, ClassifierId, InferenceProvider.Cpu), null, names, options: options);
        var time = new FakeTimeProvider();
        var now = DateTimeOffset.UtcNow;
        var prices = PriceCatalogTests.SignedCatalog(now, SignedFeed.Item(4001, "弹力绷带", 10_000, now.AddHours(-1)));
        // The worker is not disposed here: that closes its overlay window, which is WPF.
        var worker = new RecognitionWorker(() => new RecognitionGateDecision(false, "login_required", null), prices, time: time);
        worker.Attach(recognizer);
        using var gate = worker.PageGate!;

        // The page title has to be seen twice before the recognizer runs.
        Assert.Empty(worker.Process(PipelineImages.Frame(pixels, 1280, 720)).Labels);
        time.Advance(TimeSpan.FromMilliseconds(300));
        var shown = worker.Process(PipelineImages.Frame(pixels, 1280, 720));

        Assert.Equal(6, shown.Labels.Length);
        Assert.NotNull(shown.HarvestHeader);
        Assert.All(shown.Labels, label =>
        {
            Assert.Equal(("弹力绷带", "df-tid-4001", PriceState.Fresh), (label.Name, label.StableItemId, label.PriceEvidence?.State));
            Assert.Equal("0.87w", OverlayLayout.FormatLabelPrice(label)?.text);
        });
        // The safe box holding the top row of three cards totals their net prices.
        var safeBox = new SafeBoxSummary(new LabelBounds(600, 210, 60, 20), new LabelBounds(660, 210, 120, 20), new LabelBounds(640, 270, 210, 80));
        Assert.Equal("总值：26,100", safeBox.TextFor(shown.Labels));
    }

    [Theory]
    [InlineData("红点瞄准镜", true, true, false, false)]     // attachment: only its own flag counts
    [InlineData("弹力绷带", true, false, true, false)]       // medicine
    [InlineData("不在目录里的物品", false, true, true, false)] // unknown items count as materials
    public void DisplayFilterKeepsALabelByItsKind(string name, bool materials, bool medicines, bool attachments, bool kept)
    {
        var frame = new LabelFrame(FrameId.New(), DateTimeOffset.UnixEpoch, new TargetId("game"), new Viewport(0, 0, 100, 100),
            [new Label(name, new LabelBounds(0, 0, 10, 10))], new Dictionary<string, string>()) { HarvestHeader = new LabelBounds(0, 0, 50, 10) };

        var filtered = RecognitionDisplayFilter.Apply(frame, new RecognitionDisplayScope(materials, medicines, attachments));

        Assert.Equal(kept, !filtered.Labels.IsEmpty);
        Assert.Equal(frame.HarvestHeader, filtered.HarvestHeader);
    }

    [Theory]
    [InlineData(PriceState.Fresh, "数据正常", nameof(UiStatusTone.Success))]
    [InlineData(PriceState.Partial, "部分价格已过期", nameof(UiStatusTone.Warning))]
    [InlineData(PriceState.Stale, "数据已过期", nameof(UiStatusTone.Warning))]
    [InlineData(PriceState.Unavailable, "价格服务异常", nameof(UiStatusTone.Error))]
    [InlineData(PriceState.Invalid, "价格服务异常", nameof(UiStatusTone.Error))]
    [InlineData(PriceState.Missing, "数据不完整", nameof(UiStatusTone.Warning))]
    public void StatusShowsThePriceState(PriceState state, string text, string tone) =>
        Assert.Equal(new UiStatus(text, Enum.Parse<UiStatusTone>(tone)),
            RecognitionStatusMapper.Map(RecognitionLifecycleState.Running, true, true, false, state, true).Price);

    [Theory]
    [InlineData(nameof(RecognitionLifecycleState.Stopped), "已关闭", "已关闭", "已关闭")]
    [InlineData(nameof(RecognitionLifecycleState.Starting), "启动中", "未检测到游戏", "已关闭")]
    [InlineData(nameof(RecognitionLifecycleState.WaitingForGame), "等待游戏", "未检测到游戏", "已关闭")]
    [InlineData(nameof(RecognitionLifecycleState.ValidatingModel), "模型验证中", "已关闭", "已关闭")]
    [InlineData(nameof(RecognitionLifecycleState.Running), "运行中", "已关闭", "已开启")]
    [InlineData(nameof(RecognitionLifecycleState.Stopping), "停止中", "已关闭", "已关闭")]
    [InlineData(nameof(RecognitionLifecycleState.Error), "错误", "已关闭", "已关闭")]
    public void StatusShowsTheLifecycle(string state, string text, string game, string overlay)
    {
        var lifecycle = Enum.Parse<RecognitionLifecycleState>(state);
        var status = RecognitionStatusMapper.Map(lifecycle, false, false, false, PriceState.Fresh, true);

        Assert.Equal((text, game, overlay), (status.Lifecycle.Text, status.Game.Text, status.Overlay.Text));
        // A detected game is green only while running.
        Assert.Equal(lifecycle == RecognitionLifecycleState.Running ? UiStatusTone.Success : UiStatusTone.Warning,
            RecognitionStatusMapper.Map(lifecycle, true, false, false, PriceState.Fresh, true).Game.Tone);
        Assert.Equal(lifecycle == RecognitionLifecycleState.Error ? "启动失败" : "已关闭", status.Model.Text);
    }

    [Fact]
    public void PressGateCountsEachKeyDownOnceWhicheverReportComesFirst()
    {
        var gate = new HotkeyPressGate(100, pressed: true);
        // Held when the gate was made: neither the held key nor an older queued message fires.
        Assert.False(gate.Observe(true, 108));
        Assert.False(gate.NativeMessage(90, 110, true));
        Assert.False(gate.Observe(false, 150));

        // The native message counts the press; sampling the same held key does not.
        Assert.True(gate.NativeMessage(160, 165, true));
        Assert.False(gate.Observe(true, 170));
        Assert.False(gate.Observe(false, 200));

        // Sampling counts the press; its native message, even arriving after the release, does not.
        Assert.True(gate.Observe(true, 300));
        Assert.False(gate.NativeMessage(298, 305, true));
        Assert.False(gate.Observe(false, 320));
        Assert.False(gate.NativeMessage(299, 330, false));

        // A tap too short for the sampling still counts once through its message.
        Assert.True(gate.NativeMessage(400, 410, false));
        Assert.False(gate.Observe(false, 416));
    }
}
