/*
 * A chat participant: a user id paired with its public profile.
 */
using BrineVel.Auth;

namespace BrineVel.App.SeasonChat;

internal sealed record ChatMember(string UserId, PublicUserPresentation Profile);
