/*
 * Runs a caller-supplied sync delegate on a background task, waking early whenever RequestNow
 * releases a one-slot semaphore. Start launches the loop once, and Completion lets the owner await
 * it. A true result schedules the next run after the regular interval, while false or an exception
 * shortens the wait by exponential backoff, and random jitter is added to every delay.
 */
namespace BrineVel.App;

/// <summary>Runs the already-single-flight price synchronization every five minutes, retrying sooner after failures.</summary>
internal sealed class PriceAutoRefreshLoop
{
    private readonly Func<CancellationToken, Task<bool>> _synchronize;
    /// <summary>
    /// A maximum count of 1 collapses repeated RequestNow calls into a single pending wake.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly TimeSpan _regularInterval;
    private readonly TimeSpan _retryInterval;
    private readonly Func<TimeSpan> _jitter;
    private Task? _running;

    public PriceAutoRefreshLoop(
        Func<CancellationToken, Task<bool>> synchronize,
        TimeSpan? regularInterval = null,
        TimeSpan? retryInterval = null,
        Func<TimeSpan>? jitter = null)
    {
        _synchronize = synchronize;
        _regularInterval = regularInterval ?? TimeSpan.FromMinutes(5);
        _retryInterval = retryInterval ?? TimeSpan.FromSeconds(30);
        // The default jitter is a whole number of seconds from 0 to 30 inclusive.
        _jitter = jitter ?? (() => TimeSpan.FromSeconds(Random.Shared.Next(0, 31)));
    }

    /// <summary>
    /// Completes at once before Start; after that it ends normally rather than faulting when the
    /// token cancels the loop.
    /// </summary>
    public Task Completion => _running ?? Task.CompletedTask;

    public void Start(CancellationToken cancellation)
    {
        if (_running is not null)
        {
            throw new InvalidOperationException("Price refresh already started.");
        }

        _running = RunAsync(cancellation);
    }

    /// <summary>Wakes the loop so a user-triggered sync runs immediately.</summary>
    public void RequestNow()
    {
        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // A wake-up is already pending.
        }
    }

    private async Task RunAsync(CancellationToken cancellation)
    {
        var failures = 0;
        // The first sync waits a full interval plus jitter unless it is woken sooner.
        var delay = _regularInterval + _jitter();
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                await _wake.WaitAsync(delay, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                bool referenceOutcomePublished;
                try
                {
                    referenceOutcomePublished = await _synchronize(cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    return;
                }
                catch
                {
                    // Any other exception, including a cancellation not raised by this token,
                    // counts as a failure and the loop keeps going.
                    referenceOutcomePublished = false;
                }

                // A published outcome resets the backoff; each failure doubles the jittered
                // retry delay, capped at the regular interval.
                failures = referenceOutcomePublished ? 0 : Math.Min(failures + 1, 8);
                // With the defaults, failures 1 to 4 give 30, 60, 120 and 240 s, and a fifth gives
                // 480 s, capped at 300 s, with jitter added after the cap.
                delay = (referenceOutcomePublished ? _regularInterval
                    : TimeSpan.FromSeconds(Math.Min(
                        _retryInterval.TotalSeconds * Math.Pow(2, failures - 1),
                        _regularInterval.TotalSeconds))) + _jitter();
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Owner shutdown.
        }
    }
}
