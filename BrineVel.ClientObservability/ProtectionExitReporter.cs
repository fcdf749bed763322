/*
 * Keeps termination markers as one file per random GUID in a "protection-exits" folder under the
 * state root, then later posts each id to a server and deletes the file only after the reply
 * echoes that id with accepted set to true. RecordExit writes synchronously to disk and returns
 * null instead of throwing on storage errors. FlushAsync runs only when an endpoint is set, lets
 * one call at a time proceed, sends oldest markers first, and stops at the first failure, leaving
 * the rest for a later call. Prune, run before both writing and sending, limits the folder by age
 * and by count.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace BrineVel.ClientObservability;

/// <summary>Client-local outbox for temporary-protection termination markers.</summary>
public sealed class ProtectionExitReporter
{
    public const string EndpointPath = "/api/v1/client/protection-exits";
    public const int MaximumPendingEvents = 256;

    private readonly string _directory;
    private readonly HttpClient _http;
    /// <summary>
    /// When null, FlushAsync does nothing and markers only accumulate, bounded by pruning.
    /// </summary>
    private readonly Uri? _endpoint;
    private readonly TimeProvider _time;
    /// <summary>
    /// Set to 1 while a flush is running and reset to 0 in its finally block.
    /// </summary>
    private int _sending;

    public ProtectionExitReporter(
        string stateRoot,
        HttpClient http,
        Uri? endpoint,
        TimeProvider? time = null)
    {
        // A relative stateRoot is resolved against the current directory once, here.
        _directory = Path.Combine(Path.GetFullPath(stateRoot), "protection-exits");
        _http = http;
        // Plain HTTP is accepted only for loopback addresses.
        if (endpoint is not null
            && endpoint.Scheme != Uri.UriSchemeHttps
            && !endpoint.IsLoopback)
            throw new ArgumentException("Exit reporting requires HTTPS.", nameof(endpoint));
        _endpoint = endpoint;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Records a termination marker without a process, path, handle, identity, cryptographic, or foreign-owner record.
    /// </summary>
    public Guid? RecordExit()
    {
        try
        {
            Directory.CreateDirectory(_directory);
            // Reserving one slot keeps the folder at no more than 256 markers after this write:
            // with 256 current files, the oldest one is deleted first.
            Prune(reserve: 1);
            var id = Guid.NewGuid();
            // CreateNew makes an existing file fail with IOException, which ends in a null return;
            // write-through and Flush(true) push the id to disk before it is returned.
            using var stream = new FileStream(
                PathFor(id),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64,
                options: FileOptions.WriteThrough);
            stream.Write(Encoding.ASCII.GetBytes(id.ToString("D")));
            stream.Flush(true);
            return id;
        }
        catch (Exception error) when (IsStorageFailure(error))
        {
            // Protection termination must not wait for telemetry disk recovery.
            return null;
        }
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // A concurrent caller returns at once instead of waiting for the running flush.
        if (_endpoint is null || Interlocked.Exchange(ref _sending, 1) != 0)
            return;
        try
        {
            if (!Directory.Exists(_directory)) return;
            Prune();
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The whole flush gets 5 seconds, and each request below gets at most 1 second of
            // that.
            budget.CancelAfter(TimeSpan.FromSeconds(5));
            foreach (var file in Pending().Take(MaximumPendingEvents))
            {
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), "D", out var id)
                    || id == Guid.Empty) continue;
                try
                {
                    using var attempt = CancellationTokenSource.CreateLinkedTokenSource(budget.Token);
                    attempt.CancelAfter(TimeSpan.FromSeconds(1));
                    using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
                    {
                        Content = JsonContent.Create(new { event_id = id })
                    };
                    using var response = await _http
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token)
                        .ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) return;
                    // Any non-success status or oversized declared body stops the flush and keeps
                    // this file and all later ones.
                    if (response.Content.Headers.ContentLength is > 1024) return;
                    await using var stream = await response.Content.ReadAsStreamAsync(attempt.Token)
                        .ConfigureAwait(false);
                    // One byte beyond the 1024 limit lets a body with no declared length be
                    // detected as too large.
                    var bytes = new byte[1025];
                    var length = 0;
                    while (length < bytes.Length)
                    {
                        var count = await stream.ReadAsync(bytes.AsMemory(length), attempt.Token)
                            .ConfigureAwait(false);
                        if (count == 0) break;
                        length += count;
                    }
                    if (length > 1024) return;
                    using var document = JsonDocument.Parse(bytes.AsMemory(0, length));
                    var body = document.RootElement;
                    // GetGuid throws on a non-string or malformed value; that exception is caught
                    // below and also ends the flush.
                    if (!body.TryGetProperty("event_id", out var acknowledged)
                        || acknowledged.GetGuid() != id
                        || !body.TryGetProperty("accepted", out var accepted)
                        || accepted.ValueKind != JsonValueKind.True) return;
                    File.Delete(file.FullName);
                }
                catch (Exception error) when (error is HttpRequestException
                    or OperationCanceledException
                    or JsonException or FormatException or InvalidOperationException
                    || IsStorageFailure(error))
                {
                    // Caller cancellation lands here too, so FlushAsync finishes quietly rather
                    // than throwing.
                    return;
                }
            }
        }
        catch (Exception error) when (IsStorageFailure(error))
        {
            // Telemetry storage must never impair protection termination.
        }
        finally
        {
            Volatile.Write(ref _sending, 0);
        }
    }

    /// <summary>
    /// Only .evt files whose names parse as "D"-format GUIDs count, ordered by creation time, while
    /// Prune judges age by last write time.
    /// </summary>
    private IEnumerable<FileInfo> Pending() => new DirectoryInfo(_directory)
        .EnumerateFiles("*.evt")
        .Where(file => Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), "D", out _))
        .OrderBy(file => file.CreationTimeUtc);

    private void Prune(int reserve = 0)
    {
        var now = _time.GetUtcNow();
        var cutoff = now.UtcDateTime - TimeSpan.FromDays(7);
        var ordered = Pending().ToArray();
        foreach (var expired in ordered.Where(file => file.LastWriteTimeUtc < cutoff))
            expired.Delete();
        // Removes the oldest files beyond the cap: 300 recent files with reserve 0 means deleting
        // the first 44.
        foreach (var excess in ordered.Where(file => file.LastWriteTimeUtc >= cutoff)
            .Take(Math.Max(0, ordered.Count(file => file.LastWriteTimeUtc >= cutoff)
                - MaximumPendingEvents + reserve)))
            excess.Delete();
    }

    private string PathFor(Guid id) => Path.Combine(_directory, $"{id:D}.evt");

    private static bool IsStorageFailure(Exception error)
        => error is IOException or UnauthorizedAccessException or System.Security.SecurityException;
}
