using System.Text.Json;
using BrineVel.Economy;

namespace BrineVel.App;

/// <summary>
/// The market sort and favourite item ids one account chose; kept as a small JSON file per
/// account beside the economy cache.
/// </summary>
internal sealed record EconomyViewPreferences(string Sort, string[] Favorites)
{
    internal static EconomyViewPreferences Empty { get; } = new("default", []);

    /// <summary>
    /// A missing, unreadable or malformed file gives the empty preferences, so a damaged file
    /// never keeps the pane from opening.
    /// </summary>
    internal static EconomyViewPreferences Read(string path)
    {
        try { return File.Exists(path) ? EconomyJson.Read<EconomyViewPreferences>(File.ReadAllBytes(path)) : Empty; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { return Empty; }
    }

    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(this, EconomyJson.Options));
    }
}
