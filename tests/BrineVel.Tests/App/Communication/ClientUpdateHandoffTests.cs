using BrineVel.App;
using BrineVel.ClientUpdater;

namespace BrineVel.Tests.App.Communication;

public sealed class ClientUpdateHandoffTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brinevel-handoff-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static readonly ClientInstallerRelease Release = new("release-140", 1, "1.4.0",
        "https://download.client-portal.example/v1.4.0/BrineVel-v1.4.0-setup.exe", 1024, new string('c', 64),
        DateTimeOffset.Parse("2026-03-01T00:00:00Z"), "");

    [Fact]
    public void TheUpdaterAcceptsTheArgumentsTheClientBuilds()
    {
        var installed = Path.Combine(_root, "BrineVel");
        var app = Directory.CreateDirectory(Path.Combine(installed, "releases", "1.3.6-a", "app")).FullName;
        // The uninstaller at the root and the releases/<version>/app layout are what the copy in
        // the second test lacks; with both present, the root resolves to the folder three levels
        // above app.
        File.WriteAllText(Path.Combine(installed, "unins000.exe"), "");
        var application = Path.Combine(app, "BrineVel.App.exe");
        File.WriteAllText(application, "");
        var localAppData = Path.Combine(_root, "local");
        // The installer lies under the local app data folder passed to Parse, so the parsed path
        // must come back unchanged.
        var installer = Path.Combine(localAppData, "BrineVel", "BrineVel-update-" + Release.Sha256 + ".exe");

        var startInfo = ClientInstallerDownload.CreateUpdaterStartInfo(Path.Combine(app, "BrineVel.ClientUpdater.exe"),
            installer, Release, ClientInstallerDownload.ResolveInstalledRoot(app)!, application, 4242, 638000000000000000);
        // Round trip: the exact argument list the client builds is fed to the updater's parser.
        var handoff = ClientInstallerHandoff.Parse([.. startInfo.ArgumentList], localAppData);

        Assert.Equal(installer, handoff.InstallerPath);
        Assert.Equal(installed, handoff.InstalledRoot);
        Assert.Equal(application, handoff.OldApplicationPath);
        Assert.Equal((4242, 638000000000000000L, 1024L, "1.4.0"),
            (handoff.ParentProcessId, handoff.ParentStartTicks, handoff.SizeBytes, handoff.ExpectedVersion));
    }

    [Fact]
    public void ACopyThatIsNotInstalledGetsNoUpdater()
    {
        var app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        File.WriteAllText(Path.Combine(app, "BrineVel.App.exe"), "");

        // A plain folder holding the executable, with no uninstaller and no releases layout, gives
        // null, and so no updater start.
        Assert.Null(ClientInstallerDownload.ResolveInstalledRoot(app));
    }
}
