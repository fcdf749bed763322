/*
 * Reads the embedded supply-price JSON once, on first use, after checking its fixed SHA-256
 * digest. Each row is then matched against an item in the public manufacture catalog. Read calls
 * PublicManufactureCatalog.Load, so a catalog failure also makes these prices unavailable. TryLoad
 * returns an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using BrineVel.Economy;

namespace BrineVel.App;

// Two observed price summaries, checked against the public manufacture catalog items.
// They provide only a formal market cost for their object IDs, never account or inventory authority.
internal static class PublicMilitarySupplyPrices
{
    /// <summary>
    /// Lazy&lt;T&gt; caches a failure from Read, so after one failure TryLoad keeps returning the
    /// empty list.
    /// </summary>
    private static readonly Lazy<MilitarySupplyPrice[]> Data = new(Read);
    internal static IReadOnlyList<MilitarySupplyPrice> Load() => Data.Value;

    internal static IReadOnlyList<MilitarySupplyPrice> TryLoad()
    {
        try { return Load(); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException)
        {
            Trace.TraceWarning("Military supply cost snapshot unavailable: {0}", exception.GetType().Name);
            // An empty array lets callers loop over the result without a null check.
            return Array.Empty<MilitarySupplyPrice>();
        }
    }

    private static MilitarySupplyPrice[] Read()
    {
        using var stream = typeof(PublicMilitarySupplyPrices).Assembly.GetManifestResourceStream(
            "BrineVel.App.MilitarySupplyPrices.json") ?? throw new InvalidDataException("military_supply_resource_missing");
        using var buffer = new MemoryStream(); stream.CopyTo(buffer); var bytes = buffer.ToArray();
        if (Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != "2beb5543107b273b6454a9606073c38baadbfec0fbdc6aabd557916c6c418e39")
            throw new InvalidDataException("military_supply_resource_changed");
        var rows = EconomyJson.Read<MilitarySupplyPrice[]>(bytes); var rules = PublicManufactureCatalog.Load();
        // Two rows with distinct source ids are required. Each row must match a catalog item on
        // id, name, grade and unit together.
        if (rows.Length != 2
            || rows.Select(p => p.SourceItemId).Distinct(StringComparer.Ordinal).Count() != 2
            || rows.Any(p => !rules.Items.Any(i => i.Id == p.SourceItemId && i.Name == p.Name && i.Grade == p.Grade && i.Unit == p.Unit)))
            throw new InvalidDataException("military_supply_snapshot_invalid");
        return rows;
    }
}
