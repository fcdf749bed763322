/*
 * Declares the JSON request and response shapes for registering with an invite code, mapping each
 * property to a snake_case name via System.Text.Json attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

public sealed record RegisterInviteRequest(
    [property: JsonPropertyName("invite_code")]
    string InviteCode,
    [property: JsonPropertyName("login_name")]
    string LoginName,
    [property: JsonPropertyName("password")]
    string Password,
    [property: JsonPropertyName("agreement_version")]
    string AgreementVersion);

/// <summary>
/// Deserializing fails with a JsonException if status is missing.
/// </summary>
public sealed record InviteRegistrationResponse([property: JsonRequired][property: JsonPropertyName("status")] string Status);
