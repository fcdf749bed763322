/*
 * Rebuilds a label frame, attaching price evidence to each label and copying the frame's other
 * fields. A label missing a stable id gets one resolved by name from the catalog snapshot.
 */
namespace BrineVel.Core;

public static class PriceLabelEnricher
{
    public static LabelFrame Apply(LabelFrame frame, VerifiedPriceCatalog catalog, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(catalog);
        // Read once, so every label's id resolution and identity check use the same snapshot.
        var snapshot = catalog.Current;
        return new LabelFrame(
            frame.FrameId,
            frame.Timestamp,
            frame.TargetId,
            frame.Viewport,
            frame.Labels.Select(label =>
            {
                var stableId = label.StableItemId;
                if (string.IsNullOrWhiteSpace(stableId) && snapshot is not null
                    && snapshot.TryResolveStableItemId(label.Name, out var inferred))
                    stableId = inferred;
                // When the snapshot has an entry for the id but that entry does not match the
                // label's name, the result is Invalid with a diagnostic code. Other ids, including
                // empty ones, go to Lookup.
                var evidence = snapshot is not null && !string.IsNullOrWhiteSpace(stableId)
                    && snapshot.Entries.ContainsKey(stableId) && !snapshot.MatchesIdentity(stableId, label.Name)
                    ? new PriceEvidence(PriceState.Invalid, diagnosticCode: "price_identity_mismatch")
                    : catalog.Lookup(stableId, now);
                // The original id is overwritten only when a name was resolved.
                return label with { StableItemId = stableId, PriceEvidence = evidence };
            }),
            frame.ModelVersions)
        { CaptureGeometryRevision = frame.CaptureGeometryRevision, HarvestHeader = frame.HarvestHeader, SafeBoxSummary = frame.SafeBoxSummary };
    }
}
