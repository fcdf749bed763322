using System.IO.Compression;
using System.Text;
using BrineVel.App;

namespace BrineVel.Tests.App.Communication;

public sealed class DiagnosticsExportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brinevel-diagnostics-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void ExportZipsRecentCompleteRuntimeLogsAndNoSecrets()
    {
        var logs = Directory.CreateDirectory(Path.Combine(_root, "logs")).FullName;
        // The trailing half line is dropped, so only the first complete line reaches the archive.
        File.WriteAllText(Path.Combine(logs, "runtime-20260301.jsonl"), "{\"event\":\"A\"}\n{\"event\":\"half");
        // An empty log and a log with no complete line produce no archive entry at all.
        File.WriteAllText(Path.Combine(logs, "runtime-20260302.jsonl"), "");
        File.WriteAllText(Path.Combine(logs, "runtime-20260303.jsonl"), "no complete line");
        File.WriteAllText(Path.Combine(logs, "runtime-20260201.jsonl"), "{\"event\":\"old\"}\n");
        // Eight days old: it has a complete line but falls outside the recent window.
        File.SetLastWriteTimeUtc(Path.Combine(logs, "runtime-20260201.jsonl"), DateTime.UtcNow.AddDays(-8));
        // A file not named as a runtime log never enters the archive.
        File.WriteAllText(Path.Combine(logs, "account-token.txt"), "secret-token\n");

        // The probe fails with the secret in its message; the metadata keeps the exception type
        // and probe_error, never the message.
        var zip = SanitizedDiagnosticsExporter.Export(_root,
            () => throw new InvalidOperationException("secret-token"));

        Assert.Equal(Path.Combine(_root, "diagnostics"), Path.GetDirectoryName(zip));
        using var archive = ZipFile.OpenRead(zip);
        // Order() makes the check independent of the order in which entries were written.
        Assert.Equal(["diagnostics.json", "logs/runtime-20260301.jsonl"], archive.Entries.Select(entry => entry.FullName).Order());
        string Read(string name)
        {
            using var reader = new StreamReader(archive.GetEntry(name)!.Open(), Encoding.UTF8);
            return reader.ReadToEnd();
        }
        Assert.Equal("{\"event\":\"A\"}\n", Read("logs/runtime-20260301.jsonl"));
        var metadata = Read("diagnostics.json");
        Assert.Contains("\"wgcProbeStatus\": \"probe_error\"", metadata);
        Assert.Contains("System.InvalidOperationException", metadata);
        Assert.DoesNotContain("secret-token", metadata);
    }
}
