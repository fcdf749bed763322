/*
 * Decides which single catalogue identity, if any, an inventory cell shows, using optional
 * classifier and OCR text evidence together with the cell's region, size and visible calibre.
 * Evidence is tried in a fixed order: a non-item region is rejected outright, strong text decides
 * alone, then the classifier is tried, then weaker text. Each candidate must pass the same
 * catalogue, region and calibre check, and the returned reason names the path that was taken.
 */
namespace BrineVel.Recognition;

/// <summary>
/// One candidate identity, with its confidence and the source it came from.
/// </summary>
public sealed record IdentityEvidence(string Name, float Confidence, IdentityEvidenceSource Source);

/// <summary>
/// Identity is null whenever no candidate is accepted; Reason is always set.
/// </summary>
public sealed record ItemDecision(IdentityEvidence? Identity, string Reason);

public static class ItemDecisionPolicy
{
    /// <summary>
    /// Chooses an identity from classifier and text evidence. Strong current
    /// visible text is definitive; classifier output may be overruled by it.
    /// </summary>
    public static ItemDecision Resolve(
        IdentityEvidence? classifier,
        IdentityEvidence? text,
        ItemDefinitionCatalog catalog,
        InventoryRegionKind region,
        bool isMultiCell,
        string? visibleCaliber = null,
        bool treatAmmunitionAsOrdinaryItem = false)
    {
        if (region == InventoryRegionKind.NonItem)
        {
            return new ItemDecision(null, "non_item_region");
        }

        if (classifier is not null && catalog.TryGetClassifierName(classifier.Name, out var classifierDefinition))
        {
            // Maps the classifier's label to its catalogue name, so the comparison with the text
            // name below is between catalogue names.
            classifier = classifier with { Name = classifierDefinition.Name };
        }

        // Text at 0.9 or above from any source except PartialText ends the decision here; if it
        // fails the check, the result is null even when the classifier would have passed.
        if (text is not null && text.Confidence >= .9f && text.Source != IdentityEvidenceSource.PartialText)
        {
            return Compatible(text)
                ? new ItemDecision(text, classifier is not null && classifier.Name != text.Name
                    ? "current_text_corrected_classifier"
                    : "verified_current_text")
                : new ItemDecision(null, "text_geometry_or_category_conflict");
        }

        if (classifier is not null)
        {
            // A classifier name unknown to the catalogue is reported separately from one that is
            // known but incompatible.
            return !catalog.TryGet(classifier.Name, out _)
                ? new ItemDecision(null, "classifier_name_not_in_catalog")
                : Compatible(classifier)
                    ? new ItemDecision(classifier, "classifier_consistent_with_context")
                    : new ItemDecision(null, "classifier_geometry_or_category_conflict");
        }

        // Text reaches this point only when it is weaker than 0.9 or partial, and only when there
        // is no classifier evidence.
        return text is not null && Compatible(text)
            ? new ItemDecision(text, "supported_text")
            : new ItemDecision(null, "insufficient_evidence");

        // When a calibre is visible and the flag is off, only weapons, and ammunition whose
        // CaliberKey equals it, pass; every other kind fails. A match needs visibleCaliber in
        // CaliberKey form, such as UniqueCaliber returns.
        bool Compatible(IdentityEvidence candidate)
        {
            if (!catalog.TryGet(candidate.Name, out var item))
            {
                return false;
            }
            // Ammunition in a multi-cell slot is rejected unless the flag treats it as an ordinary
            // item.
            if (!treatAmmunitionAsOrdinaryItem && item.Kind == ItemKind.Ammunition && isMultiCell)
            {
                return false;
            }
            // Only these three regions restrict the item kind; any other region accepts every
            // kind.
            if (region == InventoryRegionKind.Weapon && item.Kind != ItemKind.Weapon ||
                region == InventoryRegionKind.Attachment && item.Kind != ItemKind.Attachment ||
                region == InventoryRegionKind.Ammunition && item.Kind != ItemKind.Ammunition)
            {
                return false;
            }
            // Ammunition treated as an ordinary item is exempt from the visible calibre check.
            return treatAmmunitionAsOrdinaryItem
                || visibleCaliber is null
                || item.Kind == ItemKind.Weapon
                || item.Kind == ItemKind.Ammunition
                    && CatalogTextResolver.CaliberKey(item.Category) == visibleCaliber;
        }
    }
}
