/*
 * Loads a map data package from a directory. Load checks catalog.json against the byte count and
 * SHA-256 listed for it in manifest.json, then deserializes and validates it. It also sets to null
 * any point coordinates that cannot be drawn on their view's image. ResolveImagePath keeps image
 * paths inside the package directory, and the three image loaders hash each file again before
 * decoding it into a frozen bitmap. Filter then narrows a view's points by category and search
 * text.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrineVel.App;

internal sealed class MapCatalog
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    public int SchemaVersion { get; set; }
    public string SnapshotDate { get; set; } = "";
    public string Notice { get; set; } = "";
    public int SourcePointCount { get; set; }
    public int SupplementalPointCount { get; set; }
    public List<MapCatalogView> Views { get; set; } = [];
    public Dictionary<string, MapIconAsset> Icons { get; set; } = [];
    public Dictionary<string, string> CategoryIcons { get; set; } = [];

    public static MapCatalog Load(string directory)
    {
        var json = File.ReadAllBytes(Path.Combine(directory, "catalog.json"));
        using var manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory, "manifest.json")));
        // Single throws unless exactly one manifest entry names catalog.json, and GetProperty
        // throws on a missing key, so a malformed manifest fails the load instead of skipping the
        // check.
        var entry = manifest.RootElement.GetProperty("files").EnumerateArray().Single(v => v.GetProperty("path").GetString() == "catalog.json");
        // The length test short-circuits before hashing, and Convert.ToHexString gives uppercase
        // hex, so the comparison ignores case to accept a lowercase manifest digest.
        if (entry.GetProperty("bytes").GetInt64() != json.Length || !Convert.ToHexString(SHA256.HashData(json)).Equals(entry.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("地图目录校验失败，请重新安装地图资料包。");
        var catalog = JsonSerializer.Deserialize<MapCatalog>(json, JsonOptions) ?? throw new InvalidDataException("地图资料为空。");
        // Only schema version 1 is accepted, at least one view is required, and view ids must be
        // unique, checked by comparing the distinct count with the total.
        if (catalog.SchemaVersion != 1 || catalog.Views.Count == 0 || catalog.Views.Select(v => v.Id).Distinct().Count() != catalog.Views.Count) throw new InvalidDataException("地图资料版本或目录无效。");
        foreach (var view in catalog.Views)
        {
            if (string.IsNullOrWhiteSpace(view.MapId) || string.IsNullOrWhiteSpace(view.Mode)) throw new InvalidDataException("地图分类不完整。");
            if (view.Image is not null)
            {
                ResolveImagePath(directory, view.Image);
                // Dimensions must lie in 1..16384 and the hash must have 64 characters, the hex
                // length of a SHA-256 digest. Its content is compared only when LoadImage reads
                // the file.
                if (view.Width <= 0 || view.Height <= 0 || view.Width > 16384 || view.Height > 16384 || view.ImageSha256?.Length != 64)
                    throw new InvalidDataException("地图图像索引无效。");
            }
            foreach (var point in view.Points)
            {
                if (point.DetailImage is not null)
                {
                    ResolveImagePath(directory, point.DetailImage);
                    if (point.DetailImageSha256?.Length != 64) throw new InvalidDataException("现场图片索引无效。");
                }
                // A reference without a source coordinate system cannot be converted into a map pixel safely.
                if (point.Kind.Length > 0 && point.CoordinateStatus is not ("screenshot_reference" or "source_coordinates" or "source_map_reference"))
                    point.X = point.Y = null;
                // Coordinates survive only for a view with an image and a placed point inside [0,
                // Width) × [0, Height). A null X fails every comparison, so IsPlaced catches it.
                // With Width 1000, X = 999.5 stays and X = 1000 is cleared.
                if (view.Image is null || !point.IsPlaced || point.X is < 0 || point.Y is < 0 || point.X >= view.Width || point.Y >= view.Height)
                    point.X = point.Y = null;
            }
        }
        return catalog;
    }

    internal static string ResolveImagePath(string directory, string relative)
    {
        // The trailing separator makes the prefix test match whole directory names. With root
        // "maps", a path resolving into "maps2" does not start with "maps" plus the separator, so
        // it is rejected.
        var root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(directory, relative));
        if (Path.IsPathRooted(relative) || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("地图图像路径越界。");
        return path;
    }

    public static BitmapSource? LoadImage(string directory, MapCatalogView view)
    {
        if (view.Image is null) return null;
        var bytes = File.ReadAllBytes(ResolveImagePath(directory, view.Image));
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(view.ImageSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("地图图像校验失败，请重新安装地图资料包。");
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the using block can dispose the
        // MemoryStream afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Load range-checked point coordinates against the catalog's Width and Height, so the
        // decoded pixels must match them exactly.
        if (image.PixelWidth != view.Width || image.PixelHeight != view.Height) throw new InvalidDataException("地图图像尺寸与目录不一致。");
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Unlike the other loaders, this one skips a bad icon. A hash mismatch or one of the caught
    /// file or decode errors leaves that key out of the result, so it can lack keys listed in
    /// Icons.
    /// </summary>
    internal Dictionary<string, BitmapSource> LoadIcons(string directory)
    {
        var result = new Dictionary<string, BitmapSource>();
        foreach (var asset in Icons)
        {
            // spawn_red is generated in code and never read from disk.
            if (asset.Key == "spawn_red") { result[asset.Key] = SolidRedDot(); continue; }
            try
            {
                var bytes = File.ReadAllBytes(ResolveImagePath(directory, asset.Value.File));
                if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(asset.Value.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                using var stream = new MemoryStream(bytes);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                // The 80-pixel decode width matches the generated dot; height follows the aspect
                // ratio.
                image.DecodePixelWidth = 80;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                result[asset.Key] = image;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) { continue; }
        }
        return result;
    }

    private static BitmapSource SolidRedDot()
    {
        const int size = 80; const double center = 39.5;
        var pixels = new byte[size * size * 4];
        for (var y = 0; y < size; y++) for (var x = 0; x < size; x++)
        {
            var distance = Math.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
            // Alpha is 255 out to distance 29.5 and falls linearly to 0 at 30.5, giving a
            // one-pixel soft edge. At distance 30 it is Math.Round(127.5) = 128.
            var alpha = (byte)Math.Round(Math.Clamp(30.5 - distance, 0, 1) * 255);
            var offset = (y * size + x) * 4;
            // Bytes are in blue, green, red, alpha order. Bgra32 is not premultiplied, so the
            // colour stays fixed while alpha fades.
            pixels[offset] = 48; pixels[offset + 1] = 48; pixels[offset + 2] = 255; pixels[offset + 3] = alpha;
        }
        var image = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Unlike LoadImage, there is no size check: the decode is scaled to 1920 pixels wide. A hash
    /// mismatch throws.
    /// </summary>
    internal static BitmapSource? LoadDetailImage(string directory, MapCatalogPoint point)
    {
        if (point.DetailImage is null) return null;
        var bytes = File.ReadAllBytes(ResolveImagePath(directory, point.DetailImage));
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(point.DetailImageSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("现场图片校验失败。");
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 1920;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    internal static List<MapCatalogPoint> Filter(MapCatalogView view, string category, string query)
    {
        var term = query?.Trim() ?? "";
        // An empty category keeps every point. Category matching checks both Category and
        // Categories, but the text search covers Name, Category and Fields values, not Categories.
        // The result is a new list.
        return [.. view.Points.Where(p => (string.IsNullOrEmpty(category) || p.MatchesCategory(category)) && (term.Length == 0
            || p.Name.Contains(term, StringComparison.OrdinalIgnoreCase) || p.Category.Contains(term, StringComparison.OrdinalIgnoreCase)
            || p.Fields.Any(f => f.Value.Contains(term, StringComparison.OrdinalIgnoreCase))))];
    }
}

internal sealed class MapCatalogView
{
    public string Id { get; set; } = "";
    public string MapId { get; set; } = "";
    public string MapName { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Floor { get; set; } = "";
    public string Dataset { get; set; } = "";
    public string Note { get; set; } = "";
    public string? Image { get; set; }
    public string? ImageSha256 { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public List<MapCatalogPoint> Points { get; set; } = [];
    public List<MapRegionLabel> Labels { get; set; } = [];
    public string FloorLabel => Floor + (Image is null ? " · 暂无底图" : "");
}
internal sealed class MapCatalogPoint
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public List<string> Categories { get; set; } = [];
    public string Kind { get; set; } = "";
    public string Group { get; set; } = "其他点位";
    public string CoordinateStatus { get; set; } = "";
    public string? DetailImage { get; set; }
    public string? DetailImageSha256 { get; set; }
    public string SceneKind { get; set; } = "";
    public IEnumerable<string> FilterCategories => new[] { Category }.Concat(Categories).Distinct();
    public bool MatchesCategory(string category) => Category == category || Categories.Contains(category);
    public string Icon { get; set; } = "";
    public Dictionary<string, string> Fields { get; set; } = [];
    public double? X { get; set; }
    public double? Y { get; set; }
    public bool IsPlaced => X is { } x && Y is { } y && double.IsFinite(x) && double.IsFinite(y);
    public string ListLabel
    {
        get
        {
            var parent = Fields.GetValueOrDefault("自定义区域") ?? Fields.GetValueOrDefault("大区域");
            var context = string.IsNullOrWhiteSpace(parent) || parent == Name ? "" : " · " + parent;
            // A placed point with screenshot_reference or source_map_reference gets a reference
            // suffix. Other placed points get none, and unplaced points get a no-position suffix.
            // For example, Name "A", parent "B", placed by screenshot_reference, gives "A · B ·
            // 参考位置".
            var position = IsPlaced ? CoordinateStatus is "screenshot_reference" or "source_map_reference" ? " · 参考位置" : "" : " · 暂无地图位置";
            return Name + context + position;
        }
    }
}

internal sealed class MapIconAsset
{
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
internal sealed class MapRegionLabel
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
}
