/*
 * Turns runtime snapshots and consent or statistics-policy updates into usage batches through the
 * accumulator, holds them in a bounded queue, and sends heartbeats and usage through the
 * transport. The public mutators change shared state under `_gate`, and `Update` signals the
 * single-slot wake channel. `Start` adds a one-second timer that feeds the same channel, and
 * `RunAsync` turns each wake into one `PumpAsync` pass, with `_pump` making passes run one at a
 * time. A pass sends queued usage only after a heartbeat's policy acknowledgment. Identity
 * changes, `Revoke` and consent changes bump counters and replace token sources, so in-flight or
 * queued work from before is cancelled or discarded.
 */
using System.Threading.Channels;
using System.Diagnostics;

namespace BrineVel.ClientObservability;

public sealed class ObservationReporter : IAsyncDisposable
{
    private readonly TimeProvider _time;
    private readonly IObservationTransport _transport;
    private readonly ObservationOptions _options;
    private readonly Func<double> _random;
    private readonly Action<ObservationDiagnostic>? _diagnostic;
    private readonly UsageSessionAccumulator _usage;
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one `PumpAsync` run at a time, whether it is called by the background loop or
    /// directly.
    /// </summary>
    private readonly SemaphoreSlim _pump = new(1, 1);
    /// <summary>
    /// Capacity one with DropWrite, so timer ticks and updates that arrive before the loop reads
    /// fold into a single pending wake.
    /// </summary>
    private readonly Channel<bool> _wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
    /// <summary>
    /// Cancelled only by disposal; `_accountLifetime` is replaced on identity change or `Revoke`,
    /// and `_usageLifetime` on every `ResetUsage`, each cancelling sends still in flight.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource _accountLifetime = new();
    private CancellationTokenSource _usageLifetime = new();
    private readonly Queue<Pending> _queue = [];
    private ObservationRuntime? _state;
    private ObservationConsent _heartbeatConsent = new(false, null);
    private bool _consent;
    private bool _disposed;
    /// <summary>
    /// Incremented on identity change and `Revoke`; queued items carry the value they were queued
    /// under and are skipped or pruned once it differs.
    /// </summary>
    private long _generation;
    private long _lastSample;
    private DateTimeOffset _lastSampleUtc;
    private bool _hasSample;
    /// <summary>
    /// Monotonic timestamps from `_time.GetTimestamp`; a value at or below the current timestamp
    /// means the send is due now.
    /// </summary>
    private long _nextHeartbeat;
    private long _nextUsage;
    private int _heartbeatFailures;
    private int _usageFailures;
    private DateTimeOffset? _grantedAt;
    private ObservationStatisticsPolicy? _statisticsPolicy;
    private bool _policyProtocol, _policyReady, _statisticsPaused, _legacyRequestedEnabled, _consentAcknowledged;
    /// <summary>
    /// Bumped whenever consent or policy inputs change; the pump compares it before and after each
    /// await to drop stale results.
    /// </summary>
    private long _consentRevision;
    /// <summary>
    /// Running total of `Bytes` over the items in `_queue`.
    /// </summary>
    private int _queueBytes;
    private Task? _run;
    private ITimer? _timer;
    public Guid ClientInstanceId { get; } = Guid.NewGuid();
    public int PendingBatches { get { lock (_gate) return _queue.Count; } }
    /// <summary>
    /// Counts calls that actually started the loop; `_run` is never cleared, so it stays at one or
    /// zero.
    /// </summary>
    public int BackgroundStarts { get; private set; }

