using System.Diagnostics;

namespace BrineVel.App;

/// <summary>
/// One scan of the running processes against the tool rules. Only a detected tool blocks; a failed
/// enumeration is reported but lets the app start.
/// </summary>
internal sealed record StartupToolCheck(StartupTool Detected, bool EnumerationFailed)
{
    internal bool ShouldBlock => Detected != StartupTool.None;

    /// <summary>
    /// A fresh dictionary on every read, so a caller may add its own keys.
    /// </summary>
    internal Dictionary<string, object?> LogData => new()
    {
        ["enabled"] = true,
        ["process_scan_performed"] = true,
        ["enumeration_failed"] = EnumerationFailed,
        ["blocked"] = ShouldBlock,
        ["tools"] = StartupToolGuard.Rules
            .Where(rule => Detected.HasFlag(rule.Tool))
            .Select(rule => rule.LogKey)
            .ToArray(),
    };
}

/// <summary>
/// Scans the running processes for the tools in <see cref="Rules"/> at start-up and, through
/// RuntimeToolMonitor, while the app runs. Guarding is always on.
/// </summary>
internal static class StartupToolGuard
{
    internal static bool IsEnabled => true;

    /// <summary>
    /// Process names as Windows reports them (no ".exe"), compared without case.
    /// </summary>
    internal static IReadOnlyList<StartupToolRule> Rules { get; } =
    [
        new(StartupTool.ChatGpt, "ChatGPT", "chatgpt", "ChatGPT"),
        new(StartupTool.Codex, "Codex", "codex", "codex"),
        new(StartupTool.Claude, "Claude", "claude", "claude"),
        new(StartupTool.Cursor, "Cursor", "cursor", "Cursor"),
        new(StartupTool.Gemini, "Gemini", "gemini", "gemini"),
        new(StartupTool.Trae, "Trae", "trae", "Trae", "Trae CN"),
        new(StartupTool.CodeBuddy, "CodeBuddy", "codebuddy", "CodeBuddy"),
        new(StartupTool.Lingma, "Lingma", "lingma", "Lingma"),
        new(StartupTool.VsCode, "Visual Studio Code", "vscode", "Code", "Code - Insiders"),
        new(StartupTool.VisualStudio, "Visual Studio", "visual_studio", "devenv"),
        new(StartupTool.Idea, "IntelliJ IDEA", "idea", "idea64", "idea"),
        new(StartupTool.PyCharm, "PyCharm", "pycharm", "pycharm64", "pycharm"),
        new(StartupTool.WebStorm, "WebStorm", "webstorm", "webstorm64", "webstorm"),
        new(StartupTool.Rider, "Rider", "rider", "rider64", "rider"),
        new(StartupTool.CLion, "CLion", "clion", "clion64", "clion"),
        new(StartupTool.GoLand, "GoLand", "goland", "goland64", "goland"),
        new(StartupTool.PhpStorm, "PhpStorm", "phpstorm", "phpstorm64", "phpstorm"),
        new(StartupTool.RubyMine, "RubyMine", "rubymine", "rubymine64", "rubymine"),
        new(StartupTool.DataGrip, "DataGrip", "datagrip", "datagrip64", "datagrip"),
        new(StartupTool.AndroidStudio, "Android Studio", "android_studio", "studio64", "studio"),
    ];

    internal static StartupToolCheck? CheckForStartup() => IsEnabled ? Check() : null;

    internal static StartupToolCheck Check() => Check(RunningProcessNames);

    /// <summary>
    /// The scan over any source of process names; an enumeration that throws gives no tool.
    /// </summary>
    internal static StartupToolCheck Check(Func<IEnumerable<string>> processNames)
    {
        HashSet<string> running;
        try
        {
            running = new HashSet<string>(processNames(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return new StartupToolCheck(StartupTool.None, true);
        }

        var detected = StartupTool.None;
        foreach (var rule in Rules)
        {
            if (rule.ProcessNames.Any(running.Contains))
            {
                detected |= rule.Tool;
            }
        }
        return new StartupToolCheck(detected, false);
    }

    private static IEnumerable<string> RunningProcessNames()
    {
        var processes = Process.GetProcesses();
        var names = new List<string>(processes.Length);
        foreach (var process in processes)
        {
            using (process)
            {
                try
                {
                    names.Add(process.ProcessName);
                }
                catch (InvalidOperationException)
                {
                    // The process exited between listing and reading its name.
                }
            }
        }
        return names;
    }
}
