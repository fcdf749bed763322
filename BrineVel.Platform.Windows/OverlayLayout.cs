/*
 * Turns a recognized label frame into an overlay layout plan, in device-independent units, for one
 * target window. Create checks that the frame belongs to a presentable target and builds a
 * viewport-to-overlay transform. It then lays out each label through CreateLabel, which shrinks
 * the name and price fonts until they fit the cell and positions both near the label's title
 * anchor. During that loop it collects the labels whose prices survived, for an optional safe-box
 * summary, and tracks the lowest display price for an optional minimum banner placed beside the
 * harvest header. All text sizes come from WPF text measurement at the target's pixels-per-dip.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BrineVel.Core;
using BrineVel.Recognition;

namespace BrineVel.Platform.Windows;

public static class OverlayLayout
{
    /// <summary>
    /// Sizes are in DIPs. Name shrinking goes from 11 to 4.5 in 0.5 steps, so at most 13 steps;
    /// price shrinking starts at 18, so at most 27 steps.
    /// </summary>
    private const double InitialFontSize = 11;
    private const double MinimumFontSize = 4.5;
    private const double FontSizeStep = 0.5;
    /// <summary>
    /// The inset keeps text at least 2 DIPs inside both the cell and the overlay edges; a zero gap
    /// stacks the price directly under the name.
    /// </summary>
    private const double CellInset = 2;
    private const double BottomOffset = 3;
    private const double PriceFontSize = 18;
    private const double PriceGap = 0;

    /// <summary>
    /// Returns null instead of throwing when the target cannot present, the frame was captured for
    /// a different target, or no coordinate transform can be built, so callers can simply skip the
    /// frame.
    /// </summary>
    public static OverlayLayoutPlan? Create(
        LabelFrame frame,
        OverlayTargetSnapshot target,
        OverlayDisplayMode mode = OverlayDisplayMode.ProductName,
        OverlayPriceAppearance? priceAppearance = null,
        OverlayRenderScale? renderingScale = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (!target.CanPresent || frame.TargetId != target.TargetId)
        {
            return null;
        }

        var viewport = frame.Viewport;
        // Without an explicit scale, both axes use the DPI relative to 96; for example 144 DPI
        // gives 1.5.
        var scale = renderingScale ?? new OverlayRenderScale(
            target.Dpi / 96d,
            target.Dpi / 96d);
        if (OverlayCoordinateTransform.TryCreate(
            viewport.Left,
            viewport.Top,
            viewport.Width,
            viewport.Height,
            target.PhysicalBounds.Width,
            target.PhysicalBounds.Height,
            scale) is not { } coordinateTransform)
        {
            return null;
        }

        // Text measurement uses only the vertical scale as pixels-per-dip, even when the two axes
        // differ.
        var pixelsPerDip = scale.Y;
        var scaleX = coordinateTransform.ScaleX;
        var scaleY = coordinateTransform.ScaleY;
        var width = coordinateTransform.WidthDip;
        var height = coordinateTransform.HeightDip;
        var displayedPriceAppearance = (priceAppearance
            ?? OverlayPriceAppearance.Default).Normalize();
        var labels = new List<OverlayLabelLayout>();
        // The list exists only when a summary will be drawn, outside Diagnostic mode; otherwise it
        // stays null and the conditional Add below does nothing.
        var includedPrices = mode != OverlayDisplayMode.Diagnostic
            && frame.SafeBoxSummary is not null
            ? new List<Label>()
            : null;
        decimal? visibleMinimum = null;
        string? visibleMinimumText = null;
        foreach (var label in frame.Labels)
        {
            var layout = CreateLabel(
                label,
                viewport,
                scaleX,
                scaleY,
                width,
                height,
                pixelsPerDip,
                mode,
                displayedPriceAppearance);
            // A label with no name and no surviving price is dropped, for example in PriceOnly
            // mode when the price did not fit its cell.
            if (layout.Text.Length > 0 || layout.Price is not null)
            {
                labels.Add(layout);
            }

            // Only prices that survived fitting in CreateLabel count toward the summary and the
            // visible minimum.
            if (layout.Price is { } includedPrice)
            {
                includedPrices?.Add(label);
                if (displayedPriceAppearance.ShowVisibleMinimum)
                {
                    var isBulkExcluded = IsExcludedFromVisibleMinimum(label);
                    // A minimum candidate needs a harvest header, must not be an excluded item
                    // kind, must lie wholly inside the viewport and must have a display price
                    // under the same flags. Because the comparison is strict less-than, the first
                    // label wins a tie.
                    if (frame.HarvestHeader is { } minimumHeader
                        && !isBulkExcluded
                        && label.Bounds.Left >= viewport.Left
                        && label.Bounds.Top >= viewport.Top
                        && label.Bounds.Right <= viewport.Right
                        && label.Bounds.Bottom <= viewport.Bottom
                        && LabelPricePresentation.GetDisplayPrice(
                            label,
                            displayedPriceAppearance.ShowSingleCellPrice,
                            displayedPriceAppearance.ShowAmmoGroupPrice)
                            is { } visibleDisplayPrice
                        && (visibleMinimum is null
                            || visibleDisplayPrice.NetPrice < visibleMinimum.Value))
                    {
                        visibleMinimum = visibleDisplayPrice.NetPrice;
                        visibleMinimumText = includedPrice.Text;
                    }
                }
            }
        }

        if (displayedPriceAppearance.ShowSafeBoxTotal
            && mode != OverlayDisplayMode.Diagnostic
            && frame.SafeBoxSummary is { } summary)
        {
            var anchor = summary.Anchor;
            // The summary is drawn only when its whole anchor lies inside the viewport.
            if (anchor.Left >= viewport.Left
                && anchor.Top >= viewport.Top
                && anchor.Right <= viewport.Right
                && anchor.Bottom <= viewport.Bottom)
            {
                var summaryText = summary.TextFor(includedPrices);
                var maximumWidth = anchor.Width * scaleX;
                // The font starts at 65% of the anchor height in DIPs, clamped to the range 9 to
                // 22. For example, an anchor 30 units tall at scaleY 0.5 gives 9.75. The font then
                // shrinks in 0.5 steps and stops once it reaches 7, even if the text is still too
                // wide.
                var fontSize = Math.Clamp(
                    anchor.Height * scaleY * 0.65,
                    9,
                    22);
                var measured = Measure(summaryText, fontSize, pixelsPerDip);
                while (measured.Width > maximumWidth && fontSize > 7)
                {
                    fontSize -= 0.5;
                    measured = Measure(summaryText, fontSize, pixelsPerDip);
                }

                // The box is as wide as the anchor and starts at its top-left corner, shifted by
                // the viewport origin and scaled into overlay units.
                labels.Add(new OverlayLabelLayout(
                    summaryText,
                    (anchor.Left - viewport.Left) * scaleX,
                    (anchor.Top - viewport.Top) * scaleY,
                    maximumWidth,
                    anchor.Height * scaleY,
                    fontSize,
                    measured.Width,
                    measured.Height,
                    maximumWidth,
                    "safe-box-summary")
                {
                    Source = "safe-box-summary"
                });
            }
        }

        if (displayedPriceAppearance.ShowVisibleMinimum
            && mode != OverlayDisplayMode.Diagnostic
            && frame.HarvestHeader is { } anchorHeader
            && visibleMinimumText is not null)
        {
            // The banner offset and width scale with viewport height against 1440. For a viewport
            // 720 tall, it starts 150 units right of the header and is 135 wide.
            var scaleLogical = viewport.Height / 1440;
            var minimumAnchor = new LabelBounds(
                anchorHeader.Left + 300 * scaleLogical,
                anchorHeader.Top,
                270 * scaleLogical,
                anchorHeader.Height);
            if (minimumAnchor.Left >= viewport.Left
                && minimumAnchor.Top >= viewport.Top
                && minimumAnchor.Right <= viewport.Right
                && minimumAnchor.Bottom <= viewport.Bottom)
            {
                // The prefix depends on whether single-cell prices are shown, so the banner
                // wording matches the kind of price being compared.
                var prefix = displayedPriceAppearance.ShowSingleCellPrice
                    ? "当前单格最小值："
                    : "当前最低价：";
                var minimumText = prefix + visibleMinimumText;
                var minimumWidth = minimumAnchor.Width * scaleX;
                var minimumFontSize = Math.Clamp(
                    minimumAnchor.Height * scaleY * 0.65,
                    9,
                    22);
                var minimumMeasured = Measure(
                    minimumText,
                    minimumFontSize,
                    pixelsPerDip);
                while (minimumMeasured.Width > minimumWidth && minimumFontSize > 7)
                {
                    minimumFontSize -= 0.5;
                    minimumMeasured = Measure(
                        minimumText,
                        minimumFontSize,
                        pixelsPerDip);
                }

                labels.Add(new OverlayLabelLayout(
                    minimumText,
                    (minimumAnchor.Left - viewport.Left) * scaleX,
                    (minimumAnchor.Top - viewport.Top) * scaleY,
                    minimumWidth,
                    minimumAnchor.Height * scaleY,
                    minimumFontSize,
                    minimumMeasured.Width,
                    minimumMeasured.Height,
                    minimumWidth,
                    "visible-price-minimum")
                {
                    Source = "visible-price-minimum"
                });
            }
        }

        // The plan carries the physical bounds, DPI, monitor and scale, so the renderer can map
        // DIP positions back onto the target window.
        return new OverlayLayoutPlan(
            target.PhysicalBounds,
            target.Dpi,
            target.MonitorId,
            labels)
        {
            RenderingScale = scale
        };
    }

    /// <summary>
    /// Looks the item up by stable id first and by classifier name second. The label is excluded if
    /// it uses a unit price, is ammunition, belongs to one of the four listed categories or is
    /// medicine. An item found by neither lookup is excluded only when it uses a unit price.
    /// </summary>
    internal static bool IsExcludedFromVisibleMinimum(Label label)
    {
        var catalog = ItemDefinitionCatalog.Default;
        var definition = label.StableItemId is { } stableId
            && catalog.TryGetStableId(stableId, out var byStableId)
            ? byStableId
            : catalog.TryGetClassifierName(label.Name, out var byName)
                ? byName
                : null;
        return label.UsesUnitPrice
            || definition?.Kind == ItemKind.Ammunition
            || definition?.Category is "头盔" or "护甲" or "背包" or "胸挂"
            || definition is not null && ItemDefinitionClassification.IsMedicine(definition);
    }

    /// <summary>
    /// Converts the label's cell into overlay DIPs, fits the name, fits or drops the price, then
    /// positions both and clamps them inside the cell and the overlay.
    /// </summary>
    private static OverlayLabelLayout CreateLabel(
        Label label,
        Viewport viewport,
        double scaleX,
        double scaleY,
        double overlayWidth,
        double overlayHeight,
        double pixelsPerDip,
        OverlayDisplayMode mode,
        OverlayPriceAppearance appearance)
    {
        var text = FormatText(label, mode);
        var left = (label.Bounds.Left - viewport.Left) * scaleX;
        var top = (label.Bounds.Top - viewport.Top) * scaleY;
        var width = label.Bounds.Width * scaleX;
        var height = label.Bounds.Height * scaleY;
        // The floor of 1 keeps cells narrower than twice the inset from producing a zero or
        // negative width limit.
        var maximumWidth = Math.Max(1, width - CellInset * 2);
        var fontSize = InitialFontSize;
        // An empty name measures as zero size, so the shrink loop never runs.
        var measured = text.Length == 0 ? default : Measure(text, fontSize, pixelsPerDip);
        while (measured.Width > maximumWidth && fontSize > MinimumFontSize)
        {
            // Math.Max keeps the last step from going below the minimum size, so the loop ends
            // exactly at 4.5.
            fontSize = Math.Max(MinimumFontSize, fontSize - FontSizeStep);
            measured = Measure(text, fontSize, pixelsPerDip);
        }

        // Diagnostic mode never shows prices.
        var displayPrice = mode == OverlayDisplayMode.Diagnostic
            ? null
            : FormatLabelPrice(
                label,
                appearance.ShowSingleCellPrice,
                appearance.ShowAmmoGroupPrice);
        var priceFontSize = PriceFontSize;
        var priceMeasured = displayPrice is null
            ? default
            : OutlinedPriceText.MeasurePrice(
                displayPrice.Value.text,
                priceFontSize,
                pixelsPerDip);
        while (displayPrice is not null
            && priceMeasured.Width > maximumWidth
            && priceFontSize > MinimumFontSize)
        {
            priceFontSize = Math.Max(MinimumFontSize, priceFontSize - FontSizeStep);
            priceMeasured = OutlinedPriceText.MeasurePrice(
                displayPrice.Value.text,
                priceFontSize,
                pixelsPerDip);
        }

        var maximumHeight = Math.Max(1, height - CellInset * 2);
        // Only PriceOnly mode shrinks the price to fit the cell height; other modes keep the
        // width-fitted size and may drop the price in the next step.
        while (mode == OverlayDisplayMode.PriceOnly
            && displayPrice is not null
            && priceMeasured.Height > maximumHeight
            && priceFontSize > MinimumFontSize)
        {
            priceFontSize = Math.Max(MinimumFontSize, priceFontSize - FontSizeStep);
            priceMeasured = OutlinedPriceText.MeasurePrice(
                displayPrice.Value.text,
                priceFontSize,
                pixelsPerDip);
        }

        // The price is dropped if it is still too wide at minimum size or the name-plus-price
        // stack is taller than the inner height. For example, a 40-DIP cell leaves 36, and a
        // 15-DIP name over a 24-DIP price needs 39, so the price is dropped.
        if (displayPrice is not null
            && (priceMeasured.Width > maximumWidth
                || measured.Height + PriceGap + priceMeasured.Height > maximumHeight))
        {
            displayPrice = null;
            priceMeasured = default;
        }

        // The name's visible size is capped at the inner box, so later centering never works with
        // text wider or taller than the cell.
        var visibleNameWidth = Math.Min(measured.Width, maximumWidth);
        var visibleNameHeight = Math.Min(measured.Height, maximumHeight);
        // With a name present, the reservation comes from NamePriceReservation, which measures
        // bold text using the default price flags rather than the appearance flags. It does not
        // depend on whether the price was just dropped.
        var priceReservation = text.Length == 0
            ? displayPrice is null ? 0 : priceMeasured.Height
            : NamePriceReservation(
                label,
                maximumWidth,
                maximumHeight,
                measured.Height,
                pixelsPerDip,
                mode);
        var blockHeight = visibleNameHeight
            + (priceReservation == 0 ? 0 : PriceGap + priceReservation);
        // A title anchor centers the name at a fraction of the cell width. For a cell 80 wide with
        // NormalizedX 0.25, the center lands 20 DIPs from the cell's left edge.
        var centeredLeft = label.TitleAnchor is { } titleX
            ? left + width * titleX.NormalizedX - visibleNameWidth / 2
            : left + (width - visibleNameWidth) / 2;
        // The name is clamped first into the cell and then into the overlay. When the name is
        // wider than the range allows, Clamp returns the minimum, so it sits at the left inset.
        var anchoredLeft = Clamp(centeredLeft, left + CellInset, left + width - visibleNameWidth - CellInset);
        anchoredLeft = Clamp(anchoredLeft, CellInset, overlayWidth - visibleNameWidth - CellInset);
        // Without a title anchor, the top lies at least 13 DIPs below the cell top; a 15-DIP name
        // gives an offset of 18.
        var topAnchor = label.TitleAnchor is { } titleY
            ? top + height * titleY.NormalizedY + BottomOffset
            : top + Math.Max(visibleNameHeight + 3, 13);
        // The clamp uses the whole block height, name plus reserved price, so the stack stays
        // within the cell and the overlay.
        var anchoredTop = Clamp(topAnchor, top + CellInset, top + height - blockHeight - CellInset);
        anchoredTop = Clamp(anchoredTop, CellInset, overlayHeight - blockHeight - CellInset);
        // The layout counts as anchored when either clamp moved the name by more than 0.001 DIPs.
        var isAnchored = Math.Abs(anchoredLeft - centeredLeft) > 0.001 ||
            Math.Abs(anchoredTop - topAnchor) > 0.001;

        if (displayPrice is not null && text.Length > 0)
        {
            // The space for the price runs from the name's bottom down to the nearer of the cell
            // bottom and the overlay bottom, less the inset. The price shrinks into that space and
            // is dropped if it still does not fit.
            var availablePriceHeight = Math.Min(top + height, overlayHeight) - CellInset
                - (anchoredTop + visibleNameHeight + PriceGap);
            while (priceMeasured.Height > availablePriceHeight && priceFontSize > MinimumFontSize)
            {
                priceFontSize = Math.Max(MinimumFontSize, priceFontSize - FontSizeStep);
                priceMeasured = OutlinedPriceText.MeasurePrice(
                    displayPrice.Value.text,
                    priceFontSize,
                    pixelsPerDip);
            }

            if (priceMeasured.Height > availablePriceHeight)
            {
                displayPrice = null;
            }
        }

        OverlayPriceLayout? price = null;
        if (displayPrice is not null)
        {
            // The price is centered like the name, then moved by the appearance offsets converted
            // from pixels to DIPs; a 6-pixel offset at 1.5 pixels-per-dip moves it 4 DIPs.
            var priceWidth = Math.Min(priceMeasured.Width, maximumWidth);
            var centeredPriceLeft = label.TitleAnchor is { } priceAnchor
                ? left + width * priceAnchor.NormalizedX - priceWidth / 2
                : left + (width - priceWidth) / 2;
            var priceLeft = Clamp(
                centeredPriceLeft + appearance.HorizontalOffsetPx / pixelsPerDip,
                left + CellInset,
                left + width - priceWidth - CellInset);
            priceLeft = Clamp(priceLeft, CellInset, overlayWidth - priceWidth - CellInset);
            // The price sits just under the visible name and is then clamped into the cell and the
            // overlay, like the name.
            var priceTop = Clamp(
                anchoredTop + visibleNameHeight + PriceGap + appearance.VerticalOffsetPx / pixelsPerDip,
                top + CellInset,
                top + height - priceMeasured.Height - CellInset);
            priceTop = Clamp(priceTop, CellInset, overlayHeight - priceMeasured.Height - CellInset);
            price = new OverlayPriceLayout(
                displayPrice.Value.text,
                displayPrice.Value.tone,
                priceLeft,
                priceTop,
                priceFontSize,
                priceWidth,
                priceMeasured.Height);
        }

        // The result keeps the unclamped cell origin and size next to the clamped name position,
        // so consumers can draw the cell and the text separately.
        return new OverlayLabelLayout(
            text,
            anchoredLeft,
            anchoredTop,
            width,
            height,
            fontSize,
            visibleNameWidth,
            visibleNameHeight,
            maximumWidth,
            label.PhysicalItemId,
            left,
            top,
            isAnchored,
            price)
        {
            Source = label.Source
        };
    }

    /// <summary>
    /// Measures the default-flag price in bold at 18 DIPs and shrinks it only for width. It returns
    /// that height if it fits under the name within the available height, and 0 otherwise.
    /// </summary>
    private static double NamePriceReservation(
        Label label,
        double maximumWidth,
        double availableHeight,
        double nameHeight,
        double pixelsPerDip,
        OverlayDisplayMode mode)
    {
        var displayPrice = mode == OverlayDisplayMode.Diagnostic
            ? null
            : FormatLabelPrice(label);
        if (displayPrice is null)
        {
            return 0;
        }

        var fontSize = PriceFontSize;
        var measured = Measure(
            displayPrice.Value.text,
            fontSize,
            pixelsPerDip,
            FontWeights.Bold);
        while (measured.Width > maximumWidth && fontSize > MinimumFontSize)
        {
            fontSize = Math.Max(MinimumFontSize, fontSize - FontSizeStep);
            measured = Measure(
                displayPrice.Value.text,
                fontSize,
                pixelsPerDip,
                FontWeights.Bold);
        }

        return nameHeight + PriceGap + measured.Height <= availableHeight
            ? measured.Height
            : 0;
    }

    /// <summary>
    /// PriceOnly mode shows no name, so only the price can keep such a label in the plan.
    /// </summary>
    public static string FormatText(
        Label label,
        OverlayDisplayMode mode = OverlayDisplayMode.ProductName)
        => mode == OverlayDisplayMode.PriceOnly ? string.Empty : label.Name;

    /// <summary>
    /// Delegates to LabelPricePresentation and formats the resulting net price; no display price
    /// gives null.
    /// </summary>
    public static (string text, OverlayPriceTone tone)? FormatLabelPrice(
        Label label,
        bool showSingleCellPrice = false,
        bool showAmmoGroupPrice = false)
        => LabelPricePresentation.GetDisplayPrice(
            label,
            showSingleCellPrice,
            showAmmoGroupPrice) is { } price
            ? FormatNetPrice(price.NetPrice)
            : null;

    public static (string text, OverlayPriceTone tone)? FormatPrice(PriceEvidence? evidence)
        => FormatNetPrice(evidence?.NetSalePrice);

    /// <summary>
    /// Null, zero and negative prices give no display. The tone uses the thresholds 10000, 30000
    /// and 200000: for example, 25000 is Medium and exactly 200000 is Premium.
    /// </summary>
    private static (string text, OverlayPriceTone tone)? FormatNetPrice(decimal? netSalePrice)
    {
        if (netSalePrice is null or <= 0m)
        {
            return null;
        }

        var amount = netSalePrice.Value;
        var text = ReferencePriceFormatter.Format(amount);
        var tone = amount switch
        {
            < 10000m => OverlayPriceTone.Low,
            < 30000m => OverlayPriceTone.Medium,
            < 200000m => OverlayPriceTone.High,
            _ => OverlayPriceTone.Premium
        };
        return (text, tone);
    }

    /// <summary>
    /// Uses the width that includes trailing whitespace, so trailing spaces count toward fitting.
    /// Bold is used only when a weight is passed.
    /// </summary>
    internal static Size Measure(
        string text,
        double fontSize,
        double pixelsPerDip,
        FontWeight? fontWeight = null)
    {
        var measured = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, fontWeight ?? FontWeights.Normal, FontStretches.Normal),
            fontSize,
            Brushes.White,
            pixelsPerDip);
        return new Size(measured.WidthIncludingTrailingWhitespace, measured.Height);
    }

    /// <summary>
    /// When the range is inverted, the minimum wins, so Clamp(5, 10, 8) gives 10 rather than
    /// throwing as Math.Clamp would.
    /// </summary>
    private static double Clamp(double value, double minimum, double maximum)
        => maximum < minimum ? minimum : Math.Max(minimum, Math.Min(maximum, value));
}
