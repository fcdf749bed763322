/*
 * Turns the recognition lifecycle, the model and game flags, the price state and the overlay
 * setting into five label-and-tone pairs for display. Map keeps no state. Each pair is chosen from
 * its own inputs, with the lifecycle also steering the model, game and overlay choices. The
 * snapshot then bundles the five pairs in a fixed order.
 */
namespace BrineVel.App;

/// <summary>
/// Pairs a display label with a tone. The tones chosen here are Success, Warning, Error and Idle.
/// </summary>
internal sealed record UiStatus(string Text, UiStatusTone Tone);

internal sealed record RecognitionStatusSnapshot(
    UiStatus Lifecycle,
    UiStatus Model,
    UiStatus Game,
    UiStatus Price,
    UiStatus Overlay);

internal static class RecognitionStatusMapper
{
    /// <summary>
    /// Worked case: Running with a detected game, a model that is neither ready nor verifying, and
    /// Fresh prices. This yields Running/Success, the closed model label with Idle, the captured
    /// game label with Success, and fresh data with Success.
    /// </summary>
    public static RecognitionStatusSnapshot Map(
        RecognitionLifecycleState lifecycle,
        bool gameDetected,
        bool modelReady,
        bool modelVerifying,
        BrineVel.Core.PriceState priceState,
        bool overlayEnabled)
    {
        // Any lifecycle value not listed, including an undefined numeric value, falls through to
        // the closed label with the Idle tone.
        var lifecycleStatus = lifecycle switch
        {
            RecognitionLifecycleState.Starting => new UiStatus("启动中", UiStatusTone.Warning),
            RecognitionLifecycleState.WaitingForGame => new UiStatus("等待游戏", UiStatusTone.Warning),
            RecognitionLifecycleState.ValidatingModel => new UiStatus("模型验证中", UiStatusTone.Warning),
            RecognitionLifecycleState.Running => new UiStatus("运行中", UiStatusTone.Success),
            RecognitionLifecycleState.Stopping => new UiStatus("停止中", UiStatusTone.Warning),
            RecognitionLifecycleState.Error => new UiStatus("错误", UiStatusTone.Error),
            _ => new UiStatus("已关闭", UiStatusTone.Idle)
        };

        // Verifying outranks ready. A model that is not ready reports failure only when the
        // lifecycle is Error; otherwise it shows as closed.
        var model = modelVerifying
            ? new UiStatus("模型验证中", UiStatusTone.Warning)
            : modelReady
                ? new UiStatus("运行正常", UiStatusTone.Success)
                : lifecycle == RecognitionLifecycleState.Error
                    ? new UiStatus("启动失败", UiStatusTone.Error)
                    : new UiStatus("已关闭", UiStatusTone.Idle);
        // A detected game is green only while Running. During start-up, validation or stopping it
        // stays a warning.
        var game = gameDetected
            ? new UiStatus("已捕获", lifecycle == RecognitionLifecycleState.Running ? UiStatusTone.Success : UiStatusTone.Warning)
            : lifecycle is RecognitionLifecycleState.Starting or RecognitionLifecycleState.WaitingForGame
                ? new UiStatus("未检测到游戏", UiStatusTone.Warning)
                : new UiStatus("已关闭", UiStatusTone.Idle);
        // Unavailable and Invalid produce the same label and Error tone, so the display cannot
        // tell them apart. Any other price state shows the incomplete-data warning.
        var price = priceState switch
        {
            BrineVel.Core.PriceState.Fresh => new UiStatus("数据正常", UiStatusTone.Success),
            BrineVel.Core.PriceState.Partial => new UiStatus("部分价格已过期", UiStatusTone.Warning),
            BrineVel.Core.PriceState.Stale => new UiStatus("数据已过期", UiStatusTone.Warning),
            BrineVel.Core.PriceState.Unavailable => new UiStatus("价格服务异常", UiStatusTone.Error),
            BrineVel.Core.PriceState.Invalid => new UiStatus("价格服务异常", UiStatusTone.Error),
            _ => new UiStatus("数据不完整", UiStatusTone.Warning)
        };
        // The overlay counts as on only while Running, even when it is enabled.
        var overlay = lifecycle == RecognitionLifecycleState.Running && overlayEnabled
            ? new UiStatus("已开启", UiStatusTone.Success)
            : new UiStatus("已关闭", UiStatusTone.Idle);

        // The arguments must follow the record's positional order: Lifecycle, Model, Game, Price,
        // Overlay. All five share one type, so a swap would compile and mislabel the display.
        return new RecognitionStatusSnapshot(lifecycleStatus, model, game, price, overlay);
    }
}
