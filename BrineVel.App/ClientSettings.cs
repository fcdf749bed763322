using System.Text.Json;

namespace BrineVel.App;

/// <summary>
/// The user's client settings, kept as settings.json under the profile's local root.
/// </summary>
internal sealed class ClientSettings
{
    internal const string FileName = "settings.json";

    public UsageStatisticsPreference UsageStatisticsPreference { get; set; } = UsageStatisticsPreference.ProductDefault;

    /// <summary>What closing the main window does once the user ticked "remember"; Ask until then.</summary>
    public CloseBehavior CloseBehavior { get; set; } = CloseBehavior.Ask;

    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// A missing or unreadable file gives the product defaults.
    /// </summary>
    internal static ClientSettings Load(string localRoot)
    {
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(Path.Combine(localRoot, FileName)), Json);
            return new ClientSettings
            {
                UsageStatisticsPreference = stored?.UsageStatistics ?? UsageStatisticsPreference.ProductDefault,
                CloseBehavior = stored?.CloseBehavior ?? CloseBehavior.Ask,
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ClientSettings();
        }
    }

    internal void Save(string localRoot)
    {
        Directory.CreateDirectory(localRoot);
        File.WriteAllBytes(Path.Combine(localRoot, FileName),
            JsonSerializer.SerializeToUtf8Bytes(new Stored(UsageStatisticsPreference, CloseBehavior), Json));
    }

    private sealed record Stored(UsageStatisticsPreference? UsageStatistics, CloseBehavior? CloseBehavior);
}
