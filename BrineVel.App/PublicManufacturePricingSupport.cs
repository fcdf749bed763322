/*
 * Reads the embedded manufacture pricing-support JSON once, on first use, with the same
 * hash-then-validate pattern as the catalog loader. Load throws on failure, while TryLoad logs the
 * exception type and returns null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using BrineVel.Economy;

namespace BrineVel.App;

// Public price-authority support facts only; no account, prediction or inventory authority is stored here.
internal static class PublicManufacturePricingSupport
{
    /// <summary>
    /// Because Lazy&lt;T&gt; caches an exception from Read, a single failure makes every later Load
    /// throw and every TryLoad return null.
    /// </summary>
    private static readonly Lazy<ManufacturePricingSupport> Data = new(Read);
    internal static ManufacturePricingSupport Load() => Data.Value;

    internal static ManufacturePricingSupport? TryLoad()
    {
        try { return Load(); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Manufacture acquisition snapshot unavailable: {0}", exception.GetType().Name);
            return null;
        }
    }

    private static ManufacturePricingSupport Read()
    {
        using var stream = typeof(PublicManufacturePricingSupport).Assembly.GetManifestResourceStream(
            "BrineVel.App.ManufacturePricingSupport.json") ?? throw new InvalidDataException("manufacture_support_missing");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Any byte change to the resource, including formatting, fails this fixed digest.
        if (digest != "6a154571041336feeb73da935093e40721480d5159c53416e9ec9c9a78f22222")
            throw new InvalidDataException("manufacture_support_changed");
        var value = EconomyJson.Read<ManufacturePricingSupport>(bytes);
        // Only the schema version and the exact size of each section are enforced: 2 cash prices,
        // 1 exchange, 3 bindings, 1 item and 1 unit correction. Entry contents are not inspected
        // here.
        if (value.SchemaVersion != 1 || value.CashPrices.Length != 2 || value.Exchanges.Length != 1 ||
            value.Bindings.Length != 3 || value.Items.Length != 1 || value.UnitCorrections.Length != 1)
            throw new InvalidDataException("manufacture_support_invalid");
        return value;
    }
}
