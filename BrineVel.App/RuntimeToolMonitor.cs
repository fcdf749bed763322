/*
 * Polls a check delegate on a background task and stops at the first result whose ShouldBlock is
 * set, passing it to onBlocked. Start returns null when StartupToolGuard.IsEnabled is false, so
 * callers must handle a missing monitor. Dispose cancels the loop and disposes the token source
 * only once Completion has finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrineVel.App;

internal sealed class RuntimeToolMonitor : IDisposable
{
    internal static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 0 or 1; swapped atomically so only the first Dispose call does any work.
    /// </summary>
    private int _disposed;

    internal Task Completion { get; }

    internal static RuntimeToolMonitor? Start(Action<StartupToolCheck> onBlocked)
    {
        return StartupToolGuard.IsEnabled
            ? new RuntimeToolMonitor(StartupToolGuard.Check, onBlocked, ScanInterval)
            : null;
    }

    private readonly CancellationTokenSource _stop = new();

    internal RuntimeToolMonitor(Func<StartupToolCheck> check, Action<StartupToolCheck> onBlocked, TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval));
        }

        var token = _stop.Token;
        Completion = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // The wait comes before the check, so the first probe runs one interval after
                    // construction (5 seconds via Start).
                    await Task.Delay(interval, token).ConfigureAwait(false);
                    StartupToolCheck result;
                    try
                    {
                        result = check();
                    }
                    catch (Exception)
                    {
                        // A failed probe is skipped; the next scan tries again.
                        continue;
                    }

                    // A probe that finishes after Dispose has cancelled must not report a block.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    if (result.ShouldBlock)
                    {
                        // Runs on a thread-pool thread; an exception thrown here faults
                        // Completion.
                        onBlocked(result);
                        return;
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Normal shutdown.
            }
        });
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stop.Cancel();
        // The token source outlives the loop, whether it ends by cancellation, a block or a fault.
        Completion.ContinueWith(
            static (_, state) => ((CancellationTokenSource)state!).Dispose(),
            _stop,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
