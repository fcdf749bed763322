/*
 * Reads the embedded manufacture catalog JSON once, on first use. It rejects the resource unless
 * its bytes hash to a fixed SHA-256 value and its content passes the structural checks. Load
 * throws on failure, while TryLoad turns I/O, data and JSON errors into a trace warning and null.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using BrineVel.Economy;

namespace BrineVel.App;

// Manufacturing must start from a complete recipe graph.  The embedded snapshot duplicates no
// private/user-compiled data and is checked as an atomic public catalog before use.
internal static class PublicManufactureCatalog
{
    /// <summary>
    /// Lazy&lt;T&gt; built from a factory caches a thrown exception. After one failed read, every
    /// Load rethrows it and TryLoad keeps returning null for the rest of the process.
    /// </summary>
    private static readonly Lazy<EconomyCatalog> Data = new(Read);

    internal static EconomyCatalog Load() => Data.Value;

    internal static EconomyCatalog? TryLoad()
    {
        // Exception types outside this filter are not caught and reach the caller.
        try { return Load(); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Public manufacture rule snapshot unavailable: {0}", exception.GetType().Name);
            return null;
        }
    }

    private static EconomyCatalog Read()
    {
        using var stream = typeof(PublicManufactureCatalog).Assembly.GetManifestResourceStream(
            "BrineVel.App.PublicManufactureCatalog.json") ?? throw new InvalidDataException("manufacture_resource_missing");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        // The hash covers the exact resource bytes, so any edit, even to whitespace, is rejected.
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (digest != "5c5ddae1543b8f95187c4ef54cb1554ff877789bd5319cb93b84fa4de6d0e765")
            throw new InvalidDataException("manufacture_resource_changed");
        var catalog = EconomyJson.Read<EconomyCatalog>(bytes);
        // ToHashSet collapses duplicates, so comparing its count with Items.Length detects a
        // repeated item id.
        var ids = catalog.Items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        // Requires exactly 5 recipes, unique item and recipe ids, and every output and material
        // id present in the items.
        if (catalog.SchemaVersion != 1 || catalog.Recipes.Length != 5 || ids.Count != catalog.Items.Length ||
            catalog.Recipes.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != catalog.Recipes.Length ||
            catalog.Items.Any(i => !i.Id.StartsWith("yunmaku-object:", StringComparison.Ordinal) || i.ExternalId is null) ||
            catalog.Recipes.Any(r => !ids.Contains(r.OutputId) || r.OutputQuantity <= 0 || r.RequiredLevel < 1 ||
                                     r.DurationsByLevel.Count == 0 || r.DurationsByLevel.Any(t => t.Key < 1 || t.Value <= 0) ||
                                     r.Materials.Length == 0 || r.Materials.Any(m => m.Quantity < 1 || !ids.Contains(m.ItemId)) ||
                                     r.Verification != "source-only" || r.AdditionalFee.HasValue || r.Evidence.Length == 0))
            throw new InvalidDataException("manufacture_public_snapshot_invalid");
        return catalog;
    }
}
