/*
 * Holds the active price catalog as one immutable snapshot and answers per-item price lookups from
 * it. TryActivate loads and verifies a package and publishes it through Activate; ActivateV3
 * builds the snapshot from an already-parsed v3 sync snapshot instead. Readers call Lookup, which
 * reads the current snapshot once and checks that entry's expiry. PriceCatalogSnapshot resolves
 * standard names to stable ids, treats two specific names as one item, and derives freshness
 * either from the whole catalog or per entry.
 */
using System.Collections.Immutable;

namespace BrineVel.Core;

public sealed record PricePackageApproval(
    string SourceId,
    string Version,
    string LicenseApprovalId,
    string ManifestSha256,
    long MaximumPayloadBytes = 16777216L);

public sealed record PriceActivationResult(bool Activated, PriceState State, string DiagnosticCode);

// Verifies the whole package before the snapshot is exposed to readers. A failed
// activation leaves the prior immutable snapshot unchanged.
public sealed class VerifiedPriceCatalog
{
    /// <summary>
    /// Replaced whole through Volatile.Write and read through Volatile.Read, so a reader sees
    /// either the old snapshot or the fully built new one.
    /// </summary>
    private PriceCatalogSnapshot? snapshot;
    /// <summary>
    /// Only reported by Lookup while no snapshot has ever been published.
    /// </summary>
    private PriceState invalidState = PriceState.Unavailable;
    private string invalidCode = "price_unavailable";

    public PriceCatalogSnapshot? Current => System.Threading.Volatile.Read(ref snapshot);

    public PriceActivationResult TryActivate(
        string packageRoot,
        PricePackageApproval approval,
        DateTimeOffset now)
    {
        // Any failure leaves the previously published snapshot in place; only the reported state
        // and code change.
        try
        {
            var catalog = PriceCatalogLoader.Load(packageRoot, approval, now);
            return Activate(catalog, now);
        }
        catch (PriceCatalogException exception)
        {
            // A PriceCatalogException's own Code is passed through, while any other exception
            // collapses to the generic price_load_failed code.
            invalidState = PriceState.Invalid;
            invalidCode = exception.Code;
            return new PriceActivationResult(false, PriceState.Invalid, exception.Code);
        }
        catch (Exception)
        {
            invalidState = PriceState.Invalid;
            invalidCode = "price_load_failed";
            return new PriceActivationResult(false, PriceState.Invalid, "price_load_failed");
        }
    }

    internal PriceActivationResult Activate(PriceCatalogSnapshot catalog, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(catalog, "snapshot");
        // The snapshot is published before the status fields are reset.
        System.Threading.Volatile.Write(ref snapshot, catalog);
        invalidState = PriceState.Unavailable;
        invalidCode = "ok";
        // A successful activation can still report Stale or Partial, because the state comes from
        // StateAt for the given time.
        return new PriceActivationResult(true, catalog.StateAt(now), "ok");
    }

    public void ActivateV3(BrineVel.PriceSync.Snapshot snapshot, DateTimeOffset now)
    {
        var manifest = snapshot.Manifest;
        // Entries are keyed by the item's key, and the sale price is cast to decimal.
        var entries = snapshot.Items.ToImmutableDictionary(
            static pair => pair.Key,
            static pair => new PriceEntry(
                pair.Key,
                pair.Value.StandardName,
                (decimal)pair.Value.SalePrice,
                null,
                null,
                pair.Value.ObservedAt,
                pair.Value.ExpiresAt,
                pair.Value.SourceId,
                pair.Value.SourceKind));
        // ToImmutableDictionary throws on a duplicate key, so two items sharing a StandardName
        // make this call throw and nothing is activated.
        var stableIds = snapshot.Items.Values.ToImmutableDictionary(
            static item => item.StandardName,
            static item => item.StableItemId,
            StringComparer.Ordinal);
        var identity = new PriceDatasetIdentity(
            3,
            "per-item",
            manifest.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            manifest.GeneratedAt,
            manifest.EarliestExpiresAt,
            manifest.Full.Sha256,
            "signed-v3");
        Activate(new PriceCatalogSnapshot(identity, entries, stableIds), now);
    }

