/*
 * Tests the shipped map data pack and its helpers. Each test instance copies the pack from the
 * build output into a temp directory, so tampering tests can edit files without touching the
 * shipped copy. Loading is expected to check catalog.json against manifest.json, floor images
 * against their pinned SHA-256, and the schema version. Further tests cover filtering points by
 * category and search text, parsing and caching the daily map passwords, and which session states
 * may open the map pane.
 */
using System.Security.Cryptography;
using System.Text;
using BrineVel.App;
using BrineVel.Auth;
using BrineVel.App.MapTracking;

namespace BrineVel.Tests.App;

public sealed class MapDataTests : IDisposable
{
    /// <summary>
    /// The pack deployed beside the test assembly; tests that only read it load it directly.
    /// </summary>
    private static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "map-data");
    private readonly string copy = Path.Combine(Path.GetTempPath(), "brinevel-map-" + Guid.NewGuid().ToString("N"));

    public MapDataTests()
    {
        // Mirrors every file with its relative path, so the copy loads exactly like the original
        // until a test changes it.
        foreach (var file in Directory.GetFiles(Shipped, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(copy, Path.GetRelativePath(Shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public void Dispose() => Directory.Delete(copy, true);

    [Fact]
    public void ShippedPackLoadsWithItsImagesVerified()
    {
        var catalog = MapCatalog.Load(Shipped);
        var view = Assert.Single(catalog.Views);
        Assert.Equal(1, catalog.SchemaVersion);
        Assert.All(view.Points, p => Assert.True(p.IsPlaced));
        // The shipped view holds points of exactly two categories.
        Assert.Equal(2, view.Points.Select(p => p.Category).Distinct().Count());
        // The key that prepares trackers checks the floor image against its pinned hash.
        Assert.Equal(view.ImageSha256, PreparedMapKey.Create(Shipped, view, null).Digest, ignoreCase: true);
    }

    [Fact]
    public void CatalogNotMatchingTheManifestIsRefused()
    {
        var path = Path.Combine(copy, "catalog.json");
        // Renaming one point changes catalog.json without updating its manifest entry.
        File.WriteAllText(path, File.ReadAllText(path).Replace("行政楼保险箱", "行政楼保险柜"));
        Assert.Throws<InvalidDataException>(() => MapCatalog.Load(copy));
    }

    [Fact]
    public void FloorImageNotMatchingItsHashIsRefused()
    {
        var catalog = MapCatalog.Load(copy);
        var view = catalog.Views[0];
        // One appended byte changes the image hash. The catalog load above has already succeeded,
        // so the failure is expected from PreparedMapKey.Create.
        File.AppendAllText(Path.Combine(copy, view.Image!), "x");
        Assert.Throws<InvalidDataException>(() => PreparedMapKey.Create(copy, view, null));
    }

    [Fact]
    public void CatalogWithAnotherSchemaIsRefused()
    {
        var path = Path.Combine(copy, "catalog.json");
        // Bumps the schema, then rewrites the manifest with the new length and hash, so the schema
        // version is the only check left to fail.
        var json = Encoding.UTF8.GetBytes(File.ReadAllText(path).Replace("\"schemaVersion\": 1", "\"schemaVersion\": 2"));
        File.WriteAllBytes(path, json);
        File.WriteAllText(Path.Combine(copy, "manifest.json"),
            $$"""{"files":[{"path":"catalog.json","bytes":{{json.Length}},"sha256":"{{Convert.ToHexString(SHA256.HashData(json))}}"}]}""");
        Assert.Throws<InvalidDataException>(() => MapCatalog.Load(copy));
    }

    /// <summary>
    /// The shipped view holds two safes and two computers. Category and query narrow the list
    /// together, a query with surrounding spaces still matches, and a combination with no match
    /// gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("", "", "db-safe-1,db-safe-2,db-pc-1,db-pc-2")]
    [InlineData("电脑", "", "db-pc-1,db-pc-2")]
    [InlineData("", "行政楼", "db-safe-1,db-pc-1")]
    [InlineData("保险箱", " 水泥厂 ", "db-safe-2")]
    [InlineData("电脑", "水泥厂", "")]
    public void PointsFilterByCategoryAndSearchText(string category, string query, string expected)
    {
        var view = MapCatalog.Load(Shipped).Views[0];
        Assert.Equal(expected, string.Join(",", MapCatalog.Filter(view, category, query).Select(p => p.Id)));
    }

    [Fact]
    public async Task DailyPasswordsRefreshKeepValidCodesAndReloadFromCache()
    {
        var day = DailyMapPasswords.Today;
        var cache = Path.Combine(copy, "daily.json");
        // The fake fetch echoes the requested date. Its entries are a four-digit code, a six-digit
        // code, a code containing a letter, and a number instead of a string.
        var passwords = new DailyMapPasswords((d, _) => Task.FromResult(
            "{\"date\":\"" + d.ToString("yyyy-MM-dd") + "\",\"entries\":{\"零号大坝\":\"0420\",\"AZ3\":\"123456\",\"长弓溪谷\":\"12a4\",\"巴克什\":7}}"), cache);
        await passwords.RefreshAsync(day, CancellationToken.None);
        Assert.Equal("0420", passwords.Snapshot!.ForMap("零号大坝", day));
        // The map name AZ3 核电站 is served by the entry keyed AZ3.
        Assert.Equal("123456", passwords.Snapshot.ForMap("AZ3 核电站", day));
        // The code containing a letter is dropped while the others stay.
        Assert.Null(passwords.Snapshot.ForMap("长弓溪谷", day));
        // Codes are tied to their date, so the next day gets none.
        Assert.Null(passwords.Snapshot.ForMap("零号大坝", day.AddDays(1)));
        // A new instance with no fetcher reads the snapshot back from the cache file the refresh
        // wrote.
        Assert.Equal("0420", new DailyMapPasswords(null, cache).Snapshot?.ForMap("零号大坝", day));
    }

    /// <summary>
    /// Refused inputs: a date other than the requested day, entries as an array, a two-digit code,
    /// and a top-level array.
    /// </summary>
    [Theory]
    [InlineData("""{"date":"2025-01-02","entries":{"零号大坝":"0420"}}""")]
    [InlineData("""{"date":"2025-01-01","entries":["0420"]}""")]
    [InlineData("""{"date":"2025-01-01","entries":{"零号大坝":"12"}}""")]
    [InlineData("""[{"date":"2025-01-01"}]""")]
    public void DailyPasswordsRefuseAnotherDayOrShape(string json) =>
        Assert.Throws<InvalidDataException>(() => DailyMapPasswords.Parse(json, new DateOnly(2025, 1, 1)));

    /// <summary>
    /// Truncated JSON surfaces as a JsonException or a subclass, not as InvalidDataException.
    /// </summary>
    [Fact]
    public void DailyPasswordsRefuseMalformedJson() =>
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => DailyMapPasswords.Parse("""{"date":"2025-01-01","entries":{""", new DateOnly(2025, 1, 1)));

    /// <summary>
    /// Access needs both a signed-in state (Authenticated or NoModelEntitlement) and a profile;
    /// SignedOut and DeviceRevoked are refused even with a profile.
    /// </summary>
    [Theory]
    [InlineData(ProductSessionState.Authenticated, true, true)]
    [InlineData(ProductSessionState.NoModelEntitlement, true, true)]
    [InlineData(ProductSessionState.Authenticated, false, false)]
    [InlineData(ProductSessionState.SignedOut, true, false)]
    [InlineData(ProductSessionState.DeviceRevoked, true, false)]
    public void MapPaneNeedsASignedInAccount(ProductSessionState state, bool hasProfile, bool allowed) =>
        Assert.Equal(allowed, MapAccessPolicy.Allows(state, hasProfile));
}
