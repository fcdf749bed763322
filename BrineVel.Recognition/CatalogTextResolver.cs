/*
 * Builds an ordinal index from normalised text keys to catalogue items, then matches OCR lines
 * against it so that only an unambiguous reading yields an item or a calibre. The constructor
 * indexes each item's name, its visible names, shortened ammunition and weapon forms, and unique
 * hyphen suffixes. Resolve looks up whole fragments in that index by exact key, while
 * UniqueCaliber searches the joined text for calibre aliases by substring. Index keys and OCR
 * needles both pass through TextKey, so they compare in the same normal form.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text;

namespace BrineVel.Recognition;

/// <summary>
/// Resolves OCR output only against unique visible text already contained in the catalogue.
/// </summary>
public sealed class CatalogTextResolver
{
    /// <summary>
    /// Maps a key to every distinct item that produced it; a key with several items is kept, and
    /// Resolve then treats it as ambiguous.
    /// </summary>
    private readonly FrozenDictionary<string, ImmutableArray<ItemDefinition>> _visibleNames;
    /// <summary>
    /// Pairs a calibre key with one TextKey alias; several aliases share one calibre key.
    /// </summary>
    private readonly ImmutableArray<(string Caliber, string Alias)> _calibers;

    public CatalogTextResolver(ItemDefinitionCatalog catalog)
    {
        var index = new List<(string Key, ItemDefinition Item)>();
        foreach (var item in catalog.Items)
        {
            index.Add((TextKey(item.Name), item));
            if (!item.VisibleNames.IsDefaultOrEmpty)
            {
                index.AddRange(item.VisibleNames.Select(visible => (TextKey(visible), item)));
            }

            // Ammunition names may also be read without the "mm" unit, and
            // .45 ACP rounds with the shortened ".45" calibre.
            if (item.Kind == ItemKind.Ammunition)
            {
                // Replace removes every occurrence of "mm" in any case, not only a trailing unit.
                index.Add((TextKey(item.Name.Replace("mm", "", StringComparison.OrdinalIgnoreCase)), item));
                if (item.Name.StartsWith(".45 ACP ", StringComparison.Ordinal))
                {
                    index.Add((TextKey(item.Name.Replace(".45 ACP ", ".45 ", StringComparison.Ordinal)), item));
                }
            }

            // Weapon names may also be read without their weapon family suffix.
            if (item.Kind == ItemKind.Weapon)
            {
                foreach (var suffix in new[] { "突击步枪", "冲锋枪", "狙击步枪", "精确射手步枪", "霰弹枪", "轻机枪", "手枪" })
                {
                    if (item.Name.EndsWith(suffix, StringComparison.Ordinal))
                    {
                        // The range drops exactly the matched family suffix before keying.
                        index.Add((TextKey(item.Name[..^suffix.Length]), item));
                    }
                }
            }
        }

        // Names are also indexed by their non-ASCII suffix after the last hyphen,
        // but only a unique catalogue suffix contributes.
        var containerEntries = catalog.Items
            .Select(item => (Item: item, Suffix: item.Name[(item.Name.LastIndexOf('-') + 1)..]))
            .Where(entry => entry.Suffix.Length < entry.Item.Name.Length
                && entry.Suffix.Any(character => character > 127));
        // With no hyphen, LastIndexOf gives -1, so the suffix is the whole name and the length
        // test above drops it. Suffix keys shorter than two characters, or shared by more than one
        // distinct item, add nothing.
        var containerSuffixes = containerEntries
            .GroupBy(entry => TextKey(entry.Suffix), StringComparer.Ordinal)
            .Where(group => group.Key.Length >= 2 && group.Select(entry => entry.Item).Distinct().Count() == 1)
            .Select(group => (group.Key, group.First().Item));
        index.AddRange(containerSuffixes);

        // Duplicate keys from the passes above merge here, and Distinct removes an item added
        // twice under the same key.
        _visibleNames = index
            .GroupBy(x => x.Key, StringComparer.Ordinal)
            .ToFrozenDictionary(
                group => group.Key,
                group => group.Select(x => x.Item).Distinct().ToImmutableArray(),
                StringComparer.Ordinal);
        // Each distinct ammunition category adds its aliases, all filed under one calibre key; for
        // example, "7.62x54mm" gives aliases "762X54MM", "762X54" and "762X54R".
        _calibers = catalog.Items.Where(item => item.Kind == ItemKind.Ammunition)
            .Select(item => item.Category)
            .Distinct(StringComparer.Ordinal)
            .SelectMany(category => CaliberAliases(category)
                .Select(alias => (CaliberKey(category), TextKey(alias))))
            .Distinct()
            .ToImmutableArray();
    }

    /// <summary>
    /// Shared instance over the default catalogue, built when the type is initialised.
    /// </summary>
    public static CatalogTextResolver Default { get; } = new(ItemDefinitionCatalog.Default);

    public ItemDefinition? Resolve(IEnumerable<string> lines)
    {
        // Fragments with no letters, digits or '+' key to empty and are dropped.
        var fragments = lines.Select(TextKey).Where(x => x.Length > 0).ToArray();
        // A contained name may cross a layout line break. Add the local reading
        // order as another bounded needle; ambiguity is still not accepted.
        var needles = fragments.Append(string.Concat(fragments));
        // Every needle that is an exact key contributes all of its items, and Distinct collapses
        // the same item found by several needles.
        var exact = needles
            .Where(_visibleNames.ContainsKey)
            .SelectMany(key => _visibleNames[key])
            .Distinct()
            .ToArray();
        // Both zero and several distinct items give null.
        return exact.Length == 1 ? exact[0] : null;
    }

    public string? UniqueCaliber(IEnumerable<string> lines)
    {
        // TextKey strips the joining spaces, so an alias split over two lines still matches.
        var text = TextKey(string.Join(' ', lines));
        var matches = _calibers
            .Where(item => text.Contains(item.Alias, StringComparison.Ordinal))
            .Select(item => item.Caliber)
            .Distinct()
            .ToArray();
        // Several aliases of one calibre count once; two different calibres give null.
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// For example, "7.62x54mm" keys to "762X54MM", then loses "MM" and every "X" to give "76254".
    /// </summary>
    public static string CaliberKey(string category) =>
        TextKey(category).Replace("MM", "", StringComparison.Ordinal).Replace("X", "", StringComparison.Ordinal);

    private static IEnumerable<string> CaliberAliases(string category)
    {
        yield return category;
        yield return category.Replace("mm", "", StringComparison.OrdinalIgnoreCase);
        // Extra spellings for two specific categories, compared by exact string.
        if (category == "7.62x54mm") yield return "7.62x54R";
        if (category == "7.62x35mm") yield return ".300BLK";
    }

    /// <summary>
    /// For example, "Ab-1 × 2" keys to "AB1X2": × becomes x, and hyphens, spaces and dots are
    /// removed.
    /// </summary>
    public static string TextKey(string value)
    {
        var normalized = value.Normalize(NormalizationForm.FormKC).Replace('×', 'x');
        return new string(normalized.Where(character => char.IsLetterOrDigit(character) || character == '+')
            .ToArray()).ToUpperInvariant();
    }
}
