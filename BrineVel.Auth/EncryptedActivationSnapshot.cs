/*
 * Holds active, previous and last-known-good values with an update time.
 */
namespace BrineVel.Auth;

public sealed record EncryptedActivationSnapshot(
    string? Active, string? Previous, string? LastKnownGood, DateTimeOffset UpdatedAt);
