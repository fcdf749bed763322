/*
 * Routes command-line arguments to one of many stand-alone tool and test modes and ends the
 * process with that mode's exit code. The first six commands decide and run in one call, and the
 * process exits as soon as one reports it handled the arguments. Most remaining modes are only
 * parsed at first, each giving a result with WasRequested, IsValid, Error and ShouldRunProgram, so
 * a malformed request stops startup with code 2 before anything runs. A second pass then runs the
 * first mode whose ShouldRunProgram is set, in an order that differs from the parse order.
 */
using System.IO;
using BrineVel.App;

// Each of these checks both detects its command and runs it; when it returns true, its out value
// becomes the process exit code and no later check is reached, so this order sets precedence when
// arguments match more than one command.
if (BrineVel.App.StartupMigration.TryRunIfRequested(args, out var migrationExitCode))
{
    // Environment.Exit ends the process, so the following return is never reached at run time.
    Environment.Exit(migrationExitCode);
    return;
}

if (BrineVel.App.AuthPacketInspector.TryRunIfRequested(args, out var authInspectorExitCode))
{
    Environment.Exit(authInspectorExitCode);
    return;
}

if (BrineVel.App.LicenseActivationCli.TryRunIfRequested(args, out var licenseActivationExitCode))
{
    Environment.Exit(licenseActivationExitCode);
    return;
}

if (BrineVel.App.LicenseStatusCli.TryRunIfRequested(args, out var licenseStatusExitCode))
{
    Environment.Exit(licenseStatusExitCode);
    return;
}

if (BrineVel.App.CertificateReadinessCli.TryRunIfRequested(args, out var certificateReadinessExitCode))
{
    Environment.Exit(certificateReadinessExitCode);
    return;
}

if (BrineVel.App.ReviewerPageReadinessCli.TryRunIfRequested(args, out var reviewerPageReadinessExitCode))
{
    Environment.Exit(reviewerPageReadinessExitCode);
    return;
}

// From here each mode is only parsed. A mode that WasRequested but is not IsValid prints its Error
// to standard error and exits with 2, so a bad option for any mode aborts startup even when
// another mode was requested correctly.
var capture = BrineVel.App.CaptureTestProgram.TryParse(args, out var captureOptions);
if (capture.WasRequested && !capture.IsValid)
{
    Console.Error.WriteLine(capture.Error);
    Environment.Exit(2);
    return;
}

var poe2Tick = BrineVel.App.Poe2ExactTickTestProgram.TryParse(args, out var poe2TickOptions);
if (poe2Tick.WasRequested && !poe2Tick.IsValid)
{
    Console.Error.WriteLine(poe2Tick.Error);
    Environment.Exit(2);
    return;
}

var poe2Movement = BrineVel.App.Poe2MovementSmoothingTestProgram.TryParse(args, out var poe2MovementOptions);
if (poe2Movement.WasRequested && !poe2Movement.IsValid)
{
    Console.Error.WriteLine(poe2Movement.Error);
    Environment.Exit(2);
    return;
}

var poe2Readback = BrineVel.App.Poe2DxgiReadbackTestProgram.TryParse(args, out var poe2ReadbackOptions);
if (poe2Readback.WasRequested && !poe2Readback.IsValid)
{
    Console.Error.WriteLine(poe2Readback.Error);
    Environment.Exit(2);
    return;
}

var poe2Capture = BrineVel.App.Poe2PixelCaptureTestProgram.TryParse(args, out var poe2CaptureOptions);
if (poe2Capture.WasRequested && !poe2Capture.IsValid)
{
    Console.Error.WriteLine(poe2Capture.Error);
    Environment.Exit(2);
    return;
}

var poe2Source = BrineVel.App.Poe2SourceRegionCaptureTestProgram.TryParse(args, out var poe2SourceOptions);
if (poe2Source.WasRequested && !poe2Source.IsValid)
{
    Console.Error.WriteLine(poe2Source.Error);
    Environment.Exit(2);
    return;
}

var poe2Persistent = BrineVel.App.Poe2PersistentCaptureTestProgram.TryParse(args, out var poe2PersistentOptions);
if (poe2Persistent.WasRequested && !poe2Persistent.IsValid)
{
    Console.Error.WriteLine(poe2Persistent.Error);
    Environment.Exit(2);
    return;
}

