/*
 * Models a client version check and an exception that carries a code beside its message.
 */
using System;
using BrineVel.Auth;

namespace BrineVel.App;

internal sealed record ClientUpdateCheck(
    string CurrentVersion,
    string LatestVersion,
    Uri WebsiteUri)
{
    /// <summary>
    /// Strictly greater, so equal versions report no update.
    /// </summary>
    public bool IsUpdateAvailable => SemanticVersion.Compare(LatestVersion, CurrentVersion) > 0;
}

internal sealed class ClientSupportException : Exception
{
    public ClientSupportException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
