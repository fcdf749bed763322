using BrineVel.Auth;

namespace BrineVel.App;

/// <summary>
/// The map pane needs a signed-in account on this device; a model entitlement is not required.
/// </summary>
internal static class MapAccessPolicy
{
    internal static bool Allows(ProductSessionState state, bool hasProfile) => hasProfile && state is
        ProductSessionState.Authenticated or ProductSessionState.NoModelEntitlement
        or ProductSessionState.EntitlementExpired or ProductSessionState.LicenseExpired;
}