    public PriceEvidence Lookup(string stableItemId, DateTimeOffset now)
    {
        // Current is read once so that every check below uses the same snapshot even if another
        // thread activates a new one meanwhile.
        var current = Current;
        if (current is null)
        {
            return new PriceEvidence(invalidState, null, null, invalidCode);
        }

        if (string.IsNullOrWhiteSpace(stableItemId)
            || !current.Entries.TryGetValue(stableItemId, out var entry))
        {
            return new PriceEvidence(PriceState.Partial, null, current.Identity, "price_missing");
        }

        // An entry's own expiry takes precedence; an entry without one falls back to the
        // catalog-wide state.
        var state = entry.ExpiresAt is { } expiresAt
            ? now < expiresAt ? PriceState.Fresh : PriceState.Stale
            : current.StateAt(now);
        // Any non-Fresh state, including Partial from the fallback, is reported as Stale with no
        // price.
        if (state != PriceState.Fresh)
        {
            return new PriceEvidence(PriceState.Stale, null, current.Identity, "price_stale");
        }

        return new PriceEvidence(state, entry.SalePrice, current.Identity, null);
    }
}

public sealed class PriceCatalogSnapshot
{
    private const string FestiveTrinketStableId = "df-tid-1631";
    private const string FestiveTrinketStandardName = "\u8d77\u821e\u7684\u5973\u90ce\u6302\u9970";
    private const string FestiveTrinketLegacyAlias = "\u8df3\u821e\u7684\u5973\u90ce\u6302\u9970";

    internal PriceCatalogSnapshot(
        PriceDatasetIdentity identity,
        ImmutableDictionary<string, PriceEntry> entries,
        ImmutableDictionary<string, string> stableIdsByStandardName)
    {
        Identity = identity;
        Entries = entries;
        StableIdsByStandardName = stableIdsByStandardName;
    }

    public PriceDatasetIdentity Identity { get; }
    public ImmutableDictionary<string, PriceEntry> Entries { get; }
    public ImmutableDictionary<string, string> StableIdsByStandardName { get; }

    public bool TryResolveStableItemId(string standardName, out string stableItemId)
    {
        // Both alias names resolve only to the fixed stable id, and only when MatchesIdentity
        // confirms it; they never use the name map.
        if (IsFestiveTrinketAlias(standardName))
        {
            if (MatchesIdentity(FestiveTrinketStableId, standardName))
            {
                stableItemId = FestiveTrinketStableId;
                return true;
            }
        }
        else if (!string.IsNullOrWhiteSpace(standardName)
            && StableIdsByStandardName.TryGetValue(standardName, out var stableId))
        {
            stableItemId = stableId;
            return true;
        }

        stableItemId = string.Empty;
        return false;
    }

    public bool MatchesIdentity(string stableItemId, string standardName)
    {
        if (!Entries.TryGetValue(stableItemId, out var entry))
        {
            return false;
        }

        if (stableItemId == FestiveTrinketStableId && IsFestiveTrinketAlias(standardName))
        {
            // For this id, the stored entry name must be one of the two aliases, and each alias
            // that appears in the name map must point to this same id.
            return IsFestiveTrinketAlias(entry.StandardName)
                && IsAcceptedFestiveTrinketName(FestiveTrinketStandardName)
                && IsAcceptedFestiveTrinketName(FestiveTrinketLegacyAlias);
        }

        return string.Equals(
            NormalizeIdentityName(entry.StandardName),
            NormalizeIdentityName(standardName),
            StringComparison.Ordinal);
    }

    private static bool IsFestiveTrinketAlias(string name)
        => name == FestiveTrinketStandardName || name == FestiveTrinketLegacyAlias;

    private bool IsAcceptedFestiveTrinketName(string name)
        => !StableIdsByStandardName.TryGetValue(name, out var stableItemId)
            || stableItemId == FestiveTrinketStableId;

    /// <summary>
    /// Applies NFC, then turns a fullwidth colon into ':', so "A：B" and "A:B" compare equal.
    /// </summary>
    private static string NormalizeIdentityName(string value)
        => value.Normalize(System.Text.NormalizationForm.FormC)
            .Replace('\uff1a', ':');

    public PriceState StateAt(DateTimeOffset now)
    {
        // Any schema other than 3 uses the single catalog-wide expiry.
        if (Identity.SchemaVersion != 3)
        {
            return now < Identity.ExpiresAt ? PriceState.Fresh : PriceState.Stale;
        }

        // Entries with no expiry never count as fresh. For example, 3 entries with 2 expiring
        // after now give Partial, 3 give Fresh, and 0 give Stale.
        var fresh = Entries.Values.Count(entry => entry.ExpiresAt is { } expiresAt && expiresAt > now);
        if (fresh == 0)
        {
            return PriceState.Stale;
        }

        return fresh == Entries.Count ? PriceState.Fresh : PriceState.Partial;
    }
}