var poe2PersistentPage = BrineVel.App.Poe2PersistentCapturePageTestProgram.TryParse(args, out var poe2PersistentPageOptions);
if (poe2PersistentPage.WasRequested && !poe2PersistentPage.IsValid)
{
    Console.Error.WriteLine(poe2PersistentPage.Error);
    Environment.Exit(2);
    return;
}

var windowCapture = BrineVel.App.Windows.Graphics.Capture.WgcCaptureTestProgram.TryParse(args, out var windowCaptureOptions);
if (windowCapture.WasRequested && !windowCapture.IsValid)
{
    Console.Error.WriteLine(windowCapture.Error);
    Environment.Exit(2);
    return;
}

var tick = BrineVel.App.TickTestProgram.TryParse(args, out var tickOptions);
if (tick.WasRequested && !tick.IsValid)
{
    Console.Error.WriteLine(tick.Error);
    Environment.Exit(2);
    return;
}

// Overlay modes get a default directory under tests-run in the working directory; for example, a
// working directory of D:\x gives D:\x\tests-run\overlay-page.
var overlayPage = BrineVel.App.OverlayPagePreparationProgram.TryParse(
    args,
    Path.Combine(Environment.CurrentDirectory, "tests-run", "overlay-page"),
    out var overlayPageOptions);
if (overlayPage.WasRequested && !overlayPage.IsValid)
{
    Console.Error.WriteLine(overlayPage.Error);
    Environment.Exit(2);
    return;
}

// Unlike the pure parsers, this returns a result that is validated first; only when
// ShouldRunProgram is set is the same call made again, and that call's out value becomes the exit
// code.
var overlayPageCli = BrineVel.App.OverlayPageCli.TryRunIfRequested(args, out var overlayPageCliExitCode);
if (overlayPageCli.WasRequested && !overlayPageCli.IsValid)
{
    Console.Error.WriteLine(overlayPageCli.Error);
    Environment.Exit(2);
    return;
}

// Because this follows the validity check, a malformed overlay-page command exits with 2 rather
// than with the command's own code.
if (overlayPageCli.ShouldRunProgram && BrineVel.App.OverlayPageCli.TryRunIfRequested(args, out overlayPageCliExitCode))
{
    Environment.Exit(overlayPageCliExitCode);
    return;
}

// Same two-step shape as the overlay-page command, with the same default directory passed to both
// calls.
var overlayConfiguration = BrineVel.App.OverlayConfigurationProgram.TryRunIfRequested(
    args,
    Path.Combine(Environment.CurrentDirectory, "tests-run", "overlay-configuration"),
    out var overlayConfigurationExitCode);
if (overlayConfiguration.WasRequested && !overlayConfiguration.IsValid)
{
    Console.Error.WriteLine(overlayConfiguration.Error);
    Environment.Exit(2);
    return;
}

if (overlayConfiguration.ShouldRunProgram
    && BrineVel.App.OverlayConfigurationProgram.TryRunIfRequested(
        args,
        Path.Combine(Environment.CurrentDirectory, "tests-run", "overlay-configuration"),
        out overlayConfigurationExitCode))
{
    Environment.Exit(overlayConfigurationExitCode);
    return;
}

// Overlay settings has no separate validation step: a true result ends the process with its code
// directly.
if (BrineVel.App.OverlaySettingsProgram.TryRunIfRequested(
    args,
    Path.Combine(Environment.CurrentDirectory, "tests-run", "overlay-settings"),
    out var overlaySettingsExitCode))
{
    Environment.Exit(overlaySettingsExitCode);
    return;
}

var overlayPrice = BrineVel.App.OverlayPriceProgram.TryParse(
    args,
    Path.Combine(Environment.CurrentDirectory, "tests-run", "overlay-price"),
    out var overlayPriceOptions);
if (overlayPrice.WasRequested && !overlayPrice.IsValid)
{
    Console.Error.WriteLine(overlayPrice.Error);
    Environment.Exit(2);
    return;
}

var overlayManual = BrineVel.App.OverlayManualPriceProgram.TryParse(
    args,
    Path.Combine(Environment.CurrentDirectory, "tests-run", "overlay-manual"),
    out var overlayManualOptions);
if (overlayManual.WasRequested && !overlayManual.IsValid)
{
    Console.Error.WriteLine(overlayManual.Error);
    Environment.Exit(2);
    return;
}

