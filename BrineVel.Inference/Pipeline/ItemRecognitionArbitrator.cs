/*
 * Chooses a single item identity for an inventory cell from two classifier result lists and OCR
 * text. `Decide` builds a visual candidate with `ChooseVisual` and a text candidate, which is
 * either the caller's normalized OCR candidate or an exact match of an OCR line against approved
 * names. It drops weak or unsupported text, then passes both as evidence to
 * `ItemDecisionPolicy.Resolve` together with region, cell and ammunition context. The policy's
 * identity decides which candidate is returned and supplies its final name. `Choose` runs the same
 * path and keeps only the candidate. Name lookups compare keys made by `NormalizeOcrText`.
 */
namespace BrineVel.Inference.Pipeline;

using BrineVel.Inference.Ocr;
using BrineVel.Inference.Postprocessing;
using BrineVel.Recognition;
using System.Text;

public sealed class ItemRecognitionArbitrator
{
    private readonly FrameRecognitionOptions options;
    /// <summary>
    /// Maps each normalized key to one approved display name.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> exactOcrNames;

    internal float ConfidentDisplayThreshold => this.options.GeneralClassifierThreshold;

    public ItemRecognitionArbitrator(
        IEnumerable<string> approvedNames,
        FrameRecognitionOptions options)
    {
        ArgumentNullException.ThrowIfNull(approvedNames);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        this.options = options;
        // Blank names are dropped, duplicates removed, and names that normalize to an empty key
        // discarded; when two names share a key, such as "AK-74" and "AK 74" both giving "AK74",
        // the first one in input order is kept.
        this.exactOcrNames = approvedNames
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .Select(static name => (Key: NormalizeOcrText(name), Name: name))
            .Where(static item => item.Key.Length > 0)
            .GroupBy(static item => item.Key, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.First().Name, StringComparer.Ordinal);
    }

    public ItemRecognitionCandidate? Choose(
        IReadOnlyList<OcrTextLine> ocrLines,
        IReadOnlyList<ClassificationResult> target,
        IReadOnlyList<ClassificationResult> general,
        ItemRecognitionCandidate? normalizedOcr = null,
        string? ammoCaliberKey = null,
        bool allowNormalizedSubsequence = false,
        InventoryRegionKind region = InventoryRegionKind.Inventory,
        bool isMultiCell = false)
        => this.Decide(
            ocrLines,
            target,
            general,
            normalizedOcr,
            ammoCaliberKey,
            allowNormalizedSubsequence,
            region,
            isMultiCell).Candidate;

    public ItemRecognitionDecision Decide(
        IReadOnlyList<OcrTextLine> ocrLines,
        IReadOnlyList<ClassificationResult> target,
        IReadOnlyList<ClassificationResult> general,
        ItemRecognitionCandidate? normalizedOcr = null,
        string? ammoCaliberKey = null,
        bool allowNormalizedSubsequence = false,
        InventoryRegionKind region = InventoryRegionKind.Inventory,
        bool isMultiCell = false)
    {
        ArgumentNullException.ThrowIfNull(ocrLines);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(general);

        var visual = this.ChooseVisual(target, general);
        var title = this.ChooseExactOcr(ocrLines);
        // A caller-supplied normalized candidate replaces the exact title match even when one
        // exists.
        var text = normalizedOcr ?? title;
        // A subsequence match survives only when the caller allows it and one of the two
        // classifier lists holds the same name.
        if (text?.Source == RecognitionCandidateSource.OcrSubsequence
            && (!allowNormalizedSubsequence
                || !target.Concat(general).Any(result => result.Name == text.Name)))
        {
            text = null;
        }
        // Text below 0.9 confidence is not passed on as evidence, which matches the floor used for
        // OCR lines in `ChooseExactOcr`.
        if (text is not null && text.Confidence < 0.9f)
        {
            text = null;
        }
        var policyDecision = ItemDecisionPolicy.Resolve(
            visual is null ? null : new IdentityEvidence(
                visual.Name,
                visual.Confidence,
                IdentityEvidenceSource.Classifier),
            text is null ? null : new IdentityEvidence(
                text.Name,
                text.Confidence,
                text.Source switch
                {
                    RecognitionCandidateSource.OcrAmmo => IdentityEvidenceSource.AmmunitionText,
                    RecognitionCandidateSource.OcrSubsequence => IdentityEvidenceSource.PartialText,
                    RecognitionCandidateSource.OcrAlias => IdentityEvidenceSource.AliasText,
                    _ => IdentityEvidenceSource.ExactText,
                }),
            ItemDefinitionCatalog.Default,
            region,
            isMultiCell,
            ammoCaliberKey,
            this.options.TreatAmmunitionIdentityAsOrdinaryItem);
        // Any identity whose source is not the classifier maps to the text candidate.
        var candidate = policyDecision.Identity?.Source == IdentityEvidenceSource.Classifier
            ? visual
            : text;
        // Yields no candidate when the policy picks no identity or the matching candidate is null;
        // otherwise the candidate keeps its confidence and source but takes the policy's name. The
        // reason is returned in every case.
        return new ItemRecognitionDecision(
            policyDecision.Identity is null || candidate is null
                ? null
                : candidate with { Name = policyDecision.Identity.Name },
            policyDecision.Reason);
    }

