using System.Text.Json;

namespace BrineVel.Filters;

/// <summary>
/// What the profile file holds: the user's personal presets and the parameters last in use.
/// </summary>
public sealed record FilterProfileDocument(IReadOnlyList<FilterPreset> UserPresets, FilterParameters LastParameters)
{
    public FilterProfileDocument() : this([], FilterParameters.Neutral)
    {
    }
}

public sealed class FilterProfileException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Reads and writes one profile document as JSON. A missing file loads as an empty document.
/// </summary>
public sealed class FilterProfileStore(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string FilePath { get; } = Path.GetFullPath(path);

    public FilterProfileDocument Load()
    {
        if (!File.Exists(FilePath)) return new();
        string text;
        try
        {
            text = File.ReadAllText(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new FilterProfileException($"滤镜方案文件无法读取：{ex.Message}", ex);
        }
        return ParseJson(text);
    }

    public void Save(FilterProfileDocument document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(document, Json));
    }

    /// <summary>
    /// Parses a profile document. Every preset needs an id, a name and parameters; the parameters
    /// are normalised and every preset is marked personal.
    /// </summary>
    public static FilterProfileDocument ParseJson(string text)
    {
        FilterProfileDocument? document;
        try
        {
            document = JsonSerializer.Deserialize<FilterProfileDocument>(text, Json);
        }
        catch (JsonException ex)
        {
            throw new FilterProfileException("滤镜方案文件格式不正确。", ex);
        }
        if (document?.UserPresets is null || document.LastParameters is null ||
            document.UserPresets.Any(preset => preset is null || string.IsNullOrWhiteSpace(preset.Id) ||
                                               string.IsNullOrWhiteSpace(preset.Name) || preset.Parameters is null))
            throw new FilterProfileException("滤镜方案文件格式不正确。");
        return new FilterProfileDocument(
            document.UserPresets.Select(preset => preset with { Parameters = preset.Parameters.Normalized(), IsBuiltIn = false }).ToArray(),
            document.LastParameters.Normalized());
    }

    /// <summary>
    /// Reads an exported file and merges its presets into current. The result carries the file's
    /// last parameters; added counts the presets that were new.
    /// </summary>
    public static FilterProfileDocument Import(string path, FilterProfileDocument current, out int added)
    {
        var length = new FileInfo(path).Length;
        // 1_048_576 bytes equals 1 MB. Larger files are rejected before they are read.
        if (length > 1_048_576) throw new FilterProfileException("方案文件不能超过 1 MB。");
        var text = File.ReadAllText(path);
        var imported = ParseJson(text);
        var users = current.UserPresets.ToList();
        added = 0;
        foreach (var preset in imported.UserPresets)
        {
            // Already-owned personal presets must not be duplicated on repeated imports. Their
            // parameters still become active below as the last selected/recommended state.
            if (users.Any(existing => existing.Name == preset.Name &&
                    existing.Parameters == preset.Parameters)) continue;
            // An imported id that collides with an existing one gets a new id. Otherwise the
            // file's id is kept.
            var id = users.Any(existing => existing.Id == preset.Id) ?
                $"user-{Guid.NewGuid():N}" : preset.Id;
            // Imported presets are always marked as personal, whatever the file says.
            users.Add(preset with { Id = id, Name = FilterPresets.UniqueName(preset.Name, users), IsBuiltIn = false });
            added++;
        }
        // The cap is checked after merging and before saving, so an over-limit import leaves
        // the file and the list untouched.
        if (users.Count > 100)
            throw new FilterProfileException("导入后个人方案将超过 100 套，请先删除部分方案。");
        return new FilterProfileDocument(users.ToArray(), imported.LastParameters);
    }
}
