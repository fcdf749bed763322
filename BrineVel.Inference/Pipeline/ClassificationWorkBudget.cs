namespace BrineVel.Inference.Pipeline;

/// <summary>
/// Bounds ONNX expansion with a decaying cost estimate. High-resolution or slow models can therefore
/// use only the work that fits in one capture interval, without requiring users to tune a batch size.
/// </summary>
internal sealed class ClassificationWorkBudget
{
    private int batchSize;
    private double? millisecondsPerItem;
    private const double TargetMilliseconds = 80;

    internal int TakeCount(int pending, int batch)
    {
        // A different batch size invalidates the learned cost, because the per item cost was
        // measured under the old batch.
        if (batchSize != batch)
        {
            batchSize = batch;
            millisecondsPerItem = null;
        }
        if (millisecondsPerItem is not { } cost)
        {
            // With no measurement yet, one batch is taken.
            return Math.Min(pending, batch);
        }
        // The 0.01 floor avoids dividing by zero; e.g. a cost of 2.5 ms allows floor(80 / 2.5) =
        // 32 items.
        int affordable = (int)Math.Floor(TargetMilliseconds / Math.Max(0.01, cost));
        // Below the pending count the result is rounded down to whole batches and never drops
        // under one batch; e.g. affordable 70 with batch 16 gives 64.
        return affordable >= pending ? pending : Math.Min(pending, Math.Max(batch, affordable / batch * batch));
    }

    internal void Record(int count, TimeSpan elapsed)
    {
        // Zero or negative counts would divide by zero or skew the estimate, so they are ignored.
        if (count <= 0)
        {
            return;
        }
        double cost = Math.Max(0.01, elapsed.TotalMilliseconds / count);
        // The average decays at 75/25 but never falls below the latest cost, so a slow run raises
        // the estimate at once while faster runs lower it only gradually.
        millisecondsPerItem = millisecondsPerItem is { } previous ? Math.Max(cost, (previous * 0.75) + (cost * 0.25)) : cost;
    }
}