    /// <summary>
    /// Treats the first entry of each list as that classifier's winner and tries three rules in
    /// order: the target winner backed by the general list, the two winners agreeing, then the
    /// general winner on its own merits.
    /// </summary>
    private ItemRecognitionCandidate? ChooseVisual(
        IReadOnlyList<ClassificationResult> target,
        IReadOnlyList<ClassificationResult> general)
    {
        var targetWinner = target.FirstOrDefault();
        // Agreement only needs the target winner's name somewhere in the general list, not at its
        // top.
        var crossClassifierAgreement = targetWinner is not null
            && general.Any(result => string.Equals(
                result.Name,
                targetWinner.Name,
                StringComparison.Ordinal));
        if (targetWinner is not null &&
            crossClassifierAgreement &&
            targetWinner.Confidence >= this.options.TargetClassifierThreshold)
            return new ItemRecognitionCandidate(
                targetWinner.Name,
                targetWinner.Confidence,
                RecognitionCandidateSource.TargetClassifier);

        // Consensus requires both first entries to carry the same name and reports the lower
        // confidence; 0.7 and 0.6 give 0.6.
        var generalWinner = general.FirstOrDefault();
        if (targetWinner is not null
            && generalWinner is not null
            && string.Equals(targetWinner.Name, generalWinner.Name, StringComparison.Ordinal)
            && targetWinner.Confidence >= this.options.CrossClassifierConsensusTargetMinimum
            && generalWinner.Confidence >= this.options.CrossClassifierConsensusGeneralMinimum)
        {
            return new ItemRecognitionCandidate(
                targetWinner.Name,
                Math.Min(targetWinner.Confidence, generalWinner.Confidence),
                RecognitionCandidateSource.TargetClassifier);
        }
        if (generalWinner is not null)
        {
            // The winner is excluded by reference, so a second entry with the same name still
            // counts as runner-up; with no other entry the runner-up is 0 and the margin equals
            // the winner's confidence, e.g. 0.8 against 0.5 gives a margin of 0.3.
            var runnerUpConfidence = general
                .Where(result => !ReferenceEquals(result, generalWinner))
                .Select(static result => result.Confidence)
                .DefaultIfEmpty()
                .Max();
            var margin = generalWinner.Confidence - runnerUpConfidence;
            var confidentMargin = generalWinner.Confidence
                >= this.options.GeneralClassifierMinimumConfidence
                && margin >= this.options.GeneralClassifierMinimumMargin;
            // The strong-margin rule also needs the target list to contain the same name at or
            // above its own minimum.
            var targetSupportsStrongMargin = target.Any(result =>
                string.Equals(result.Name, generalWinner.Name, StringComparison.Ordinal)
                && result.Confidence >= this.options.GeneralClassifierStrongMarginTargetSupportMinimum);
            var strongMarginLocating = generalWinner.Confidence
                >= this.options.GeneralClassifierStrongMarginMinimumConfidence
                && margin >= this.options.GeneralClassifierStrongMarginMinimumMargin
                && targetSupportsStrongMargin;
            // Meeting any one of the absolute threshold, the confident margin or the strong margin
            // is enough to accept the general winner.
            if (generalWinner.Confidence >= this.options.GeneralClassifierThreshold
                || confidentMargin
                || strongMarginLocating)
                return new ItemRecognitionCandidate(
                    generalWinner.Name,
                    generalWinner.Confidence,
                    RecognitionCandidateSource.GeneralClassifier);
        }
        return null;
    }

    private ItemRecognitionCandidate? ChooseExactOcr(IReadOnlyList<OcrTextLine> ocrLines)
    {
        // Highest confidence is tried first, so the first line that matches wins; lines with equal
        // confidence keep their input order.
        foreach (var line in ocrLines
            .Where(static line => line.Confidence >= 0.9f)
            .OrderByDescending(static line => line.Confidence))
        {
            var key = NormalizeOcrText(line.Text);
            if (key.Length > 0
                && this.exactOcrNames.TryGetValue(key, out var name))
                return new ItemRecognitionCandidate(
                    name,
                    line.Confidence,
                    RecognitionCandidateSource.OcrExact);
        }

        return null;
    }

    /// <summary>
    /// Builds a comparison key: NFKC folds compatibility forms such as full-width "Ａ１" into "A1",
    /// then only letters and digits are kept and uppercased, so spaces and punctuation vanish.
    /// </summary>
    internal static string NormalizeOcrText(string value)
    {
        var builder = new StringBuilder(value.Length);
        var normalized = value.Normalize(NormalizationForm.FormKC);
        for (var index = 0; index < normalized.Length; index++)
        {
            var ch = normalized[index];
            if (char.IsLetterOrDigit(ch))
                builder.Append(char.ToUpperInvariant(ch));
        }

        return builder.ToString();
    }
}
