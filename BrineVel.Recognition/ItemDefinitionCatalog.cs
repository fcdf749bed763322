/*
 * Loads an item catalog from an embedded JSON resource and indexes it by normalized name, by
 * stable id and by exported name. The constructor checks every item, then builds frozen maps keyed
 * through NameKey, so every name lookup must use the same normalization. Default is built once per
 * process.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;

namespace BrineVel.Recognition;

public sealed class ItemDefinitionCatalog
{
    private readonly FrozenDictionary<string, ItemDefinition> _names;
    private readonly FrozenDictionary<string, ItemDefinition> _exportedNames;
    private readonly FrozenDictionary<string, ItemDefinition> _stableIds;

    public ImmutableArray<ItemDefinition> Items { get; }
    public string Version { get; }

    public ItemDefinitionCatalog(string version, IEnumerable<ItemDefinition> items)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        Version = version;
        Items = [.. items];
        if (Items.IsEmpty) throw new InvalidDataException("物品目录不能为空。");
        foreach (var item in Items)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(item.Name);
            // Stack size and footprint must be at least 1, and an item is priced per round exactly
            // when it is ammunition.
            if (item.MaximumStack < 1 || item.Width < 1 || item.Height < 1 || (item.Kind == ItemKind.Ammunition) != (item.PricingUnit == ItemPricingUnit.Round))
                throw new InvalidDataException("物品目录单位/占格契约无效：" + item.Name);
        }
        _names = Items.ToFrozenDictionary(item => NameKey(item.Name), StringComparer.Ordinal);
        // A stable id shared by two or more items is dropped, so TryGetStableId fails for it
        // instead of picking one.
        _stableIds = Items.Where(item => !string.IsNullOrWhiteSpace(item.StableItemId))
            .GroupBy(item => item.StableItemId!, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToFrozenDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        // Keys a slash name by its underscore form: "X/Y" is found via "x_y". This holds only when
        // the underscore form is unique, so an item really named "X_Y" removes the entry.
        _exportedNames = Items.GroupBy(item => NameKey(item.Name.Replace('/', '_')), StringComparer.Ordinal)
            .Where(group => group.Count() == 1 && group.Single().Name.Contains('/'))
            .ToFrozenDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
    }

    public bool TryGet(string name, out ItemDefinition definition) =>
        _names.TryGetValue(NameKey(name), out definition!);

    /// <summary>
    /// The plain name map wins, and the exported-name map is tried only on a miss.
    /// </summary>
    public bool TryGetClassifierName(string name, out ItemDefinition definition) =>
        TryGet(name, out definition!) || _exportedNames.TryGetValue(NameKey(name), out definition!);

    public bool IsAmmunition(string name) => TryGet(name, out var item) && item.Kind == ItemKind.Ammunition;

    public bool TryGetStableId(string stableItemId, out ItemDefinition definition) =>
        _stableIds.TryGetValue(stableItemId, out definition!);

    /// <summary>
    /// NFKC folds compatibility forms such as full-width letters, every whitespace char is removed,
    /// and the result is upper-cased, so " a b" becomes "AB".
    /// </summary>
    public static string NameKey(string name) =>
        string.Concat(name.Normalize(NormalizationForm.FormKC).Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();

    private sealed record CatalogDocument(
        int SchemaVersion,
        string Version,
        ItemDefinition[] Items);

    private static ItemDefinitionCatalog LoadDefault()
    {
        using var stream = typeof(ItemDefinitionCatalog).Assembly.GetManifestResourceStream(
            "BrineVel.Recognition.Metadata.items-v1.json") ?? throw new InvalidDataException("缺少物品目录。");
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };
        options.Converters.Add(new JsonStringEnumConverter());
        var document = JsonSerializer.Deserialize<CatalogDocument>(stream, options)
            ?? throw new InvalidDataException("物品目录内容为空。");
        // Only schema 1 is accepted. Enums are read by name, and property names match
        // case-insensitively.
        if (document.SchemaVersion != 1) throw new InvalidDataException("物品目录版本不受支持。");
        return new ItemDefinitionCatalog(document.Version, document.Items);
    }

    /// <summary>
    /// Any missing, empty or invalid resource throws here, on first use of the type.
    /// </summary>
    public static ItemDefinitionCatalog Default { get; } = LoadDefault();
}

public static class ItemDefinitionClassification
{
    private static readonly HashSet<string> MedicineNames = new(StringComparer.Ordinal)
    {
        "CAT止血带", "DEK野战手术包", "DVE止疼片", "M1肌肉强化针", "M2肌肉注射剂",
        "OE2战斗兴奋剂", "体能强化剂", "体能激活针", "去甲肾上腺素", "哈夫克端脑止疼剂",
        "哈夫克脑机液-“超体”", "弹力绷带", "强效注射器", "感知强化剂", "感知激活针",
        "战地医疗箱", "战术快拆手术包", "户外医疗箱", "瓶装抗生素", "简易手术包",
        "简易注射器", "缓释止痛片", "车载急救包", "野战急救包",
    };

    /// <summary>
    /// Names are compared ordinally against the set without NameKey, so spacing or full-width
    /// variants do not match.
    /// </summary>
    public static bool IsMedicine(ItemDefinition item) =>
        item.Category == "药品" || MedicineNames.Contains(item.Name);
}
