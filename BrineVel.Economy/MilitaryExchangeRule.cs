/*
 * Immutable rule giving OutputQuantity of OutputId for cash plus materials, with unlock level and
 * per-refresh limits.
 */
using System;

namespace BrineVel.Economy;

public sealed record MilitaryExchangeRule(
    string OutputId,
    int OutputQuantity,
    decimal CashCost,
    Ingredient[] Materials,
    string Department,
    int UnlockLevel,
    int LimitPerRefresh,
    int RefreshSeconds,
    DateTimeOffset CheckedAt,
    string SourceUrl);
