/*
 * Declares small option sets whose first member is each one's zero default, plus a hotkey contract
 * whose calls return success and pass a failure code out.
 */
using System;
using System.Collections.Immutable;
using BrineVel.Core;
using BrineVel.ClientObservability;
using BrineVel.Recognition;

namespace BrineVel.App;

internal enum CloseBehavior
{
    Ask,
    Minimize,
    Exit
}

internal enum GamePage
{
    Unknown,
    Inventory,
    Map
}

internal enum ModelDeliverySource
{
    StoredActivation,
    VerifiedDownloadCache,
    NetworkDownload
}
internal interface IHotkeyRegistrationApi
{
    /// <summary>
    /// Unregister takes the same window and id, so that pair identifies a registration.
    /// </summary>
    bool Register(IntPtr window, int id, uint modifiers, uint key, out int error);
    bool Unregister(IntPtr window, int id, out int error);
}
internal enum KeyboardPermissionStatus
{
    Unknown,
    Compatible,
    GameHigher
}
