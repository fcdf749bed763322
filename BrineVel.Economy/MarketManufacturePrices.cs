/*
 * Prices manufacturing recipes by mapping recipe item ids onto market catalog items and their
 * latest quotes. The constructor builds every lookup once, and construction fails on duplicate
 * keys or inconsistent correction and supply data. Resolve picks a single market item through a
 * reviewed binding, an identical id, or a unique normalized name. MaterialPrice prices each input
 * from a supply price, a recursively expanded exchange rule, or a market quote. Calculate combines
 * these into gross, fee, cost and profit, and UnavailableReason repeats its checks to explain a
 * null result.
 */
using System.IO;
using System.Text;
using BrineVel.Core;

namespace BrineVel.Economy;

public sealed class MarketManufacturePrices
{
    private readonly Dictionary<string,EconomyItem> _sourceItems;
    private readonly Dictionary<string,EconomyItem> _marketIds;
    /// <summary>
    /// Market items grouped by normalized name; a group with more than one entry is ambiguous, and
    /// Resolve refuses to match it.
    /// </summary>
    private readonly Dictionary<string,EconomyItem[]> _marketNames;
    private readonly HistoricalPrices _prices;
    private readonly Dictionary<string,MilitarySupplyPrice> _militarySupply;
    private readonly Dictionary<string,MilitaryExchangeRule> _exchanges;
    private readonly Dictionary<string,ManufactureItemBinding> _bindings;
    private readonly Dictionary<string,ManufactureReferenceQuote> _references;
    public MarketManufacturePrices(EconomyCatalog rules,EconomyCatalog market,HistoricalPrices prices,IEnumerable<MilitarySupplyPrice>? militarySupply=null,ManufacturePricingSupport? support=null,IEnumerable<ManufactureReferenceQuote>? references=null)
    {
        // Rule items and support items share one dictionary, so an id present in both makes
        // ToDictionary throw.
        _sourceItems=rules.Items.Concat(support?.Items??[]).ToDictionary(i=>i.Id, StringComparer.Ordinal);
        // A correction applies only to a known item and must match its name, grade and current
        // unit and target the one fixed unit string; otherwise construction fails. The record is
        // replaced by a modified copy.
        foreach(var o in support?.UnitCorrections??[]){if(_sourceItems.TryGetValue(o.ItemId,out var current)){if(current.Name!=o.Name||current.Grade!=o.Grade||current.Unit!=o.FromUnit||o.ToUnit!="发")throw new InvalidDataException("manufacture_unit_correction_mismatch");_sourceItems[current.Id]=current with{Unit=o.ToUnit};}}
        _marketIds=market.Items.ToDictionary(i=>i.Id, StringComparer.Ordinal);
        _marketNames=market.Items.GroupBy(i=>NameKey(i.Name), StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.ToArray(), StringComparer.Ordinal); _prices=prices;
        // Supply and cash prices share one id-keyed dictionary, so duplicates throw, and any entry
        // failing IsValid also aborts construction.
        _militarySupply=(militarySupply??[]).Concat(support?.CashPrices??[]).ToDictionary(p=>p.SourceItemId, StringComparer.Ordinal);
        if(_militarySupply.Values.Any(p=>!p.IsValid))throw new InvalidDataException("military_supply_price_invalid");
        _exchanges=(support?.Exchanges??[]).ToDictionary(p=>p.OutputId, StringComparer.Ordinal);
        _bindings=(support?.Bindings??[]).ToDictionary(p=>p.SourceItemId, StringComparer.Ordinal);
        _references=(references??[]).ToDictionary(p=>p.SourceItemId, StringComparer.Ordinal);
    }
    public MilitarySupplyPrice? SupplyPrice(string sourceId){
        // Returns the supply price only while the source item still agrees with it on id, name,
        // grade and unit.
        if(!_sourceItems.TryGetValue(sourceId,out var source)||!_militarySupply.TryGetValue(sourceId,out var price))return null;
        return price.Matches(source)?price:null;
    }
    public EconomyItem? Resolve(string sourceId)
    {
        if(!_sourceItems.TryGetValue(sourceId,out var source))return null;
        // A binding takes precedence: if any field disagrees with either item, resolution fails
        // without falling back to id or name matching.
        if(_bindings.TryGetValue(sourceId,out var binding)){
            if(source.Name!=binding.SourceName||source.Grade!=binding.SourceGrade||source.Unit!=binding.Unit||!_marketIds.TryGetValue(binding.MarketId,out var reviewed)||NameKey(reviewed.Name)!=NameKey(binding.MarketName)||reviewed.Unit!=binding.Unit||reviewed.Grade!=binding.MarketGrade||!Compatible(source,reviewed))return null;
            return reviewed;
        }
        if(_marketIds.TryGetValue(sourceId,out var exact)){
            if(!Compatible(source,exact))return null;
            return exact;
        }
        // Name fallback, e.g. "Ab c" and "AB C" both key to "ABC"; it succeeds only for exactly
        // one market item.
        if(!_marketNames.TryGetValue(NameKey(source.Name),out var sameName))return null;
        if(sameName.Length!=1)return null;
        var market=sameName[0];
        if(!Compatible(source,market))return null;
        return market;
    }
    public MarketManufactureResult? Calculate(ManufactureRecipe recipe,int level)
    {
        // Requires the required level, a positive duration for that level, a current snapshot, an
        // output quantity of 1 to 999, at least one material, a non-negative fee and one of two
        // verification values.
        if(level<recipe.RequiredLevel||!recipe.DurationsByLevel.TryGetValue(level,out var seconds)||seconds<=0||!_prices.IsCurrentSnapshot||recipe.OutputQuantity is<1 or>999||(recipe.Materials.Length==0||recipe.AdditionalFee<decimal.Zero)||recipe.Verification is not("source-only"or"verified"))return null;
        var output=Resolve(recipe.OutputId);var price=output is null?null:_prices.Latest(output.Id);ManufactureReferenceQuote?reference=null;
        // Without a market quote, a current reference quote is used instead, with the source item
        // as output and the quote's expiry carried over.
        if(price is null&&Reference(recipe.OutputId) is {} quote){reference=quote;output=_sourceItems[recipe.OutputId];price=new HistoricalQuote(output.Id,quote.UnitPrice,quote.ObservedAt,"云码库公开行情（制造专用）",quote.SourceUrl){ExpiresAt=quote.ExpiresAt};}
        if(output is null||price is null)return null;
        var lines=new List<ManufactureMaterialPrice>();
        foreach(var input in recipe.Materials){
            // Each material starts with an empty path, so cycle detection is per material.
            var resolved=MaterialPrice(input.ItemId,input.Quantity,new());
            if(resolved is null)return null;
            lines.Add(resolved);
        }
        // Example: sale price 100 and quantity 3 give gross 300. The fee is gross minus
        // NetProceeds, and profit is net minus material cost minus the additional fee.
        var output_gross=price.SalePrice*recipe.OutputQuantity;
        var output_net=TradingFee.NetProceeds(price.SalePrice,recipe.OutputQuantity);
        var cost=lines.Sum(m=>m.Cost);
        return new(recipe,output,price,lines.ToArray(),output_gross,output_gross-output_net,cost,recipe.AdditionalFee,output_net-cost-(recipe.AdditionalFee??0),seconds,reference);
    }
    private ManufactureReferenceQuote? Reference(string sourceId){return _sourceItems.TryGetValue(sourceId,out var item)&&_references.TryGetValue(sourceId,out var quote)&&quote.IsCurrent(item,_prices.Now)?quote:null;}
    /// <summary>
    /// Tries a supply price, then an exchange, then a market quote. path holds the ids on the
    /// current chain: revisiting one or exceeding depth 8 yields null. finally removes the id so
    /// sibling branches may reuse the item. Any unpriced exchange material nulls the whole line.
    /// </summary>
    private ManufactureMaterialPrice? MaterialPrice(string id,int quantity,HashSet<string>path){if(quantity<=0||!_sourceItems.TryGetValue(id,out var source)||path.Count>8||!path.Add(id))return null;try{var supply=SupplyPrice(id);if(supply is not null)return new(source,quantity,null,supply,null);if(_exchanges.TryGetValue(id,out var exchange)){if(exchange.OutputQuantity<=0||exchange.CashCost<decimal.Zero||exchange.Materials.Length==0)return null;var materials=exchange.Materials.Select(m=>MaterialPrice(m.ItemId,m.Quantity,path)).ToArray();return materials.Any(m=>m is null)?null:new(source,quantity,null,null,new(exchange,materials.OfType<ManufactureMaterialPrice>().ToArray()));}var item=Resolve(id);var price=item is null?null:_prices.Latest(item.Id);return price is null?null:new(item,quantity,price,null,null);}finally{path.Remove(id);}}
    public string? UnavailableReason(ManufactureRecipe recipe,int level)
    {
        if(level<recipe.RequiredLevel)return$"需要工位 {recipe.RequiredLevel} 级";
        if(!recipe.DurationsByLevel.TryGetValue(level,out var s)||s<=0)return"缺少当前等级工时";
        if(!_prices.IsCurrentSnapshot)return"尚未加载有效市场报价";
        // The output counts as missing only when it has neither a market quote nor a reference.
        // Materials are probed with quantity 1, unknown ids get a placeholder name, and duplicates
        // are dropped.
        var missing=new[]{recipe.OutputId}.Where(id=>MissingMarketPrice(id)&&Reference(id)is null).Concat(recipe.Materials.Select(m=>m.ItemId).Where(id=>MaterialPrice(id,1,new())is null)).Distinct().Select(id=>_sourceItems.TryGetValue(id,out var item)?item.Name:"未知物品").ToArray();
        // When nothing is missing, the null from Calculate comes from another guard such as
        // quantity, fee or verification.
        return missing.Length!=0?"缺少有效报价或无法唯一对应："+string.Join("、",missing):"配方条件不完整";
    }
    private bool MissingMarketPrice(string sourceId){var item=Resolve(sourceId);return item is null||_prices.Latest(item.Id)is null;}
    /// <summary>
    /// NFKC folds compatibility forms such as full-width letters before whitespace is stripped and
    /// the key is uppercased.
    /// </summary>
    private static string NameKey(string name)=>new string(name.Normalize(NormalizationForm.FormKC).Where(c=>!char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    /// <summary>
    /// Units must match exactly. Grade 0 on either side matches any grade, so 3 vs 0 is compatible
    /// but 3 vs 4 is not.
    /// </summary>
    private static bool Compatible(EconomyItem source,EconomyItem market)=>source.Unit==market.Unit&&(source.Grade==0||market.Grade==0||source.Grade==market.Grade);
}
public sealed record MilitarySupplyPrice(string SourceItemId,string Name,int Grade,string Unit,decimal UnitPrice,string Currency,
    string Department,int UnlockLevel,int LimitPerRefresh,int RefreshSeconds,DateTimeOffset CheckedAt,
    string SourceUrl,string CorroboratingUrl){
    internal bool Matches(EconomyItem item)=>SourceItemId==item.Id&&Name==item.Name&&Grade==item.Grade&&Unit==item.Unit;
    /// <summary>
    /// Requires grade 1 to 6, a positive whole price, the fixed currency string, a limit and
    /// refresh interval that are both zero or both nonzero, a set CheckedAt, and two absolute https
    /// URLs.
    /// </summary>
    internal bool IsValid=>!string.IsNullOrWhiteSpace(SourceItemId)&&!string.IsNullOrWhiteSpace(Name)&&Grade is >=1 and<=6&&!string.IsNullOrWhiteSpace(Unit)&&UnitPrice>decimal.Zero&&decimal.Truncate(UnitPrice)==UnitPrice&&Currency=="哈夫币"&&!string.IsNullOrWhiteSpace(Department)&&UnlockLevel>=0&&LimitPerRefresh>=0&&RefreshSeconds>=0&&LimitPerRefresh==0==(RefreshSeconds==0)&&CheckedAt!=default&&IsHttps(SourceUrl)&&IsHttps(CorroboratingUrl);
    private static bool IsHttps(string url)=>Uri.TryCreate(url,UriKind.Absolute,out var u)&&u.Scheme=="https";
}
