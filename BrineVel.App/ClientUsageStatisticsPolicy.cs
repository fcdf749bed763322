/*
 * Holds the user's usage-statistics choice together with where it came from and when it took
 * effect, and answers whether statistics are on for the given settings.
 */
using BrineVel.ClientObservability;

namespace BrineVel.App;

internal sealed record UsageStatisticsPreference(
    bool Enabled,
    ObservationStatisticsSource PolicySource,
    DateTimeOffset? EffectiveFromUtc = null,
    DateTimeOffset? ConsentGrantedAtUtc = null)
{
    internal static UsageStatisticsPreference ProductDefault { get; } = new(
        ClientUsageStatisticsPolicy.DefaultEnabled,
        ObservationStatisticsSource.ProductDefault);

    /// <summary>
    /// Returns the same instance when nothing changes, which keeps its timestamps. Otherwise both
    /// timestamps take the current UTC time, except that consent time is set only on opt-in and
    /// left null on opt-out.
    /// </summary>
    internal UsageStatisticsPreference WithEnabled(bool enabled, TimeProvider? time = null)
    {
        if (Enabled == enabled)
        {
            return this;
        }

        var now = (time ?? TimeProvider.System).GetUtcNow().ToUniversalTime();
        return new(
            enabled,
            enabled ? ObservationStatisticsSource.UserOptIn : ObservationStatisticsSource.UserOptOut,
            now,
            enabled ? now : null);
    }
}

internal static class ClientUsageStatisticsPolicy
{
    internal const bool DefaultEnabled = true;

    internal static bool IsEnabled(ClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.UsageStatisticsPreference.Enabled;
    }
}
