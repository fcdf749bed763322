/*
 * Declares a three-way startup decision and a bit-flag set of named tools.
 */
using System;

namespace BrineVel.App;

internal enum StartupElevationDecision
{
    Ask,
    Continue,
    Reject
}

[Flags]
internal enum StartupTool
{
    /// <summary>
    /// Each tool holds its own bit, 0 through 19, so sets combine with | and None means no bits are
    /// set.
    /// </summary>
    None = 0,
    ChatGpt = 1 << 0,
    Codex = 1 << 1,
    Claude = 1 << 2,
    Cursor = 1 << 3,
    Gemini = 1 << 4,
    Trae = 1 << 5,
    CodeBuddy = 1 << 6,
    Lingma = 1 << 7,
    VsCode = 1 << 8,
    VisualStudio = 1 << 9,
    Idea = 1 << 10,
    PyCharm = 1 << 11,
    WebStorm = 1 << 12,
    Rider = 1 << 13,
    CLion = 1 << 14,
    GoLand = 1 << 15,
    PhpStorm = 1 << 16,
    RubyMine = 1 << 17,
    DataGrip = 1 << 18,
    AndroidStudio = 1 << 19
}
