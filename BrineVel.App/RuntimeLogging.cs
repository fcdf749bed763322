/*
 * Collects structured runtime log entries from any thread and appends them as JSON lines to a
 * daily file. Write turns an exception chain into flat records and queues the entry without
 * waiting. Initialize sets the directory and starts the one background loop that drains the queue,
 * and Flush and Shutdown let the caller wait up to two seconds for that loop. The written and
 * failed counters are shared between the loop and Snapshot.
 */
using System.Collections;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using BrineVel.Core;

namespace BrineVel.App;

internal sealed record RuntimeLogEntry(
    DateTimeOffset Timestamp,
    Guid SessionId,
    RuntimeLogLevel Level,
    string Module,
    RuntimeLogEvent Event,
    IReadOnlyDictionary<string, object?> Data,
    RuntimeLogException[] Errors);

internal sealed record RuntimeLogException(
    string Type,
    int HResult,
    int? HttpStatus,
    string? Code,
    string[] Stack)
{
    public HttpRequestError? HttpRequestError { get; init; }

    public int? NativeErrorCode { get; init; }

    public string[]? CertificateStatusHints { get; init; }
}

internal static class RuntimeLogStore
{
    /// <summary>
    /// One JSON object per line; enums are written by name so the files stay readable.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}

/// <summary>
/// The program's runtime log: entries queue in a bounded channel and one writer appends them to
/// <c>logs/runtime-yyyyMMdd.jsonl</c> under the local root. Entries written before
/// <see cref="Initialize"/> wait in the queue.
/// </summary>
internal static class RuntimeLog
{
    private static readonly Guid SessionId = Guid.NewGuid();
    /// <summary>
    /// Holds at most 4096 entries; when it is full, a new write evicts the oldest queued entry
    /// instead of blocking the caller. SingleReader matches the single loop started in Initialize.
    /// </summary>
    private static readonly Channel<RuntimeLogEntry> Queue = Channel.CreateBounded<RuntimeLogEntry>(
        new BoundedChannelOptions(4096) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private static readonly object Gate = new();
    private static string? _directory;
    private static Task? _writer;
    private static long _written;
    private static long _failed;

    public static void Initialize(string root)
    {
        lock (Gate)
        {
            _directory = Path.Combine(root, "logs");
            Directory.CreateDirectory(_directory);
            // The loop starts only on the first call; a later call only changes the directory that
            // the loop uses for its next batch.
            _writer ??= Task.Run(WriteLoopAsync);
        }
    }

    public static void Write(
        RuntimeLogEvent @event,
        RuntimeLogLevel level = RuntimeLogLevel.Info,
        Dictionary<string, object?>? details = null,
        Exception? exception = null,
        [System.Runtime.CompilerServices.CallerFilePath] string module = "")
    {
        var errors = new List<RuntimeLogException>();
        // Walks from the outer exception inward through InnerException and keeps at most eight
        // records, so a ten-deep chain loses its two innermost exceptions.
        for (var current = exception; current is not null && errors.Count < 8; current = current.InnerException)
        {
            errors.Add(Describe(current));
        }
        // The module is the caller's source file name without extension, so a call from
        // RuntimeLogging.cs logs RuntimeLogging. After Shutdown completes the writer, TryWrite
        // returns false and the entry is dropped.
        Queue.Writer.TryWrite(new RuntimeLogEntry(DateTimeOffset.UtcNow, SessionId, level,
            Path.GetFileNameWithoutExtension(module), @event,
            details ?? new Dictionary<string, object?>(), [.. errors]));
    }

    /// <summary>Waits, at most two seconds, until every queued entry is on disk.</summary>
    public static void Flush()
    {
        var deadline = DateTime.UtcNow.AddSeconds(2);
        // Returns at once if Initialize has not run, because no loop exists to empty the queue.
        while (_writer is not null && Queue.Reader.Count > 0 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(10);
        }
    }

    public static void Shutdown()
    {
        // Completing the writer makes WaitToReadAsync return false once the queue is empty, which
        // ends the loop.
        Queue.Writer.TryComplete();
        _writer?.Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>Counts for the diagnostics export; no entry contents.</summary>
    public static object Snapshot() => new
    {
        sessionId = SessionId,
        written = Interlocked.Read(ref _written),
        failed = Interlocked.Read(ref _failed),
        queued = Queue.Reader.Count,
    };

    private static async Task WriteLoopAsync()
    {
        while (await Queue.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            // The file name uses the UTC date and is chosen once per batch, so a batch that spans
            // midnight goes wholly into the earlier day's file.
            var path = Path.Combine(_directory!, $"runtime-{DateTime.UtcNow:yyyyMMdd}.jsonl");
            try
            {
                using var writer = new StreamWriter(path, append: true);
                while (Queue.Reader.TryRead(out var entry))
                {
                    await writer.WriteLineAsync(JsonSerializer.Serialize(entry, RuntimeLogStore.JsonOptions)).ConfigureAwait(false);
                    Interlocked.Increment(ref _written);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // A log that cannot be written must not stop the program; the entries are counted.
                while (Queue.Reader.TryRead(out _)) Interlocked.Increment(ref _failed);
            }
        }
    }

    /// <summary>
    /// HttpStatus is filled only for an HttpRequestException that has a status, and Code only when
    /// Data["code"] holds a string. Each stack entry is the declaring type's full name followed by
    /// the method name.
    /// </summary>
    private static RuntimeLogException Describe(Exception exception) => new(
        exception.GetType().FullName ?? exception.GetType().Name,
        exception.HResult,
        (int?)(exception as HttpRequestException)?.StatusCode,
        exception.Data["code"] as string,
        [.. new System.Diagnostics.StackTrace(exception).GetFrames()
            .Select(frame => frame.GetMethod())
            .Where(method => method is not null)
            .Select(method => $"{method!.DeclaringType?.FullName}.{method.Name}")])
    {
        // A SocketException's own ErrorCode takes precedence; other Win32Exception types supply
        // their NativeErrorCode.
        HttpRequestError = (exception as HttpRequestException)?.HttpRequestError,
        NativeErrorCode = (exception as SocketException)?.ErrorCode
            ?? (exception as System.ComponentModel.Win32Exception)?.NativeErrorCode,
    };
}
