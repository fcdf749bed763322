/*
 * Covers the client-update handoff. ClientInstallerHandoff.Parse checks a ten-argument command
 * line against the local app data folder, and VerifyInstallerAsync checks the installer file.
 * ClientUpdateWorkflow.RunAsync runs the injected wait, verify and install steps and then starts
 * either the new client or the old one. Each test builds its files under a temporary root, which
 * Dispose deletes.
 */
using BrineVel.ClientUpdater;

namespace BrineVel.Tests.ClientUpdater;

public sealed class UpdaterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brinevel-updater-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Returns arguments that Parse accepts. The installer path lies under
    /// localAppData/BrineVel/updates, the hash is 64 hex characters, and the application path lies
    /// inside the created install directory.
    /// </summary>
    private string[] Arguments(out string localAppData)
    {
        localAppData = Path.Combine(_root, "local");
        var installed = Directory.CreateDirectory(Path.Combine(_root, "installed")).FullName;
        File.WriteAllText(Path.Combine(installed, "unins000.exe"), "");
        File.WriteAllText(Path.Combine(installed, "BrineVel.App.exe"), "");
        var installer = Path.Combine(Directory.CreateDirectory(Path.Combine(localAppData, "BrineVel", "updates")).FullName,
            "BrineVel-update-1.0.6.exe");
        return ["--install-client-update", installer, new string('a', 64), "1024", "42", "638000000000000000",
            Path.Combine(installed, "BrineVel.App.exe"), installed, "1.0.6", new string('b', 32)];
    }

    /// <summary>
    /// Each case replaces one argument of a valid set, such as the leading flag, the hash, the
    /// size, an installer or application path outside its expected folder, or a shortened last
    /// argument; Parse must then throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(0, "--install")]
    [InlineData(2, "not-a-hash")]
    [InlineData(3, "1")]
    [InlineData(4, "0")]
    [InlineData(9, "short")]
    [InlineData(1, "/tmp/BrineVel-update-1.0.6.exe")]
    [InlineData(6, "/tmp/evil.exe")]
    public void HandoffRefusesTamperedArguments(int index, string value)
    {
        var args = Arguments(out var local);
        args[index] = value;
        Assert.Throws<ArgumentException>(() => ClientInstallerHandoff.Parse(args, local));
    }

    [Fact]
    public async Task WorkflowInstallsThenStartsNewAndRestartsOldOnFailure()
    {
        var handoff = ClientInstallerHandoff.Parse(Arguments(out var local), local);
        // Creates the installer file so its removal after a successful run can be seen.
        File.WriteAllText(handoff.InstallerPath, "MZ");
        var calls = new List<string>();
        ClientUpdateOperations Operations(int exitCode) => new(
            () => { calls.Add("wait"); return Task.CompletedTask; },
            () => { calls.Add("verify"); return Task.CompletedTask; },
            () => { calls.Add("install"); return Task.FromResult(exitCode); },
            () => calls.Add("new"),
            () => calls.Add("old"));

        var success = await ClientUpdateWorkflow.RunAsync(handoff, Operations(0));
        Assert.True(success.Success);
        Assert.Equal(["wait", "verify", "install", "new"], calls);
        Assert.False(File.Exists(handoff.InstallerPath));

        calls.Clear();
        // Exit code 8 from install makes the last step restart the old client, and the message
        // carries the code.
        var failure = await ClientUpdateWorkflow.RunAsync(handoff, Operations(8));
        Assert.False(failure.Success);
        Assert.Equal(["wait", "verify", "install", "old"], calls);
        Assert.Contains("退出码 8", failure.Message);
    }

    [Fact]
    public async Task WorkflowDoesNotRestartOldClientWhenItNeverExited()
    {
        var handoff = ClientInstallerHandoff.Parse(Arguments(out var local), local);
        var restarted = false;
        // Cancellation while waiting for the old client to exit ends the run without restarting
        // that client, because it is still running.
        var outcome = await ClientUpdateWorkflow.RunAsync(handoff, new(
            () => Task.FromException(new OperationCanceledException()),
            () => Task.CompletedTask, () => Task.FromResult(0), () => { }, () => restarted = true));
        Assert.False(restarted);
        Assert.Contains("旧版未在规定时间内退出", outcome.Message);
    }

    [Fact]
    public async Task InstallerVerificationChecksSizeHeaderAndHash()
    {
        var args = Arguments(out var local);
        var bytes = "MZ-installer"u8.ToArray();
        args[2] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        args[3] = bytes.Length.ToString();
        var handoff = ClientInstallerHandoff.Parse(args, local);
        File.WriteAllBytes(handoff.InstallerPath, bytes);
        await handoff.VerifyInstallerAsync();

        // Flipping one bit after the MZ header keeps the size and header unchanged, so only the
        // SHA-256 comparison can reject the file.
        bytes[5] ^= 1;
        File.WriteAllBytes(handoff.InstallerPath, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => handoff.VerifyInstallerAsync());
    }
}
