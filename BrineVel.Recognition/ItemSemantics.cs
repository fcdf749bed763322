using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

namespace BrineVel.Recognition;

public readonly record struct ItemObservationKey(string SceneId, string RegionId, ItemBounds Bounds, string ContentDigest);

/// <summary>
/// Retains one result for each distinct observation of the current
/// recognition cycle. Results are committed only while their exact
/// pixel/bounds observation is still current; entries for observations that
/// are no longer current are dropped when a new set is observed.
/// </summary>
public sealed class CurrentObservationCache<T> where T : notnull {
    private readonly int _capacity;
    private readonly Dictionary<ItemObservationKey, T> _values = [];
    private HashSet<ItemObservationKey> _current = new();

    public CurrentObservationCache(int capacity = 192) {
        if (capacity <= 0) {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        _capacity = capacity;
    }

    public int Count => _values.Count;

    /// <summary>
    /// Replaces the current set and evicts cached values whose key is no longer observed; an empty
    /// key set clears all values.
    /// </summary>
    public void Observe(IEnumerable<ItemObservationKey> keys) {
        var current = keys.ToHashSet();
        // Throws before any state changes, so an oversized observation leaves the previous current
        // set and values intact.
        if (current.Count > _capacity) {
            throw new InvalidOperationException("当前物品数量超过诊断/缓存容量。");
        }
        _current = current;
        foreach (var stale in _values.Keys.Where(key => !current.Contains(key)).ToArray()) {
            _values.Remove(stale);
        }
    }

    /// <summary>
    /// Returns false for a key outside the latest Observe, so late results from a superseded cycle
    /// are discarded.
    /// </summary>
    public bool TryCommit(ItemObservationKey key, T value) {
        if (!_current.Contains(key)) {
            return false;
        }
        _values[key] = value;
        return true;
    }
    public bool TryGet(ItemObservationKey key, out T value) => _values.TryGetValue(key, out value!);
    public void Clear() {
        _values.Clear();
        _current.Clear();
    }
}

/// <summary>
/// Deterministic OCR quantity interpretation. Adapters may order alternatives
/// however their engine wishes; only a single agreed value backed by a
/// high-confidence reading or by at least two readings supplies a quantity.
/// </summary>
public readonly record struct QuantityReading(string Text, float Confidence);

public static class StackQuantityPolicy {
    private const float HighConfidenceThreshold = 0.90F;
    private const float ConsensusConfidenceThreshold = 0.75F;

    /// <summary>
    /// Succeeds only for 1..maximum; a maximum below 1 always fails.
    /// </summary>
    public static bool TryParse(string? text, int maximum, out int quantity) {
        quantity = 0;
        if (maximum < 1 || string.IsNullOrWhiteSpace(text)) {
            return false;
        }

        // Accept only plain digits without a leading zero; currency, separators,
        // units and date formats are rejected rather than normalized.
        var value = text.Trim();
        // The digit check runs before int.TryParse, so signs, spaces inside and non-ASCII digits
        // fail; overflow also fails through TryParse.
        if (value[0] == '0' || value.Any(c => c is < '0' or > '9')
            || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            || parsed < 1 || parsed > maximum) {
            return false;
        }

        quantity = parsed;
        return true;
    }

    public static int? Resolve(IEnumerable<QuantityReading> readings, int maximum) {
        // NaN, infinite and sub-0.75 confidences are ignored entirely, so they cannot create
        // disagreement either.
        var parsed = readings
            .Where(reading => float.IsFinite(reading.Confidence) && reading.Confidence >= ConsensusConfidenceThreshold)
            .Select(reading => TryParse(reading.Text, maximum, out var quantity)
                ? (Quantity: (int?)quantity, reading.Confidence)
                : (Quantity: (int?)null, reading.Confidence))
            .Where(reading => reading.Quantity.HasValue)
            .Select(reading => (Quantity: reading.Quantity!.Value, reading.Confidence))
            .ToArray();
        var values = parsed.Select(reading => reading.Quantity).Distinct().ToArray();
        // Zero parsed readings, or two different values, give no quantity.
        if (values.Length != 1) {
            return null;
        }

        var supporting = parsed.Where(reading => reading.Quantity == values[0]).ToArray();
        // Example: readings "12"@0.80 and "12"@0.78 agree twice and give 12; a lone "12"@0.80
        // gives null; a lone "12"@0.95 gives 12.
        return supporting.Any(reading => reading.Confidence >= HighConfidenceThreshold) || supporting.Length >= 2
            ? values[0]
            : null;
    }
}

/// <summary>
/// Formats reference prices in units of ten thousand, rounded to two decimals
/// with a "w" suffix. Non-positive prices are rejected.
/// </summary>
public static class ReferencePriceFormatter {
    /// <summary>
    /// Example: 123456 becomes 12.3456, which rounds to "12.35w"; 50 becomes "0.01w" because 0.005
    /// rounds away from zero.
    /// </summary>
    public static string Format(decimal price) => price <= 0
        ? throw new ArgumentOutOfRangeException(nameof(price))
        : decimal.Round(price / 10_000m, 2, MidpointRounding.AwayFromZero)
            .ToString("0.00", CultureInfo.InvariantCulture) + "w";
}