var overlayPriceEntry = BrineVel.App.OverlayPriceEntrySourceProgram.TryParse(
    args,
    Path.Combine(Environment.CurrentDirectory, "tests-run", "overlay-price-entry"),
    out var overlayPriceEntryOptions);
if (overlayPriceEntry.WasRequested && !overlayPriceEntry.IsValid)
{
    Console.Error.WriteLine(overlayPriceEntry.Error);
    Environment.Exit(2);
    return;
}

// The tray menu parser takes no output directory or options object; its run later receives the raw
// arguments instead.
var menu = BrineVel.App.TrayMenuTestProgram.TryParse(args);
if (menu.WasRequested && !menu.IsValid)
{
    Console.Error.WriteLine(menu.Error);
    Environment.Exit(2);
    return;
}

// Second pass: each branch exits, so at most one mode runs even if several were requested, with
// tick taking precedence and the tray menu checked last. Every mode but the tray menu receives
// args[0] made absolute by Path.GetFullPath, which resolves a relative path against the current
// directory.
if (tick.ShouldRunProgram)
{
    var exitCode = await BrineVel.App.TickTestProgram.RunAsync(
        tickOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (windowCapture.ShouldRunProgram)
{
    var exitCode = await BrineVel.App.Windows.Graphics.Capture.WgcCaptureTestProgram.RunAsync(
        windowCaptureOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (poe2Persistent.ShouldRunProgram)
{
    var exitCode = await BrineVel.App.Poe2PersistentCaptureTestProgram.RunAsync(
        poe2PersistentOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (poe2PersistentPage.ShouldRunProgram)
{
    var exitCode = await BrineVel.App.Poe2PersistentCapturePageTestProgram.RunAsync(
        poe2PersistentPageOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

// These capture, tick, movement and readback modes run synchronously through Run rather than
// RunAsync; their exit code is handled the same way.
if (poe2Source.ShouldRunProgram)
{
    var exitCode = BrineVel.App.Poe2SourceRegionCaptureTestProgram.Run(
        poe2SourceOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (poe2Capture.ShouldRunProgram)
{
    var exitCode = BrineVel.App.Poe2PixelCaptureTestProgram.Run(
        poe2CaptureOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (poe2Tick.ShouldRunProgram)
{
    var exitCode = BrineVel.App.Poe2ExactTickTestProgram.Run(
        poe2TickOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (poe2Movement.ShouldRunProgram)
{
    var exitCode = BrineVel.App.Poe2MovementSmoothingTestProgram.Run(
        poe2MovementOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (poe2Readback.ShouldRunProgram)
{
    var exitCode = BrineVel.App.Poe2DxgiReadbackTestProgram.Run(
        poe2ReadbackOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (capture.ShouldRunProgram)
{
    var exitCode = BrineVel.App.CaptureTestProgram.Run(
        captureOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (overlayPrice.ShouldRunProgram)
{
    var exitCode = await BrineVel.App.OverlayPriceProgram.RunAsync(
        overlayPriceOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (overlayManual.ShouldRunProgram)
{
    var exitCode = await BrineVel.App.OverlayManualPriceProgram.RunAsync(
        overlayManualOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (overlayPriceEntry.ShouldRunProgram)
{
    var exitCode = await BrineVel.App.OverlayPriceEntrySourceProgram.RunAsync(
        overlayPriceEntryOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

if (overlayPage.ShouldRunProgram)
{
    var exitCode = await BrineVel.App.OverlayPagePreparationProgram.RunAsync(
        overlayPageOptions!,
        Path.GetFullPath(args[0]));
    Environment.Exit(exitCode);
    return;
}

// The repository root comes from the executable's base directory and the working directory, then
// the model data root from that root and the arguments, and its manifests are loaded before the
// menu runs. If this mode is not requested either, the statements end and the process exits with
// code 0.
if (menu.ShouldRunProgram)
{
    var repoRoot = BrineVel.App.DevRepositoryLayout.ResolveProgramRepoRoot(
        AppContext.BaseDirectory,
        Environment.CurrentDirectory);
    var exitCode = await BrineVel.App.TrayMenuTestProgram.RunAsync(
        args,
        BrineVel.App.ManifestBundle.Load(BrineVel.App.DevRepositoryLayout.ResolveModelDataRoot(repoRoot, args)));
    Environment.Exit(exitCode);
    return;
}
