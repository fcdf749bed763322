/*
 * Checks VerifiedPriceCatalog: the price state a lookup reports after a v3 snapshot is activated,
 * how PriceLabelEnricher resolves labels by id or name and flags mismatches, and activation of a
 * local package whose manifest must match an approved hash. SignedCatalog builds the activated
 * catalog the tests share.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using BrineVel.Core;
using BrineVel.PriceSync;
using BrineVel.Tests.PriceSync;

namespace BrineVel.Tests.Core;

public sealed class PriceCatalogTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Item 1 is built with a time one hour before Now and item 2 with a time 30 hours before Now;
    /// lookups find the first Fresh and the second Stale.
    /// </summary>
    private static VerifiedPriceCatalog SignedCatalog() =>
        SignedCatalog(Now, SignedFeed.Item(1, "AKM突击步枪", 1000, Now.AddHours(-1)), SignedFeed.Item(2, "红点瞄准镜", 500, Now.AddHours(-30)));

    /// <summary>A catalog holding <paramref name="items"/> as a v3 snapshot from the price sync, activated at <paramref name="now"/>.</summary>
    internal static VerifiedPriceCatalog SignedCatalog(DateTimeOffset now, params PriceItem[] items)
    {
        var reference = new PackageReference("full", "/full", "application/gzip", "gzip", 1, new string('a', 64));
        // The manifest takes its earliest and latest expiry and its item count from the given
        // items.
        var manifest = new Manifest(3, "price_delivery", Guid.NewGuid().ToString("D"), "stable", 7, now,
            items.Min(i => i.ExpiresAt), items.Max(i => i.ExpiresAt), items.Length, reference, null!);
        var catalog = new VerifiedPriceCatalog();
        catalog.ActivateV3(new Snapshot(manifest, "\"e\"", items.ToImmutableDictionary(i => i.StableItemId)), now);
        return catalog;
    }

    [Theory]
    [InlineData("df-tid-1", PriceState.Fresh, 1000, null)]
    [InlineData("df-tid-2", PriceState.Stale, null, "price_stale")]
    [InlineData("df-tid-9", PriceState.Partial, null, "price_missing")]
    public void ActivateV3LookupGivesPriceOnlyWhenFresh(string id, PriceState state, int? price, string? code)
    {
        var evidence = SignedCatalog().Lookup(id, Now);

        Assert.Equal((state, (decimal?)price, code), (evidence.State, evidence.SalePrice, evidence.DiagnosticCode));
    }

    [Fact]
    public void EnricherPricesLabelsByIdOrName()
    {
        // The first label has only a name and is resolved to df-tid-1 with a net of 870 from its
        // 1000 price. The second names an id the catalog lacks. The third pairs the name of item 2
        // with the id of item 1 and is marked Invalid.
        var frame = new LabelFrame(FrameId.New(), Now, new TargetId("game"), new Viewport(0, 0, 100, 100),
            [
                new Label("AKM突击步枪", new LabelBounds(0, 0, 10, 10)),
                new Label("7.62x39mm PS", new LabelBounds(20, 0, 10, 10), StableItemId: "df-tid-9"),
                new Label("红点瞄准镜", new LabelBounds(40, 0, 10, 10), StableItemId: "df-tid-1"),
            ], new Dictionary<string, string>());

        var labels = PriceLabelEnricher.Apply(frame, SignedCatalog(), Now).Labels;

        Assert.Equal(("df-tid-1", PriceState.Fresh, (decimal?)870), (labels[0].StableItemId, labels[0].PriceEvidence!.State, labels[0].PriceEvidence!.NetSalePrice));
        Assert.Equal((PriceState.Partial, "price_missing"), (labels[1].PriceEvidence!.State, labels[1].PriceEvidence!.DiagnosticCode));
        Assert.Equal((PriceState.Invalid, "price_identity_mismatch"), (labels[2].PriceEvidence!.State, labels[2].PriceEvidence!.DiagnosticCode));
    }

    [Theory]
    [InlineData(false, true, PriceState.Fresh, "ok")]
    [InlineData(true, false, PriceState.Invalid, "manifest_hash_mismatch")]
    public void TryActivateLoadsApprovedLocalPackage(bool wrongHash, bool activated, PriceState state, string code)
    {
        var root = Directory.CreateTempSubdirectory("brinevel-prices-").FullName;
        try
        {
            // The manifest records the size and lowercase SHA-256 of prices.json, and the approval
            // carries the hash of the manifest bytes. Passing the prices hash instead leaves the
            // catalog inactive with manifest_hash_mismatch and no price for df-tid-1.
            var prices = Encoding.UTF8.GetBytes("""{"schema_version":1,"items":[{"stable_item_id":"df-tid-1","standard_name":"AKM突击步枪","sale_price":1200,"cells":8,"unit_value":150}]}""");
            File.WriteAllBytes(Path.Combine(root, "prices.json"), prices);
            // With $$$, only triple braces interpolate, so the JSON braces stay literal.
            var manifest = Encoding.UTF8.GetBytes($$$"""
                {"schema_version":1,"source_id":"market","version":"v1","generated_at":"2026-06-01T11:00:00Z","expires_at":"2026-06-02T11:00:00Z",
                 "license_approval_id":"approval-1","payload":{"path":"prices.json","size_bytes":{{{prices.Length}}},"sha256":"{{{Sha(prices)}}}"}}
                """);
            File.WriteAllBytes(Path.Combine(root, "manifest.json"), manifest);
            var catalog = new VerifiedPriceCatalog();

            var result = catalog.TryActivate(root, new PricePackageApproval("market", "v1", "approval-1", wrongHash ? Sha(prices) : Sha(manifest)), Now);

            Assert.Equal(new PriceActivationResult(activated, state, code), result);
            Assert.Equal(activated ? 1200 : null, catalog.Lookup("df-tid-1", Now).SalePrice);
        }
        finally { Directory.Delete(root, true); }
    }

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
