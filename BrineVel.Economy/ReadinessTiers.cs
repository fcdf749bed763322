/*
 * Holds a fixed table from tier number to a decimal threshold. Key 4 has no entry, so indexing it
 * throws KeyNotFoundException.
 */
namespace BrineVel.Economy;

public static class ReadinessTiers
{
    public static IReadOnlyDictionary<int, decimal> Thresholds { get; } = new Dictionary<int, decimal>
    {
        [0] = 110_000m,
        [1] = 180_000m,
        [2] = 550_000m,
        [3] = 600_000m,
        [5] = 780_000m
    };
}
