/*
 * Map option sets; MapBuildingHint defaults to Reactor, not Unspecified, since Reactor is zero.
 */
using System.Collections.Immutable;
using BrineVel.Core;
using BrineVel.ClientObservability;
using BrineVel.Recognition;

namespace BrineVel.App;

internal enum MapBuildingHint
{
    Reactor,
    Science,
    Surface,
    Unspecified
}
internal enum MapCapturePurpose
{
    LargeMap,
    Minimap
}
