/*
 * None is first, so it is the zero default value.
 */
using System.Text.Json;
using System.Windows;
using BrineVel.Core;

namespace BrineVel.App.Minimap;

internal enum MinimapHudAnchor
{
    None,
    Operator,
    TeamVoice,
    SquadVoice
}
