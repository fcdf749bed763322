/*
 * Carries one item's price outcome: a state, an optional positive sale price, the source dataset
 * and a diagnostic code. Net proceeds after the trading fee come only from Fresh evidence, through
 * TradingFee.NetProceeds.
 */
using System.Text.Json;

namespace BrineVel.Core;

public sealed record PriceDatasetIdentity(
    int SchemaVersion,
    string SourceId,
    string Version,
    DateTimeOffset GeneratedAt,
    DateTimeOffset ExpiresAt,
    string PayloadSha256,
    string LicenseApprovalId);

public sealed record PriceEntry(
    string StableItemId,
    string StandardName,
    decimal SalePrice,
    int? Cells,
    decimal? UnitValue,
    DateTimeOffset? ObservedAt = null,
    DateTimeOffset? ExpiresAt = null,
    string? SourceId = null,
    string? SourceKind = null);

public sealed record PriceEvidence
{
    public PriceEvidence(
        PriceState state,
        decimal? salePrice = null,
        PriceDatasetIdentity? dataset = null,
        string? diagnosticCode = null)
    {
        // Fresh requires a positive price, and a null price throws here too. Other states may
        // leave the price null, since null never matches <= 0, but any price they supply must
        // still be positive.
        if (state == PriceState.Fresh && salePrice is not > 0)
            throw new ArgumentOutOfRangeException(nameof(salePrice), "Fresh 价格必须为正数。");
        if (salePrice is <= 0)
            throw new ArgumentOutOfRangeException(nameof(salePrice), "价格不得为零或负数。");
        State = state;
        SalePrice = salePrice;
        Dataset = dataset;
        DiagnosticCode = diagnosticCode;
    }

    public PriceState State { get; }

    public decimal? SalePrice { get; }

    public decimal? NetSalePrice => GetNetSalePrice(1);

    /// <summary>
    /// A quantity outside 1–999 throws even for evidence that is not Fresh. Non-Fresh evidence
    /// returns null, which callers treat as unpriced.
    /// </summary>
    public decimal? GetNetSalePrice(int quantity) => quantity is < 1 or > 999
        ? throw new ArgumentOutOfRangeException(nameof(quantity))
        : State == PriceState.Fresh && SalePrice is { } price
            ? TradingFee.NetProceeds(price, quantity)
            : null;

    public PriceDatasetIdentity? Dataset { get; }

    public string? DiagnosticCode { get; }
}