    public ObservationReporter(IObservationTransport transport, TimeProvider? time = null, ObservationOptions? options = null, Func<double>? random = null, Action<ObservationDiagnostic>? diagnostic = null)
    {
        _transport = transport; _time = time ?? TimeProvider.System; _options = options ?? new();
        // Ranges: 1 to 256 batches, 1 KiB to 4 MiB, queue age up to seven days, and an interval
        // larger than its jitter, so the jittered heartbeat interval stays positive.
        if (_options.MaximumQueuedBatches is < 1 or > 256 || _options.MaximumQueueBytes is < 1024 or > 4_194_304 || _options.MaximumQueueAge <= TimeSpan.Zero ||
            _options.MaximumQueueAge > TimeSpan.FromDays(7) || _options.MaximumSampleGap <= TimeSpan.Zero ||
            _options.RequestTimeout <= TimeSpan.Zero || _options.HeartbeatInterval <= _options.HeartbeatJitter ||
            _options.HeartbeatJitter < TimeSpan.Zero || _options.ActivityInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options));
        _random = random ?? Random.Shared.NextDouble; _diagnostic = diagnostic; _usage = new(_time, _options.ActivityInterval);
    }

    public void Start()
    {
        lock (_gate)
        {
            // Repeat calls and calls after disposal do nothing.
            if (_disposed || _run is not null) return;
            BackgroundStarts++;
            // The timer fires at once and then every second; its callback only signals the
            // channel.
            _timer = _time.CreateTimer(_ => _wake.Writer.TryWrite(true), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            _run = Task.Run(RunAsync);
        }
    }

    public void Update(ObservationRuntime state, bool consent, DateTimeOffset? grantedAtUtc = null, ObservationConsent? serverConsent = null)
        => UpdateCore(state, consent, null, false, grantedAtUtc, serverConsent);

    public void Update(ObservationRuntime state, ObservationStatisticsPolicy? policy)
    {
        // This overload always takes the policy path, even with a null policy; usage is enabled
        // only when the normalized policy says so.
        var normalized = policy is null ? null : ObservationWire.NormalizeStatisticsPolicy(policy);
        UpdateCore(state, normalized?.Enabled == true, normalized, true, null, null);
    }

    private void UpdateCore(ObservationRuntime state, bool enabled, ObservationStatisticsPolicy? policy, bool policyProtocol, DateTimeOffset? grantedAtUtc, ObservationConsent? serverConsent)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_gate)
        {
            if (_disposed) return;
            long now = _time.GetTimestamp(); DateTimeOffset utcNow = _time.GetUtcNow();
            // Ordinal comparison of all three keys; on the first call any non-null key counts as a
            // change, because the previous state is null.
            if (!StringComparer.Ordinal.Equals(_state?.AccountKey, state.AccountKey) || !StringComparer.Ordinal.Equals(_state?.DeviceKey, state.DeviceKey) ||
                !StringComparer.Ordinal.Equals(_state?.AuthenticationSessionKey, state.AuthenticationSessionKey))
            {
                // Cancels heartbeat and usage sends still running for the previous identity before
                // the queue and counters are reset.
                _accountLifetime.Cancel(); _accountLifetime.Dispose(); _accountLifetime = new();
                ResetUsage(); _generation++; _nextHeartbeat = now; _heartbeatFailures = 0;
                _consentAcknowledged = false; _statisticsPaused = false; _legacyRequestedEnabled = false; _grantedAt = null; _hasSample = false;
            }
            // An explicit grant time wins; otherwise the server's grant is used only when the
            // server reports consent as enabled.
            DateTimeOffset? grant = grantedAtUtc?.ToUniversalTime() ?? (serverConsent?.Enabled == true ? serverConsent.GrantedAtUtc?.ToUniversalTime() : null);
            // On the legacy path without a grant, the previous grant carries over only if the
            // previous call was also legacy and enabled; the policy path never has a grant.
            DateTimeOffset? requestedGrant = enabled && !policyProtocol ? grant ?? (!_policyProtocol && _legacyRequestedEnabled ? _grantedAt : null) : null;
            // Example: a grant at 10:00 with the clock at 09:59 gives false, and at 10:00 gives
            // true; a server consent that is explicitly disabled always gives false.
            bool currentConsent = enabled && !policyProtocol && requestedGrant is { } g && g <= utcNow &&
                serverConsent?.Enabled != false;
            ObservationConsent nextHeartbeatConsent = currentConsent ? new(true, requestedGrant) : new(false, null);
            bool consentChanged = _policyProtocol != policyProtocol || _statisticsPolicy != policy || _heartbeatConsent != nextHeartbeatConsent;
            // Any change in consent inputs lifts a pause set earlier.
            if (consentChanged) _statisticsPaused = false;
            bool policyApplied = policyProtocol && policy is not null && utcNow >= policy.EffectiveFromUtc;
            // Usage counts only once a policy is effective or, on the legacy path, once the grant
            // time has passed; a policy that takes effect tomorrow keeps this false until then.
            bool currentUsageConsent = enabled && !_statisticsPaused && (policy is null || policyApplied) &&
                (policyProtocol || requestedGrant is not { } localGrant || utcNow >= localGrant);
            // Any change drops queued usage, invalidates the acknowledgment and makes the next
            // heartbeat due at once, so the server sees the new consent before more usage goes
            // out.
            if (consentChanged || _policyReady != policyApplied || _consent != currentUsageConsent)
            {
                ResetUsage(); _hasSample = false; _consentRevision++; _consentAcknowledged = false;
                _nextHeartbeat = now; _heartbeatConsent = nextHeartbeatConsent; _statisticsPolicy = policy; _policyProtocol = policyProtocol; _policyReady = policyApplied;
            }
            _grantedAt = requestedGrant;
            _legacyRequestedEnabled = !policyProtocol && enabled;
            // The accumulator gets the previous state only when a sample is still valid. Batches
            // are stamped with the current policy and keys and queued under the new account key.
            foreach (var batch in _usage.Update(_hasSample ? _state : null, state, _hasSample && _consent, currentUsageConsent, _lastSample, _lastSampleUtc, _options.MaximumSampleGap, now, utcNow))
                Enqueue(batch with { StatisticsPolicy = policy, DeviceKey = state.DeviceKey, AuthenticationSessionKey = state.AuthenticationSessionKey }, state.AccountKey);
            _consent = currentUsageConsent; _state = state; _lastSample = now; _lastSampleUtc = utcNow; _hasSample = true;
            // Pruning runs after the new batches go in, so a generation change also clears
            // leftovers.
            PruneQueue();
        }
        // Signalled outside the lock; if a wake is already pending this write is dropped.
        _wake.Writer.TryWrite(true);
    }

    public void Revoke()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _accountLifetime.Cancel(); _accountLifetime.Dispose(); _accountLifetime = new();
            // Clearing `_state` makes the pump return early, and a zero `_nextHeartbeat` makes the
            // next heartbeat due as soon as a new state arrives.
            _generation++; ResetUsage(); _state = null; _hasSample = false; _statisticsPaused = false; _legacyRequestedEnabled = false; _grantedAt = null; _nextHeartbeat = 0;
        }
    }

    public void SetSuspended(bool suspended)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // The next `Update` then starts a fresh sample instead of measuring across the
            // suspension.
            _hasSample = false;
            // A running recognizer is shown as Paused while suspended; the pump skips suspended
            // states in any case.
            if (_state is { } state) _state = state with { Suspended = suspended, RecognitionState = suspended && state.RecognitionRunning ? ObservationRecognitionState.Paused : state.RecognitionState };
        }
    }

    private void ResetUsage()
    {
        _usageLifetime.Cancel(); _usageLifetime.Dispose(); _usageLifetime = new();
        // Also clears the acknowledgment, so usage waits for another acknowledged heartbeat.
        _queue.Clear(); _queueBytes = 0; _usage.Reset(); _nextUsage = 0; _usageFailures = 0; _consentAcknowledged = false;
    }

    private void Enqueue(ObservationUsageBatch batch, string accountKey)
    {
        int bytes;
        // Size is the serialized length; a batch that cannot be serialized is dropped with an
        // internal-failure diagnostic.
        try { bytes = ObservationWire.SerializeUsage(batch).Length; }
        catch { Report(new(ObservationDiagnosticKind.InternalFailure)); return; }
        // Evicts oldest first. Example: with a limit of 3 batches and 3 queued, one is dropped; a
        // batch alone larger than the byte cap empties the queue here and is then dropped too.
        while (_queue.Count > 0 && (_queue.Count >= _options.MaximumQueuedBatches || _queueBytes + bytes > _options.MaximumQueueBytes))
        {
            _queueBytes -= _queue.Dequeue().Bytes;
            Report(new(ObservationDiagnosticKind.QueueDropped, Count: 1));
        }
        if (bytes > _options.MaximumQueueBytes) { Report(new(ObservationDiagnosticKind.QueueDropped, Count: 1)); return; }
        _queue.Enqueue(new(accountKey, _generation, _time.GetTimestamp(), bytes, batch)); _queueBytes += bytes;
    }

    private void PruneQueue()
    {
        // Only the head is checked, so pruning stops at the first item that is current, not too
        // old by either clock, and from a session under seven days old.
        while (_queue.TryPeek(out var pending) && (pending.Generation != _generation ||
            _time.GetElapsedTime(pending.QueuedTimestamp) > _options.MaximumQueueAge ||
            _time.GetUtcNow() - pending.Batch.GeneratedAtUtc > _options.MaximumQueueAge ||
            _time.GetUtcNow() - pending.Batch.SessionStartedAtUtc > TimeSpan.FromDays(7))) _queueBytes -= _queue.Dequeue().Bytes;
    }

    public async Task PumpAsync(CancellationToken cancellation = default)
    {
        await _pump.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Nothing is sent without a non-empty account key, usage consent, running recognition,
            // an unsuspended state and no pause.
            if (_state is not { AccountKey.Length: > 0 } state || !_consent || !state.RecognitionRunning || state.Suspended || _state != state || _statisticsPaused) return;
            var now = _time.GetTimestamp();
            // Heartbeats go out only while the current consent revision is unacknowledged.
            if (!_consentAcknowledged && now >= _nextHeartbeat)
            {
                var revision = _consentRevision;
                var consent = _heartbeatConsent;
                var heartbeat = new ObservationHeartbeat(Guid.NewGuid(), _time.GetUtcNow(), state.Versions, state.RecognitionState, consent) { StatisticsPolicy = _statisticsPolicy, DeviceKey = state.DeviceKey, AuthenticationSessionKey = state.AuthenticationSessionKey };
                var result = await SendAsync(ct => _transport.SendHeartbeatAsync(state.AccountKey, heartbeat, ct), cancellation, _accountLifetime.Token).ConfigureAwait(false);
                // Discards the result if consent changed, the state was replaced, or the heartbeat
                // was moved later while awaiting. Acknowledged results reset failures and schedule
                // the normal jittered interval; invalid payloads reset usage, accepted ones wait
                // the normal interval, and other failures back off.
                if (revision != _consentRevision || _state != state || now < _nextHeartbeat) return;
                if (result.StatisticsPolicyAcknowledged || (_statisticsPaused && consent.Enabled)) { _heartbeatFailures = 0; _nextHeartbeat = After(JitteredInterval()); _consentAcknowledged = result.StatisticsPolicyAcknowledged; _statisticsPaused &= !result.StatisticsPolicyAcknowledged; }
                else
                {
                    // An invalid heartbeat payload discards all queued usage and sampling, and the
                    // next heartbeat waits for the normal interval.
                    if (result.Status == ObservationSendStatus.InvalidPayload) { ResetUsage(); _hasSample = false; _nextHeartbeat = After(JitteredInterval()); }
                    else if (result.Status == ObservationSendStatus.Accepted) { _heartbeatFailures = 0; _nextHeartbeat = After(JitteredInterval()); }
                    else { _heartbeatFailures++; _nextHeartbeat = After(HeartbeatBackoff(_heartbeatFailures, result)); }
                    // Reported only for heartbeats whose outcome was not an acknowledgment.
                    Report(new(ObservationDiagnosticKind.HeartbeatResult, result.Status, result.HttpStatus, 0, heartbeat.HeartbeatId, heartbeat.ClientSentAtUtc, consent.Enabled, consent.GrantedAtUtc is not null, result.ReceivedAtUtc, state.Versions, state.RecognitionState, _statisticsPolicy?.Source, _statisticsPolicy?.Enabled, result.StatisticsPolicyAcknowledged));
                }
            }
            if (!_consentAcknowledged) return;
            var usageRevision = _consentRevision;
            // The head must belong to this account and generation, consent must be unchanged and
            // unpaused, the backoff must have passed, and its serialized form must fit the usage
            // body limit; otherwise the head stays queued and the loop stops.
            while (_queue.TryPeek(out var candidate) && candidate.AccountKey == state.AccountKey && candidate.Generation == _generation && usageRevision == _consentRevision && !_statisticsPaused && _time.GetTimestamp() >= _nextUsage && ObservationWire.SerializeUsage(candidate.Batch).Length <= ObservationWire.UsageBodyLimit)
            {
                var (_, _, _, bytes, batch) = candidate;
                // Also bound to `_usageLifetime`, so a `ResetUsage` during the send cancels it.
                var result = await SendAsync(ct => _transport.SendUsageAsync(state.AccountKey, batch, ct), cancellation, _accountLifetime.Token, _usageLifetime.Token).ConfigureAwait(false);
                // Stops if anything changed during the await or the head is no longer this exact
                // item.
                if (usageRevision != _consentRevision || _state != state || candidate.Generation != _generation || _queue.Count == 0 || !ReferenceEquals(_queue.Peek(), candidate)) break;
                // Accepted items leave the queue and the loop moves on to the next at once.
                if (result.Status == ObservationSendStatus.Accepted) { _queueBytes -= _queue.Dequeue().Bytes; _usageFailures = 0; _nextUsage = After(TimeSpan.Zero); continue; }
                // Rejected payloads are dropped; other failures keep the item and set a backoff.
                // Every non-accepted send reports once, then the pass ends.
                if (result.Status == ObservationSendStatus.InvalidPayload) { _queueBytes -= _queue.Dequeue().Bytes; _usageFailures = 0; }
                else { _usageFailures++; _nextUsage = After(Backoff(_usageFailures, result)); }
                Report(new(ObservationDiagnosticKind.UsageResult, result.Status, result.HttpStatus, result.Status == ObservationSendStatus.InvalidPayload ? 1 : 0, ServerReceivedAtUtc: result.ReceivedAtUtc, Versions: batch.Versions, RecognitionState: state.RecognitionState, StatisticsSource: _statisticsPolicy?.Source, StatisticsEnabled: _statisticsPolicy?.Enabled) { BatchId = batch.BatchId, SessionId = batch.SessionId });
                break;
            }
        }
        catch (OperationCanceledException) { }
        finally { _pump.Release(); }
    }

    /// <summary>
    /// A timeout alone becomes Retryable, any other cancellation propagates, an `ArgumentException`
    /// becomes InvalidPayload, and any other exception becomes Retryable.
    /// </summary>
    private async Task<ObservationSendResult> SendAsync(Func<CancellationToken, Task<ObservationSendResult>> operation, CancellationToken caller, CancellationToken account, CancellationToken usage = default)
    {
        // The timeout runs on `_time`, so it follows the same clock as every schedule.
        using var timeout = new CancellationTokenSource(_options.RequestTimeout, _time);
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(caller, account, usage, _lifetime.Token, timeout.Token);
            // `WaitAsync` ends the wait on cancellation even if the transport ignores the token.
            return await operation(linked.Token).WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !caller.IsCancellationRequested && !account.IsCancellationRequested && !usage.IsCancellationRequested && !_lifetime.IsCancellationRequested) { return new(ObservationSendStatus.Retryable); }
        catch (OperationCanceledException) { throw; }
        catch (ArgumentException) { return new(ObservationSendStatus.InvalidPayload); }
        catch { return new(ObservationSendStatus.Retryable); }
    }

    private long After(TimeSpan interval)
    {
        long now = _time.GetTimestamp();
        double delta = interval.TotalSeconds * _time.TimestampFrequency;
        // Example: 10 s at a frequency of 10,000,000 ticks per second gives now + 100,000,000;
        // results past the range are clamped to `long.MaxValue`.
        return delta < long.MaxValue - now ? now + (long)delta : long.MaxValue;
    }

    /// <summary>
    /// Uniform within plus or minus the jitter. Example: 60 s with 10 s jitter and a random value
    /// of 0.25 gives 0.25 × 2 − 1 = −0.5, so 55 s.
    /// </summary>
    private TimeSpan JitteredInterval()
        => _options.HeartbeatInterval + TimeSpan.FromMilliseconds((Math.Clamp(_random(), 0.0, 1.0) * 2 - 1) * _options.HeartbeatJitter.TotalMilliseconds);

    private TimeSpan Backoff(int failures, ObservationSendResult result)
    {
        double maxSeconds = TimeSpan.MaxValue.TotalSeconds - 1;
        // Doubles from 5 s up to 300 s, a larger Retry-After wins, and up to one random second is
        // added. Example: a third failure gives 20 s, or 30 s plus the random part when
        // Retry-After is 30 s.
        return TimeSpan.FromSeconds(Math.Min(maxSeconds, Math.Max(result.RetryAfter?.TotalSeconds ?? 0, Math.Clamp(5 * Math.Pow(2, failures - 1), 5, 300)) + Math.Clamp(_random(), 0.0, 1.0)));
    }

    /// <summary>
    /// A 429 status uses the usage backoff; otherwise the interval doubles per failure up to 300 s
    /// plus a random share of the jitter. Example: with 60 s, failures give 60, 120, 240, then 300.
    /// </summary>
    private TimeSpan HeartbeatBackoff(int failures, ObservationSendResult result)
        => result.HttpStatus == 429 ? Backoff(failures, result)
            : TimeSpan.FromSeconds(Math.Min(300, _options.HeartbeatInterval.TotalSeconds * Math.Pow(2, failures - 1))) +
                TimeSpan.FromSeconds(Math.Clamp(_random(), 0.0, 1.0) * _options.HeartbeatJitter.TotalSeconds);

    private void Report(ObservationDiagnostic diagnostic)
    {
        // Versions that fail validation are removed from the diagnostic rather than stopping the
        // report.
        if (diagnostic.Versions is { } versions)
            try { ObservationWire.ValidateVersions(versions); }
            catch (ArgumentException) { diagnostic = diagnostic with { Versions = null }; }
        // Exceptions thrown by the diagnostic callback are ignored.
        try { _diagnostic?.Invoke(diagnostic); } catch { }
    }

    private async Task RunAsync()
    {
        try
        {
            // Ends when `_lifetime` is cancelled at disposal.
            while (await _wake.Reader.WaitToReadAsync(_lifetime.Token).ConfigureAwait(false))
            {
                // Drains any leftover signal so one pass serves every wake received so far.
                while (_wake.Reader.TryRead(out _)) { }
                await PumpAsync(_lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        Task? run;
        lock (_gate)
        {
            if (_disposed) return;
            // The flag makes every later mutator return early; the loop is awaited outside the
            // lock.
            _disposed = true; _timer?.Dispose(); _lifetime.Cancel(); _accountLifetime.Cancel(); _usageLifetime.Cancel(); _queue.Clear(); _queueBytes = 0; _usage.Reset(); run = _run;
        }
        if (run is not null) try { await run.ConfigureAwait(false); } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Holds the account, generation, monotonic queue time and serialized size that pruning and
    /// sending check.
    /// </summary>
    private sealed record Pending(string AccountKey, long Generation, long QueuedTimestamp, int Bytes, ObservationUsageBatch Batch);
}
