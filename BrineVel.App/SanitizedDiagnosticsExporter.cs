/*
 * Builds a diagnostics zip under the diagnostics folder and returns its path. It holds a
 * diagnostics.json summary of environment facts, the WGC probe outcome, fixed flags marking
 * excluded data and RuntimeLog.Snapshot, followed by recent runtime logs copied under per-file and
 * total size limits. Each log is cut at its last newline. If anything fails while writing, the
 * partial zip is deleted and the exception rethrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

internal static class SanitizedDiagnosticsExporter
{
    public static string Export(string? localRoot = null, Func<bool>? wgcAvailabilityProbe = null)
    {
        // With no root given, this defaults to the BrineVel folder under local application data.
        localRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineVel");
        var directory = Path.Combine(localRoot, "diagnostics");
        Directory.CreateDirectory(directory);
        // The GUID keeps two exports in the same second from colliding with CreateNew below.
        var zipPath = Path.Combine(directory, $"diagnostics-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
        // The start event is written and flushed before any log file is read.
        RuntimeLog.Write(RuntimeLogEvent.DiagnosticsExportStarted);
        RuntimeLog.Flush();
        bool? wgcAvailability;
        object? wgcProbeError = null;
        try
        {
            // An injected probe replaces WgcAvailability.IsSupported; if either throws,
            // wgcAvailable is null and the status is "probe_error".
            wgcAvailability = wgcAvailabilityProbe?.Invoke() ?? WgcAvailability.IsSupported();
        }
        catch (Exception error)
        {
            wgcAvailability = null;
            // Only the exception type and HRESULT are kept, formatted as eight hex digits, so a
            // negative HResult appears in its unsigned form.
            wgcProbeError = new { type = error.GetType().FullName, hResult = $"0x{error.HResult:X8}" };
        }

        var metadata = new
        {
            schemaVersion = 2,
            collectedAtUtc = DateTimeOffset.UtcNow,
            appVersion = typeof(SanitizedDiagnosticsExporter).Assembly.GetName().Version?.ToString(),
            windowsVersion = Environment.OSVersion.VersionString,
            architecture = RuntimeInformation.ProcessArchitecture.ToString(),
            runtime = RuntimeInformation.FrameworkDescription,
            wgcAvailable = wgcAvailability,
            wgcProbeStatus = wgcProbeError is null ? "completed" : "probe_error",
            wgcProbeError = wgcProbeError,
            sourceImagesIncluded = false,
            historyNamesIncluded = false,
            assetChecksumsIncluded = false,
            screenshotsIncluded = false,
            accountDataIncluded = false,
            promotionGatesRequired = RuntimeLog.Snapshot(),
        };
        try
        {
            using var output = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // leaveOpen keeps the file stream usable after the archive is disposed, so it can be
            // flushed to disk.
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                using (var stream = archive.CreateEntry("diagnostics.json").Open())
                {
                    // Copies the log store's options and only adds indentation.
                    JsonSerializer.Serialize(stream, metadata, new JsonSerializerOptions(RuntimeLogStore.JsonOptions) { WriteIndented = true });
                }

                var logDirectory = Path.Combine(localRoot, "logs");
                if (Directory.Exists(logDirectory))
                {
                    // Files over either limit are skipped, not truncated: with 1 MiB of budget
                    // left, a 1.5 MiB file is passed over but a later 0.5 MiB file is still taken.
                    const long rawLogAllowance = 16 * 1024 * 1024;
                    const long maximumForensicLogBytes = 2 * 1024 * 1024;
                    var remainingRawLogBytes = rawLogAllowance;
                    // Only runtime-*.jsonl files that are not reparse points and were written in
                    // the last seven days count, newest first, so the budget goes to recent logs.
                    var logFiles = new DirectoryInfo(logDirectory).GetFiles("runtime-*.jsonl")
                        .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0
                            && file.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-7))
                        .OrderByDescending(file => file.LastWriteTimeUtc);
                    foreach (var file in logFiles)
                    {
                        // Size comes from the directory listing; the file may grow or shrink
                        // before it is read.
                        var length = file.Length;
                        if (length > remainingRawLogBytes || length > maximumForensicLogBytes)
                        {
                            continue;
                        }

                        FileStream source;
                        try
                        {
                            // Sharing write and delete lets a logger keep using the file; a file
                            // removed after listing is skipped.
                            source = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                        }
                        catch (FileNotFoundException)
                        {
                            continue;
                        }

                        using (source)
                        {
                            // Bytes appended after listing are not read, and the loop ends early
                            // if the file shrank.
                            var bytes = new byte[(int)length];
                            var total = 0;
                            while (total < bytes.Length)
                            {
                                var read = source.Read(bytes, total, bytes.Length - total);
                                if (read == 0)
                                {
                                    break;
                                }
                                total += read;
                            }

                            // Count only the newline-complete snapshot; a file that shrank to
                            // nothing has none.
                            var completeEnd = total == 0 ? 0 : Array.LastIndexOf(bytes, (byte)'\n', total - 1, total) + 1;
                            if (completeEnd == 0)
                            {
                                continue;
                            }

                            // Example: 10 bytes read with the last newline at index 6 gives
                            // completeEnd 7, so bytes 7 to 9 are left out.
                            using var destination = archive.CreateEntry("logs/" + file.Name, CompressionLevel.Fastest).Open();
                            destination.Write(bytes, 0, completeEnd);
                            // The budget is charged for bytes actually written, not the listed
                            // length.
                            remainingRawLogBytes -= completeEnd;
                        }
                    }
                }
            }

            // Runs after the archive is disposed so its closing directory is already written.
            output.Flush(flushToDisk: true);
            RuntimeLog.Write(RuntimeLogEvent.DiagnosticsExported);
        }
        catch
        {
            // A failed delete is ignored so the original exception reaches the caller.
            try { File.Delete(zipPath); } catch { }
            throw;
        }
        return zipPath;
    }
}
