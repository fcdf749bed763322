/*
 * Pairs a startup tool with its display name, log key and the process names that identify it.
 */
namespace BrineVel.App;

internal sealed record StartupToolRule(StartupTool Tool, string DisplayName, string LogKey, params string[] ProcessNames);
