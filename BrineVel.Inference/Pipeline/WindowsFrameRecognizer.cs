/*
 * Recognizes inventory items in captured BGRA frames. It detects and crops the items, classifies
 * new crops within a per-frame budget, arbitrates classifier and OCR evidence into labels, and
 * reads stack quantities with OCR. Each Recognize call runs under one lock and keys every item by
 * surface and content digest, so that classification, OCR and quantity evidence can be reused or
 * carried across relocations. The call then drains the finished background OCR batch, classifies,
 * decides labels, and starts at most one new OCR batch on the thread pool. That batch runs outside
 * the lock and checks key sets published with volatile writes. It hands results back through a
 * concurrent queue and a task result that a later frame picks up. A page generation counter lets
 * ResetPageContext and quantity toggling discard batches started before them.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using BrineVel.Core;
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Ocr;
using BrineVel.Inference.Postprocessing;
using BrineVel.Inference.Runtime;
using BrineVel.Recognition;

namespace BrineVel.Inference.Pipeline;

public sealed class WindowsFrameRecognizer : IFrameRecognizer, IDisposable
{
    /// <summary>
    /// Serializes Recognize, ResetPageContext, SetStackQuantityRecognitionEnabled, Dispose and the
    /// locking getters. The background OCR batch never takes it, which is why Dispose can wait for
    /// that batch while holding it.
    /// </summary>
    private readonly object gate = new();
    private readonly IItemDetector detector;
    private readonly IItemClassifier? targetClassifier;
    private readonly IItemClassifier generalClassifier;
    private readonly IRapidOcrEngine? ocr;
    private readonly ItemRecognitionArbitrator arbitrator;
    private readonly IItemOcrNormalizer? ocrNormalizer;
    private readonly FrameRecognitionOptions options;
    private readonly ImmutableDictionary<string, string> modelVersions;
    private readonly InferenceProvider requestedProvider;
    private bool disposed;
    private FrameRecognitionStatistics statistics;
    private FrameRecognitionEvidence? evidence;
    /// <summary>
    /// Stored as the Error of items whose detection-based OCR was postponed to a later batch.
    /// Because the error is non-null, such items count as not completed and qualify for a title
    /// retry in Recognize.
    /// </summary>
    private const string OcrRegionDeferredReason = "localized_detection_deferred";

    /// <summary>
    /// Title OCR evidence keyed by the composite classification-and-local digest built in
    /// Recognize. In title-coupled mode it also carries the stack quantity.
    /// </summary>
    private readonly CurrentObservationCache<LocalItemEvidence> localOcrCache = new(192);
    /// <summary>
    /// Supplies the primary per-item key. Its Relocations map is also fed to the local and quantity
    /// trackers and to every cache carry-over loop.
    /// </summary>
    private readonly CurrentItemObservationTracker classificationObservations = new(textEvidenceOnly: false);
    private readonly RecognitionInputCache frameInputs = new();
    /// <summary>
    /// Consulted only on the general-only path when AdaptiveClassificationBudget is set; it is fed
    /// the measured time of each classification step.
    /// </summary>
    private readonly ClassificationWorkBudget classificationBudget = new();
    /// <summary>
    /// Text-only tracker for local OCR keys. Recognize later prefixes its digests with the
    /// classification digest.
    /// </summary>
    private readonly CurrentItemObservationTracker localObservations = new(textEvidenceOnly: true);
    private readonly CurrentObservationCache<ClassificationEvidence> classificationCache = new(192);
    /// <summary>
    /// Tracks independent quantity keys, observed only over labelled Round-priced items.
    /// </summary>
    private readonly CurrentItemObservationTracker quantityObservations = new();
    private readonly CurrentObservationCache<QuantityEvidence> quantityCache = new(192);
    /// <summary>
    /// Filled by the background batch as soon as quantity-only OCR finishes and emptied at the
    /// start of every frame. This lets quantities land before the title part of the same batch
    /// completes.
    /// </summary>
    private readonly ConcurrentQueue<(ItemObservationKey Key, QuantityEvidence Evidence)> completedQuantities = new();
    /// <summary>
    /// Replaced whole on each frame and read by the background batch through Volatile.Read, so work
    /// for items that have left the current frame is skipped even in the middle of a batch.
    /// </summary>
    private ImmutableHashSet<ItemObservationKey> registeredOcrKeys = ImmutableHashSet<ItemObservationKey>.Empty;
    private ImmutableHashSet<ItemObservationKey> registeredQuantityKeys = ImmutableHashSet<ItemObservationKey>.Empty;
    /// <summary>
    /// Bumped by resets. quantityGeneration holds its value when a batch starts, and a finished
    /// batch whose snapshot no longer matches has its title results dropped.
    /// </summary>
    private long pageGeneration;
    /// <summary>
    /// The single outstanding background OCR batch, covering both title and quantity work;
    /// ScheduleLocalOcr starts nothing while it is set.
    /// </summary>
    private Task<LocalOcrBatch>? quantityTask;
    private long quantityGeneration;
    /// <summary>
    /// Start point of the round-robin over uncached items, so that a per-frame cap does not keep
    /// classifying the same low indices.
    /// </summary>
    private int nextClassificationIndex;
    private bool stackQuantityRecognitionEnabled;
    private bool currentPageOcrReady;
    private string? pageOcrDiagnostic;
    private ImmutableArray<DetectionBounds> candidateBounds = ImmutableArray<DetectionBounds>.Empty;

    /// <summary>
    /// Attempts counts OCR tries against the retry cap of three. RetryNotBefore is a Stopwatch
    /// timestamp before which no retry is scheduled. A non-null Error marks the entry as not
    /// completed.
    /// </summary>
    private sealed record LocalItemEvidence(
        IReadOnlyList<OcrTextLine> Lines,
        int? Quantity,
        string? Error = null,
        int Attempts = 0,
        long RetryNotBefore = 0);
    /// <summary>
    /// Independent quantity reading with the same retry bookkeeping as LocalItemEvidence; Quantity
    /// counts only when between 1 and 60 and Error is null.
    /// </summary>
    private sealed record QuantityEvidence(int? Quantity, string? Error, int Attempts, long RetryNotBefore);
    /// <summary>
    /// One crop queued for background OCR. QuantityOnly work goes to independent quantity OCR.
    /// Other work runs title OCR when NeedsTitleOcr is set and otherwise reuses ExistingLines.
    /// Attempt is written into the resulting evidence.
    /// </summary>
    private sealed record LocalOcrWork(
        ItemObservationKey Key,
        BgraImage Crop,
        int Attempt,
        bool AmmoCandidate,
        bool NeedsTitleOcr,
        IReadOnlyList<OcrTextLine> ExistingLines,
        bool QuantityOnly = false);
    private sealed record LocalOcrBatch(
        IReadOnlyList<(ItemObservationKey Key, LocalItemEvidence Evidence)> Items,
        string? Error,
        TimeSpan Elapsed);
    /// <summary>
    /// Target is empty on the general-only path, where only the general classifier runs.
    /// </summary>
    private sealed record ClassificationEvidence(
        IReadOnlyList<ClassificationResult> Target,
        IReadOnlyList<ClassificationResult> General);
    /// <summary>
    /// Cell count of an item, computed in long so large sizes cannot overflow before the check. A
    /// 2x3 item gives 6, while a 40x30 item (1200) or a missing or zero-sized definition gives
    /// null.
    /// </summary>
    private static int? AreaOf(ItemDefinition? item) => item is { Width: > 0, Height: > 0 } && (long)item.Width * item.Height <= 1000
        ? item.Width * item.Height
        : null;

    /// <summary>
    /// Both quantity modes need the runtime switch. Independent mode also needs both options, and
    /// title-coupled mode is exactly the remaining enabled case, so at most one is true. The
    /// volatile read matters because the background batch evaluates these properties off the lock.
    /// </summary>
    private bool UsesIndependentQuantities =>
        Volatile.Read(ref stackQuantityRecognitionEnabled)
        && options.IndependentQuantityEvidence
        && options.TreatAmmunitionIdentityAsOrdinaryItem;

    private bool UsesTitleCoupledQuantities =>
        Volatile.Read(ref stackQuantityRecognitionEnabled)
        && !UsesIndependentQuantities;

    /// <summary>
    /// Statistics of the most recent frame; ResetPageContext sets them back to default.
    /// </summary>
    public FrameRecognitionStatistics LastStatistics
    {
        get
        {
            lock (gate)
            {
                return statistics;
            }
        }
    }

    /// <summary>
    /// Reads without the lock. DirectML is reported only when at least one ONNX Runtime session
    /// exists and every session runs on it. An OpenCV card detector or an absent target classifier
    /// contributes no session. The fallback reason is the first non-blank one in detector, target,
    /// general order.
    /// </summary>
    public RecognitionInferenceStatus InferenceStatus
    {
        get
        {
            InferenceSessionStatus[] sessions = new[]
                {
                    (detector as OrtItemDetector)?.SessionStatus,
                    (targetClassifier as OrtItemClassifier)?.SessionStatus,
                    (generalClassifier as OrtItemClassifier)?.SessionStatus
                }
                .OfType<InferenceSessionStatus>()
                .ToArray();
            InferenceProvider provider = sessions.Length > 0 && sessions.All(s => s.ActiveProvider == InferenceProvider.DirectML)
                ? InferenceProvider.DirectML
                : InferenceProvider.Cpu;
            string? fallback = sessions.Select(s => s.FallbackReason).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            return new RecognitionInferenceStatus(requestedProvider, provider, fallback);
        }
    }

    /// <summary>
    /// Detection bounds of the items owned in the last frame, in item order; emptied by
    /// ResetPageContext.
    /// </summary>
    internal ImmutableArray<DetectionBounds> LastCandidateBounds
    {
        get
        {
            lock (gate)
            {
                return candidateBounds;
            }
        }
    }

    /// <summary>
    /// Evidence of the last frame; ResetPageContext clears it and quantity toggling strips its
    /// stack quantities.
    /// </summary>
    public FrameRecognitionEvidence? LastEvidence
    {
        get
        {
            lock (gate)
            {
                return evidence;
            }
        }
    }

    /// <summary>
    /// Always reports false; the per-frame readiness is exposed by CurrentLocalizedOcrReady.
    /// </summary>
    internal bool CurrentPageOcrReady => false;

    /// <summary>
    /// True after a frame with items where every item is classified, no OCR batch is running, title
    /// OCR finished for every item that needed it, and quantities are confirmed or their budget is
    /// zero.
    /// </summary>
    internal bool CurrentLocalizedOcrReady
    {
        get
        {
            lock (gate)
            {
                return currentPageOcrReady;
            }
        }
    }

    /// <summary>
    /// Invoked synchronously inside the lock once per candidate, including candidates whose
    /// classification is still pending.
    /// </summary>
    internal Action<CandidateRecognitionTrace>? DiagnosticSink { get; set; }

    /// <summary>
    /// Options are validated before the mode-dependent checks, so invalid options fail first.
    /// Unless general-only mode is set, the target classifier and OCR engine are required, and
    /// stack quantity recognition also requires OCR. A normalizer is defaulted only when OCR
    /// exists, which later code relies on whenever OCR work runs. Dispose releases the passed
    /// detector, classifiers and OCR engine.
    /// </summary>
    public WindowsFrameRecognizer(
        IItemDetector detector,
        IItemClassifier? targetClassifier,
        IItemClassifier generalClassifier,
        IRapidOcrEngine? ocr,
        IEnumerable<string> approvedNames,
        IReadOnlyDictionary<string, string>? modelVersions = null,
        FrameRecognitionOptions? options = null,
        IItemOcrNormalizer? ocrNormalizer = null,
        InferenceProvider requestedProvider = InferenceProvider.Cpu)
    {
        this.detector = detector ?? throw new ArgumentNullException(nameof(detector));
        this.generalClassifier = generalClassifier ?? throw new ArgumentNullException(nameof(generalClassifier));
        this.options = options ?? new FrameRecognitionOptions();
        this.requestedProvider = requestedProvider;
        this.options.Validate();
        stackQuantityRecognitionEnabled = this.options.EnableStackQuantityRecognition;
        this.targetClassifier = targetClassifier;
        this.ocr = ocr;
        if (!this.options.UseGeneralClassifierOnly)
        {
            ArgumentNullException.ThrowIfNull(targetClassifier);
            ArgumentNullException.ThrowIfNull(ocr);
        }
        if (this.options.EnableStackQuantityRecognition)
            ArgumentNullException.ThrowIfNull(ocr);
        if (ocr is not null)
            this.ocrNormalizer = ocrNormalizer ?? new MacV77OcrNormalizer();
        arbitrator = new ItemRecognitionArbitrator(approvedNames, this.options);
        this.modelVersions = (modelVersions ?? new Dictionary<string, string>())
            .ToImmutableDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Uses fixed artifact ids for the detector and target classifier. When no general classifier
    /// is passed, it uses the package's default general artifact.
    /// </summary>
    public static WindowsFrameRecognizer Create(
        VerifiedModelPackage package,
        InferenceProvider provider = InferenceProvider.DirectML,
        FrameRecognitionOptions? options = null,
        IItemOcrNormalizer? ocrNormalizer = null,
        VerifiedModelArtifact? generalClassifier = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        options ??= new FrameRecognitionOptions();
        options.Validate();
        generalClassifier ??= package.GetModel("general-cls-v77-onnx-dynamic");
        return Create(
            package,
            "ui-detector-v2-onnx-dynamic",
            "target-cls-full-onnx-dynamic",
            generalClassifier,
            provider,
            options,
            ocrNormalizer);
    }

    /// <summary>
    /// Takes artifact ids from the runtime bindings. The compatibility probe runs against the
    /// requested provider and options before any component is constructed.
    /// </summary>
    public static WindowsFrameRecognizer Create(
        WindowsRecognitionRuntimePackage runtime,
        InferenceProvider provider = InferenceProvider.DirectML,
        FrameRecognitionOptions? options = null,
        IItemOcrNormalizer? ocrNormalizer = null)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        options ??= new FrameRecognitionOptions();
        options.Validate();
        var bindings = runtime.Bindings;
        WindowsModelPackageCompatibilityProbe.VerifyRuntime(runtime, provider, options);
        return Create(
            runtime.Package,
            bindings.UiDetector.ModelArtifactId,
            bindings.TargetClassifier.ModelArtifactId,
            runtime.Package.GetModel(bindings.GeneralClassifier.ModelArtifactId),
            provider,
            options,
            ocrNormalizer);
    }

    /// <summary>
    /// The loaded runtime is disposed when this method returns or throws, after the recognizer has
    /// been built from it.
    /// </summary>
    public static WindowsFrameRecognizer CreateFromEncryptedRuntime(
        EncryptedRuntimePackageContext context,
        IReadOnlyList<EncryptedRuntimeArtifact> artifacts,
        InferenceProvider provider = InferenceProvider.DirectML,
        FrameRecognitionOptions? options = null,
        IItemOcrNormalizer? ocrNormalizer = null)
    {
        using var runtime = WindowsRecognitionRuntimePackageLoader.Load(context, artifacts);
        return Create(runtime, provider, options, ocrNormalizer);
    }

    /// <summary>
    /// Builds the detector (ONNX or OpenCV by option), the classifiers and the OCR engine, then
    /// hands them to the constructor. If any step throws, everything already built is disposed in
    /// reverse order of creation and the exception is rethrown. After a successful build the locals
    /// are nulled, so the catch never disposes components the result now owns.
    /// </summary>
    private static WindowsFrameRecognizer Create(
        VerifiedModelPackage package,
        string detectorId,
        string targetClassifierId,
        VerifiedModelArtifact generalClassifier,
        InferenceProvider provider,
        FrameRecognitionOptions options,
        IItemOcrNormalizer? ocrNormalizer)
    {
        IItemDetector? detector = null;
        IItemClassifier? targetClassifier = null;
        IItemClassifier? blockedClassifier = null;
        IRapidOcrEngine? ocr = null;
        try
        {
            if (!options.UseOpenCvCardDetector)
            {
                OrtItemDetector ortDetector = new(
                    package,
                    detectorId,
                    provider,
                    options.DetectorRequestedSize,
                    options.DetectorConfidenceThreshold);
                detector = ortDetector;
            }
            else
            {
                OpenCvCardDetector cardDetector = new(options.OpenCvRecoveryMode);
                detector = cardDetector;
            }
            if (!options.UseGeneralClassifierOnly)
                targetClassifier = new OrtItemClassifier(package, targetClassifierId, provider);
            // The general artifact must declare the classify task; anything else aborts
            // construction before a session is created for it.
            if (generalClassifier.Task != ModelTask.Classify)
                throw new ModelPackageException("通用分类器版本必须显式声明 task=classify。");
            blockedClassifier = new OrtItemClassifier(generalClassifier, provider);
            // OCR is built in the same cases where the constructor requires it: for the full
            // pipeline or for stack quantities.
            if (!options.UseGeneralClassifierOnly || options.EnableStackQuantityRecognition)
                ocr = new RapidOcrEngine(package);

            // Approved names are the general classes, preceded by the target classes in the full
            // pipeline; duplicates are not removed here.
            IEnumerable<string> classes = generalClassifier.Classes.Select(value => value.Name);
            if (!options.UseGeneralClassifierOnly)
                classes = package.GetModel(targetClassifierId).Classes.Select(value => value.Name).Concat(classes);
            // The full pipeline records every package model hash, while general-only mode starts
            // empty. The default general entry is removed and the one actually used is added, so a
            // substituted classifier replaces that entry rather than joining it.
            Dictionary<string, string> versions = options.UseGeneralClassifierOnly
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : package.Models.ToDictionary(item => item.Key, item => item.Value.Sha256, StringComparer.Ordinal);
            versions.Remove("general-cls-v77-onnx-dynamic");
            versions[generalClassifier.ArtifactId] = generalClassifier.Sha256;
            versions["package_manifest"] = package.PayloadManifestSha256;
            // The OpenCV detector is recorded by algorithm name. An ONNX detector is added only in
            // general-only mode, because the full pipeline already listed every package model.
            if (detector is OpenCvCardDetector activeDetector)
                versions["card_detector_algorithm"] = activeDetector.ActiveAlgorithm;
            else if (options.UseGeneralClassifierOnly)
                versions[detectorId] = package.GetModel(detectorId).Sha256;
            var result = new WindowsFrameRecognizer(
                detector,
                targetClassifier,
                blockedClassifier,
                ocr,
                classes,
                versions,
                options,
                ocrNormalizer,
                provider);
            detector = null;
            targetClassifier = null;
            blockedClassifier = null;
            ocr = null;
            return result;
        }
        catch
        {
            Dispose(ocr);
            Dispose(blockedClassifier);
            Dispose(targetClassifier);
            Dispose(detector);
            throw;
        }
    }

    /// <summary>
    /// Loads the package from in-memory files and builds with the named general classifier; the
    /// package is disposed once construction returns or throws.
    /// </summary>
    public static WindowsFrameRecognizer CreateFromDecryptedPackage(
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>> decryptedFiles,
        string generalClassifierArtifactId,
        InferenceProvider provider = InferenceProvider.DirectML,
        FrameRecognitionOptions? options = null,
        IItemOcrNormalizer? ocrNormalizer = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(generalClassifierArtifactId);
        using VerifiedModelPackage package = InMemoryModelPackageLoader.Load(decryptedFiles);
        VerifiedModelArtifact generalClassifier = package.GetModel(generalClassifierArtifactId);
        return Create(package, provider, options, ocrNormalizer, generalClassifier);
    }

    /// <summary>
    /// Runs the whole frame under the lock. Classifications are reused from the cache, a rotating
    /// subset of uncached crops is classified, and each classified item is arbitrated from target,
    /// general and OCR evidence. Missing title or quantity OCR becomes background work whose
    /// results appear on later frames. A label may therefore start unverified or without a quantity
    /// and fill in over following calls.
    /// </summary>
    public LabelFrame Recognize(CapturedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (frame.PixelFormat != CapturePixelFormat.Bgra8 || frame.Pixels.IsEmpty)
                throw new ArgumentException("识别器只接受仍在有效期内的 BGRA8 帧。", nameof(frame));
            long start = Stopwatch.GetTimestamp();
            // crops[i] pairs with items[i] throughout both recognition paths; every per-item
            // lookup below relies on that index alignment.
            var (boxes, ownership, localCrops) = frameInputs.Prepare(
                frame,
                detector,
                options.ReuseUnchangedFrameGeometry);
            IReadOnlyList<YoloDetection> ui = boxes;
            SceneOwnershipResult selfOwnership = ownership;
            BgraImage[] crops = localCrops;
            var items = selfOwnership.Items;
            var itemBounds = items.Select((c, i) => (c.Region.Id, new ItemBounds(
                    c.Candidate.Detection.Bounds.Left,
                    c.Candidate.Detection.Bounds.Top,
                    c.Candidate.Detection.Bounds.Width,
                    c.Candidate.Detection.Bounds.Height), crops[i])).ToArray();
            // Joins target id, frame size and scene id, for example "7:1920x1080:S", so
            // observations are grouped per target window size and scene.
            string inventorySurface = $"{frame.TargetId}:{frame.Width}x{frame.Height}:{selfOwnership.SceneId}";
            ItemObservationKey[] keys = classificationObservations.Observe(inventorySurface, itemBounds, null);
            if (options.UseGeneralClassifierOnly)
                return RecognizeGeneralOnly(
                    frame,
                    start,
                    ui,
                    selfOwnership,
                    items,
                    crops,
                    keys,
                    inventorySurface);
            // Uses the same item bounds and the classification tracker's relocations, so local
            // keys follow the same item moves.
            ItemObservationKey[] localKeys = localObservations.Observe(
                inventorySurface,
                itemBounds,
                classificationObservations.Relocations);
            var relocatedLocal = new List<(ItemObservationKey Key, LocalItemEvidence Evidence)>();
            var relocatedClassifications = new List<(ItemObservationKey Key, ClassificationEvidence Evidence)>();
            // Evidence cached under each relocation's value key is collected here and later
            // re-committed under its key.
            foreach (var pair in classificationObservations.Relocations)
            {
                ItemObservationKey previous = pair.Key;
                ItemObservationKey current = pair.Value;
                if (classificationCache.TryGet(current, out ClassificationEvidence? movedClassification))
                    relocatedClassifications.Add((previous, movedClassification));
            }
            // Local keys become composites of the form classificationDigest:localDigest, so OCR
            // evidence is reused only when both digests match. For a relocated item, the previous
            // composite is rebuilt with this frame's classification digest. Its evidence is
            // carried to the new composite only when it holds no error, so failed readings are
            // retried rather than moved.
            for (int i = 0; i < localKeys.Length; i++)
            {
                if (localObservations.Relocations.TryGetValue(localKeys[i], out ItemObservationKey previous)
                    && localOcrCache.TryGet(previous with { ContentDigest = keys[i].ContentDigest + ":" + previous.ContentDigest }, out var evidence)
                    && evidence.Error is null)
                {
                    ItemObservationKey current = localKeys[i] with { ContentDigest = keys[i].ContentDigest + ":" + localKeys[i].ContentDigest };
                    relocatedLocal.Add((current, evidence));
                }
                localKeys[i] = localKeys[i] with { ContentDigest = keys[i].ContentDigest + ":" + localKeys[i].ContentDigest };
            }
            // The caches and the registered set take this frame's keys before any carried evidence
            // is committed. The commits below therefore target keys in the current set.
            localOcrCache.Observe(localKeys);
            Volatile.Write(ref registeredOcrKeys, localKeys.ToImmutableHashSet());
            classificationCache.Observe(keys);
            foreach (var relocated in relocatedLocal)
            {
                var (key, evidence) = relocated;
                localOcrCache.TryCommit(key, evidence);
            }
            foreach (var relocated in relocatedClassifications)
            {
                var (key, evidence) = relocated;
                classificationCache.TryCommit(key, evidence);
            }
            // Drained only after the caches observe this frame's keys, so title results from a
            // finished batch are committed against the current set. Quantity results are handed on
            // to EnqueueLocalAreaQuantityOcr.
            TimeSpan ocrMs = DrainCompletedLocalOcr(out var completedQuantities);
            candidateBounds = items.Select(i => i.Candidate.Detection.Bounds).ToImmutableArray();
            var detectionMs = Stopwatch.GetElapsedTime(start);
            long classificationStart = Stopwatch.GetTimestamp();
            // Round-robin selection: indices are ordered by their distance past the rotation
            // point. Example: 5 keys, rotation 3, uncached {0,1,4} and a cap of 2. The distances
            // are 2, 3 and 1, so 4 and 0 are picked and the next rotation becomes 1. Math.Max
            // guards the modulo when there are no keys.
            int[] uncached = Enumerable.Range(0, keys.Length).Where(i => !classificationCache.TryGet(keys[i], out _)).ToArray();
            int rotation = nextClassificationIndex % Math.Max(keys.Length, 1);
            int[] selected = uncached
                .OrderBy(i => (i - rotation + keys.Length) % keys.Length)
                .Take(options.MaximumNewClassificationsPerFrame)
                .ToArray();
            // Both classifiers run on the same crops and must each return one list per crop.
            // Otherwise the frame throws before anything is cached.
            if (selected.Length > 0)
            {
                var selectedCrops = selected.Select(i => crops[i]).ToArray();
                var target = targetClassifier!.Classify(selectedCrops);
                var general = generalClassifier.Classify(selectedCrops);
                if (target.Count != selected.Length || general.Count != selected.Length)
                    throw new InvalidOperationException("分类结果数量与当前物品数量不一致。");
                for (int i = 0; i < selected.Length; i++)
                    classificationCache.TryCommit(
                        keys[selected[i]],
                        new(target[i].ToArray(), general[i].ToArray()));
                nextClassificationIndex = selected[^1] + 1;
            }
            int pendingClassificationItems = uncached.Length - selected.Length;
            var classificationMs = Stopwatch.GetElapsedTime(classificationStart);
            var labels = new List<Core.Label>();
            var recognition = ImmutableArray.CreateBuilder<CandidateRecognitionEvidence>(items.Length);
            var localWork = new List<LocalOcrWork>();
            var registeredHighAreaKeys = new List<ItemObservationKey>();
            var localAreaCandidates = new List<(int ItemIndex, int LabelIndex, string Region, ItemBounds Bounds, BgraImage Crop)>();
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                var candidate = item.Candidate;
                // Items without a cached classification are reported as unverified with reason
                // classification_pending. They get no label, OCR work or quantity, and rotation
                // picks them up on later frames.
                if (!classificationCache.TryGet(keys[i], out var classification))
                {
                    recognition.Add(new CandidateRecognitionEvidence(
                        i,
                        candidate.Detection.Bounds,
                        candidate.Generation.Origin,
                        new CandidateClassifierEvidence(null, 0, 0, 0),
                        new CandidateClassifierEvidence(null, 0, 0, 0),
                        false,
                        0,
                        null,
                        null,
                        CandidateRejectionReason.CurrentIdentityUnverified,
                        candidate.Generation.CandidateId,
                        candidate.Generation.PhysicalItemId)
                    {
                        DecisionReason = "classification_pending",
                        RegionId = item.Region.Id
                    });
                    DiagnosticSink?.Invoke(new CandidateRecognitionTrace(
                        i,
                        candidate.Detection.Bounds,
                        candidate.Generation.Origin,
                        [],
                        [],
                        ImmutableArray<OcrTextLine>.Empty,
                        ImmutableArray<OcrTextLine>.Empty,
                        false,
                        null,
                        null,
                        null,
                        candidate.Generation.CandidateId,
                        candidate.Generation.PhysicalItemId));
                    continue;
                }
                var target = classification!.Target;
                var general = classification.General;
                // Lines come only from the cache; a crop whose OCR has not finished is arbitrated
                // on classifier evidence alone for this frame.
                bool hasLocalOcr = localOcrCache.TryGet(localKeys[i], out var local);
                IReadOnlyList<OcrTextLine> lines = hasLocalOcr ? local!.Lines : Array.Empty<OcrTextLine>();
                // Non-null here because the full pipeline requires OCR, and the constructor then
                // always sets a normalizer.
                var normalizer = ocrNormalizer!;
                var ocrCandidate = normalizer.Normalize(crops[i], lines);
                // The caliber key is only used when ammunition identity is resolved through OCR
                // text rather than as an ordinary item.
                string? caliberKey = options.TreatAmmunitionIdentityAsOrdinaryItem ? null : normalizer.GetAmmoCaliberKey(lines);
                var decision = arbitrator.Decide(lines, target, general, ocrCandidate, caliberKey, false, item.Region.Kind, candidate.Generation.IsMultiCell);
                var best = decision.Candidate;
                var rejection = CandidateRejectionReason.None;
                bool isAmmo = best is not null && ItemDefinitionCatalog.Default.IsAmmunition(best.Name);
                bool ammoCandidate = isAmmo || general.FirstOrDefault() is { } top && normalizer.IsAmmoCandidate(top.Name);
                // The ordinary-ammunition option is passed as ammoIdentityOcrAvailable, which
                // disables the ammunition branch of the ambiguity test.
                bool ambiguous = IsAmbiguousOneByTwoMigration(best, candidate.Generation, item.Region.Kind, options.TreatAmmunitionIdentityAsOrdinaryItem);
                // Confirmed when the OCR-normalized name equals the decision, or when the decided
                // ammunition matches the caliber read from text. An ambiguous identity without
                // such confirmation is withdrawn.
                bool confirmedByOcr = (ocrCandidate is not null && best?.Name == ocrCandidate.Name)
                    || (isAmmo && caliberKey is not null && best is not null && MacV77OcrNormalizer.IsAmmunition(best.Name, caliberKey));
                if (ambiguous && !confirmedByOcr)
                {
                    best = null;
                    rejection = CandidateRejectionReason.CurrentIdentityUnverified;
                }
                // Items that need title OCR are recorded so that readiness and the page diagnostic
                // wait on their OCR.
                bool needsTitleOcr = ambiguous
                    || best is null
                    || (!options.TreatAmmunitionIdentityAsOrdinaryItem && normalizer.NeedsLocalizedOcr(target, general, lines));
                if (needsTitleOcr)
                    registeredHighAreaKeys.Add(localKeys[i]);
                // Three attempts is the retry cap. The batch sets RetryNotBefore to 50 ms after a
                // completed read and 500 ms after a failure, and an entry with zero attempts and
                // zero timestamp is due at once.
                bool retryDue = hasLocalOcr && local!.Attempts < 3 && Stopwatch.GetTimestamp() >= local.RetryNotBefore;
                bool titleQuantity = UsesTitleCoupledQuantities && isAmmo;
                bool needsQuantity = titleQuantity && (!hasLocalOcr || (local!.Quantity is null && retryDue));
                // First attempt for items with no OCR evidence yet; a zero title budget disables
                // both title and title-coupled quantity work.
                if (!hasLocalOcr && (needsTitleOcr || needsQuantity) && options.LocalizedTitleOcrBudget > 0)
                {
                    localWork.Add(new LocalOcrWork(localKeys[i], crops[i], 1, ammoCandidate, needsTitleOcr, lines, false));
                }
                else if (hasLocalOcr && retryDue && options.LocalizedTitleOcrBudget > 0
                    && ((needsTitleOcr && local!.Error is not null) || (titleQuantity && local!.Quantity is null)))
                {
                    localWork.Add(new LocalOcrWork(
                        localKeys[i],
                        crops[i],
                        local.Attempts + 1,
                        ammoCandidate,
                        needsTitleOcr && local.Error is not null,
                        lines,
                        false));
                }
                // Arbitration that yields nothing without an explicit rejection is reported as not
                // meeting the thresholds.
                if (best is null && rejection == CandidateRejectionReason.None)
                    rejection = CandidateRejectionReason.NoEvidenceMetFrozenThresholds;
                // ClassificationReused is true for every item not classified in this frame.
                // StackQuantity is filled here only in title-coupled mode; independent quantities
                // are written later by index.
                recognition.Add(new CandidateRecognitionEvidence(
                    i,
                    candidate.Detection.Bounds,
                    candidate.Generation.Origin,
                    ToEvidence(target),
                    ToEvidence(general),
                    lines.Count > 0,
                    lines.Select(line => line.Confidence).DefaultIfEmpty(0f).Max(),
                    ocrCandidate,
                    best,
                    rejection,
                    candidate.Generation.CandidateId,
                    candidate.Generation.PhysicalItemId)
                {
                    DecisionReason = rejection == CandidateRejectionReason.CurrentIdentityUnverified
                        ? "current_identity_unverified"
                        : decision.Reason,
                    RegionId = item.Region.Id,
                    ClassificationReused = !selected.Contains(i),
                    HasCompletedLocalizedOcr = hasLocalOcr,
                    StackQuantity = UsesTitleCoupledQuantities && hasLocalOcr ? local!.Quantity : null
                });
                DiagnosticSink?.Invoke(new CandidateRecognitionTrace(
                    i,
                    candidate.Detection.Bounds,
                    candidate.Generation.Origin,
                    ImmutableArray.ToImmutableArray(target),
                    ImmutableArray.ToImmutableArray(general),
                    ImmutableArray<OcrTextLine>.Empty,
                    ImmutableArray.ToImmutableArray(lines),
                    hasLocalOcr,
                    null,
                    ocrCandidate,
                    best,
                    candidate.Generation.CandidateId,
                    candidate.Generation.PhysicalItemId));
                // UsesUnitPrice marks Round-priced items, and title-coupled quantities attach only
                // to those. An item missing from the catalog gets no stable id, area or quantity.
                if (best is not null)
                {
                    ItemDefinitionCatalog.Default.TryGet(best.Name, out var best_definition);
                    var bounds = candidate.Detection.Bounds;
                    labels.Add(new Core.Label(
                        best.Name,
                        new LabelBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height),
                        null,
                        best.Confidence,
                        best.Source.ToString(),
                        IsUncertain: best.Confidence < arbitrator.ConfidentDisplayThreshold,
                        StableItemId: best_definition?.StableItemId,
                        PhysicalItemId: candidate.Generation.PhysicalItemId,
                        UsesUnitPrice: best_definition?.PricingUnit == ItemPricingUnit.Round,
                        OccupiedCells: AreaOf(best_definition),
                        StackQuantity: UsesTitleCoupledQuantities && best_definition?.PricingUnit == ItemPricingUnit.Round && hasLocalOcr ? local!.Quantity : null));
                    // The region string keys quantity observations by item identity, "id:" plus
                    // the stable id or else "name:" plus the name. The label index is stored so
                    // its quantity can be patched afterwards.
                    if (UsesIndependentQuantities
                        && best_definition?.PricingUnit == ItemPricingUnit.Round)
                    {
                        localAreaCandidates.Add((
                            i,
                            labels.Count - 1,
                            best_definition.StableItemId is { } stableId ? "id:" + stableId : "name:" + best.Name,
                            new ItemBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height),
                            crops[i]));
                    }
                }
            }
            // Fills StackQuantity on the labels and evidence just built, using stored indices, and
            // returns quantity-only work, which is placed at the front of the list.
            ItemObservationKey[] registeredLocalAreaKeys = EnqueueLocalAreaQuantityOcr(
                inventorySurface,
                localAreaCandidates,
                labels,
                recognition,
                completedQuantities,
                out var localAreaWork);
            localWork.InsertRange(0, localAreaWork);
            ScheduleLocalOcr(localWork);
            // Reports the first OCR error among title-needing items and then among quantity items,
            // overriding any batch error set during the drain.
            pageOcrDiagnostic = registeredHighAreaKeys
                .Select(LocalOcrError)
                .Concat(registeredLocalAreaKeys.Select(QuantityError))
                .FirstOrDefault(value => value is not null);
            // Readiness needs items present, every item classified, no batch running, title OCR
            // finished without error for every item that needed it, and quantities confirmed
            // unless their budget is zero.
            currentPageOcrReady = items.Length > 0 && pendingClassificationItems == 0
                && quantityTask is null
                && registeredHighAreaKeys.All(HasCompletedLocalOcr)
                && (options.StackQuantityOcrBudget == 0 || registeredLocalAreaKeys.All(HasConfirmedStackQuantity));
            evidence = new FrameRecognitionEvidence(
                frame.FrameId,
                recognition.MoveToImmutable(),
                items.Select(i => i.Candidate.Generation).ToImmutableArray())
            {
                UiDetections = ui.ToImmutableArray(),
                CardDetectorAlgorithm = (detector as OpenCvCardDetector)?.ActiveAlgorithm ?? "yolo-ui",
                OpenCvDiagnostics = (detector as OpenCvCardDetector)?.LastResult?.Diagnostics,
                OpenCvRecoveryDiagnostics = (detector as OpenCvCardDetector)?.LastRecovery,
                SceneId = selfOwnership.SceneId,
                OwnershipRejections = selfOwnership.Rejections,
                OwnershipProposals = selfOwnership.Proposals,
                OcrDiagnostic = pageOcrDiagnostic,
                SemanticCatalogVersion = ItemDefinitionCatalog.Default.Version
            };
            // PendingOcrItems counts all queued work, including items that the per-batch budgets
            // left out of the scheduled batch.
            statistics = new FrameRecognitionStatistics(ui.Count, items.Length, labels.Count, labels.Count(l => l.IsUncertain), detectionMs, classificationMs, ocrMs, Stopwatch.GetElapsedTime(start))
            {
                ClassifiedItems = selected.Length,
                ReusedClassifications = keys.Length - uncached.Length,
                PendingClassificationItems = pendingClassificationItems,
                RelocatedClassifications = relocatedClassifications.Count,
                RelocatedOcrItems = relocatedLocal.Count,
                PendingOcrItems = localWork.Count
            };
            return new LabelFrame(
                frame.FrameId,
                frame.Timestamp,
                frame.TargetId,
                new Viewport(0, 0, frame.Width, frame.Height),
                labels,
                modelVersions);
        }
    }

    /// <summary>
    /// Runs on the thread pool without the lock, and work for items no longer registered is dropped
    /// up front. Quantity-only crops are read in one batch and enqueued right away, so the next
    /// frame can use them while title OCR still runs. The returned error is the title error or else
    /// the quantity error, and Elapsed covers both phases.
    /// </summary>
    private LocalOcrBatch RunLocalOcrBatch(IReadOnlyList<LocalOcrWork> candidates)
    {
        long started = Stopwatch.GetTimestamp();
        var work = candidates.Where(candidate => !candidate.QuantityOnly && IsRegistered(candidate)).ToArray();
        var quantityWork = candidates.Where(candidate => candidate.QuantityOnly && IsRegistered(candidate)).ToArray();
        var completed = new List<(ItemObservationKey, QuantityEvidence)>();
        string? quantityError = null;
        if (quantityWork.Length > 0)
        {
            try
            {
                var quantities = ocrNormalizer!.RecognizeStackQuantitiesBatch(ocr!, quantityWork.Select(candidate => candidate.Crop).ToArray());
                // A length mismatch is treated like an OCR failure by the catch below, giving
                // every quantity item an error entry.
                if (quantities.Count != quantityWork.Length)
                    throw new InvalidOperationException("数量 OCR 批次长度不一致。");
                // One twentieth of the Stopwatch frequency is 50 ms. A successful read that found
                // no quantity can therefore be retried soon.
                long retryAt = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 20;
                for (int i = 0; i < quantityWork.Length; i++)
                    completed.Add((quantityWork[i].Key, new QuantityEvidence(quantities[i], null, quantityWork[i].Attempt, retryAt)));
            }
            catch (Exception exception)
            {
                // Only the exception type name is kept as the error. Retries wait half a second.
                quantityError = exception.GetType().Name;
                long retryAt = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2;
                completed.AddRange(quantityWork.Select(candidate => (candidate.Key, new QuantityEvidence(null, quantityError, candidate.Attempt, retryAt))));
            }
        }
        foreach (var item in completed)
            completedQuantities.Enqueue(item);
        var batch = work.Length > 0 ? RecognizeLocalItems(work) : new LocalOcrBatch([], null, TimeSpan.Zero);
        return batch with { Error = batch.Error ?? quantityError, Elapsed = Stopwatch.GetElapsedTime(started) };
    }

    /// <summary>
    /// Produces one evidence entry per candidate. Title OCR runs in one batch on the registered
    /// items that need it. At most one item still unresolved gets a slower detection-based pass,
    /// and the others are deferred. Title-coupled quantities are then read for ammunition. Any
    /// exception turns the whole batch into error entries with a half-second retry delay.
    /// </summary>
    private LocalOcrBatch RecognizeLocalItems(IReadOnlyList<LocalOcrWork> candidates)
    {
        long started = Stopwatch.GetTimestamp();
        try
        {
            var normalizer = ocrNormalizer ?? throw new InvalidOperationException("局部 OCR 归一化器未初始化。");
            var crops = candidates.Select(candidate => candidate.Crop).ToArray();
            // Starts from the cached lines, so a quantity-only retry keeps the title text from
            // earlier attempts.
            var effectiveLines = candidates
                .Select(candidate => candidate.ExistingLines.ToList())
                .ToArray();
            int[] targetedIndices = Enumerable.Range(0, candidates.Count)
                .Where(index => candidates[index].NeedsTitleOcr && IsRegistered(candidates[index]))
                .ToArray();
            bool reuseLocalizedBatch = false;
            if (targetedIndices.Length > 0)
            {
                var targeted = targetedIndices.Select(index => crops[index]).ToArray();
                var localized = normalizer.RecognizeLocalizedBatch(ocr!, targeted);
                if (localized.Count != targetedIndices.Length)
                    throw new InvalidOperationException("标题 OCR 批次长度不一致。");
                // Decides whether the detection pass below can build on the lines just read
                // instead of starting from the crop alone.
                reuseLocalizedBatch = normalizer.CanReuseLocalizedBatchForDetection(targeted);
                for (int i = 0; i < targetedIndices.Length; i++)
                    effectiveLines[targetedIndices[i]] = localized[i].ToList();
            }
            // Unresolved means that normalizing the new lines still yields no candidate.
            // Ammunition candidates are left out unless ammunition is treated as an ordinary item.
            var unresolved = targetedIndices
                .Where(index => IsRegistered(candidates[index])
                    && (options.TreatAmmunitionIdentityAsOrdinaryItem || !candidates[index].AmmoCandidate)
                    && normalizer.Normalize(crops[index], effectiveLines[index]) is null)
                .ToArray();
            // Only the first unresolved item per batch gets the detection-based pass. Its new
            // lines are merged with the old ones and deduplicated by text key, keeping the most
            // confident line. Example: lines with the same key at 0.6 and 0.9 leave only the 0.9
            // line.
            foreach (int index in unresolved.Take(1))
            {
                if (IsRegistered(candidates[index]))
                    effectiveLines[index] = effectiveLines[index]
                        .Concat(reuseLocalizedBatch
                            ? normalizer.RecognizeLocalizedWithDetection(ocr!, crops[index], effectiveLines[index])
                            : normalizer.RecognizeLocalizedWithDetection(ocr!, crops[index]))
                        .GroupBy(line => CatalogTextResolver.TextKey(line.Text), StringComparer.Ordinal)
                        .Select(group => group.OrderByDescending(line => line.Confidence).First())
                        .ToList();
            }
            // The remaining unresolved items wait for a later batch, one per batch.
            var deferred = unresolved.Skip(1).ToHashSet();
            // Quantities are read here only in title-coupled mode, for ammunition candidates or
            // items whose lines normalize to ammunition. Deferred items are skipped.
            var quantityIndices = Enumerable.Range(0, candidates.Count)
                .Where(index =>
                {
                    if (!IsRegistered(candidates[index]) || !UsesTitleCoupledQuantities)
                        return false;
                    if (candidates[index].AmmoCandidate)
                        return true;
                    var candidate = normalizer.Normalize(crops[index], effectiveLines[index]);
                    return candidate is not null && ItemDefinitionCatalog.Default.IsAmmunition(candidate.Name);
                })
                .Where(index => !deferred.Contains(index))
                .ToArray();
            var quantities = quantityIndices.Length == 0
                ? Array.Empty<int?>()
                : normalizer.RecognizeStackQuantitiesBatch(
                    ocr!,
                    quantityIndices.Select(index => crops[index]).ToArray());
            if (quantities.Count != quantityIndices.Length)
                throw new InvalidOperationException("数量 OCR 批次长度不一致。");
            var byIndex = quantityIndices
                .Select((index, position) => (index, quantities[position]))
                .ToDictionary(value => value.index, value => value.Item2);
            long retryAt = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 20;
            // Deferred items keep their lines, take the deferral error and get an attempt count
            // one lower, floored at zero, so the postponement does not use up a retry. Other items
            // carry their quantity. When no quantity was read, Attempts and RetryNotBefore are
            // zero.
            var results = candidates.Select((candidate, index) => (candidate.Key,
                deferred.Contains(index)
                    ? new LocalItemEvidence(
                        effectiveLines[index].ToArray(),
                        null,
                        OcrRegionDeferredReason,
                        Math.Max(0, candidate.Attempt - 1),
                        retryAt)
                    : new LocalItemEvidence(
                        effectiveLines[index].ToArray(),
                        byIndex.GetValueOrDefault(index),
                        Error: null,
                        byIndex.ContainsKey(index) ? candidate.Attempt : 0,
                        byIndex.ContainsKey(index) ? retryAt : 0)))
                .ToArray();
            return new LocalOcrBatch(results, null, Stopwatch.GetElapsedTime(started));
        }
        catch (Exception error)
        {
            long retryAt = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2;
            return new LocalOcrBatch(
                candidates.Select(candidate => (candidate.Key, new LocalItemEvidence(
                    [],
                    null,
                    error.GetType().Name,
                    candidate.Attempt,
                    retryAt))).ToArray(),
                error.GetType().Name,
                Stopwatch.GetElapsedTime(started));
        }
    }

    /// <summary>
    /// Checks the key set for the kind of work, read fresh on each call so the latest frame's set
    /// is used.
    /// </summary>
    private bool IsRegistered(LocalOcrWork candidate)
        => (candidate.QuantityOnly
            ? Volatile.Read(ref registeredQuantityKeys)
            : Volatile.Read(ref registeredOcrKeys)).Contains(candidate.Key);

    /// <summary>
    /// Always empties the quantity queue, even while a batch is still running. A finished task is
    /// collected and cleared, and the queue is drained again to catch quantities enqueued after the
    /// first pass. Title results are committed only if no reset happened since the batch started;
    /// otherwise zero elapsed time is reported.
    /// </summary>
    private TimeSpan DrainCompletedLocalOcr(out IReadOnlyList<(ItemObservationKey Key, QuantityEvidence Evidence)> quantities)
    {
        var drainedQuantities = new List<(ItemObservationKey Key, QuantityEvidence Evidence)>();
        while (completedQuantities.TryDequeue(out var item)) drainedQuantities.Add(item);
        quantities = drainedQuantities;
        Task<LocalOcrBatch>? task = quantityTask;
        if (task is not { IsCompleted: true })
            return TimeSpan.Zero;
        var batch = task.GetAwaiter().GetResult();
        quantityTask = null;
        while (completedQuantities.TryDequeue(out var item)) drainedQuantities.Add(item);
        if (quantityGeneration != pageGeneration)
            return TimeSpan.Zero;
        pageOcrDiagnostic = batch.Error;
        foreach (var (key, evidence) in batch.Items)
            localOcrCache.TryCommit(key, evidence);
        return batch.Elapsed;
    }

    /// <summary>
    /// Bumps the generation so an in-flight batch loses its title results. It then clears caches,
    /// trackers and last-frame outputs and rewinds the rotation. The running task is neither
    /// awaited nor cleared, so no new batch starts until a later frame collects it.
    /// </summary>
    public void ResetPageContext()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            pageGeneration++;
            frameInputs.Clear();
            nextClassificationIndex = 0;
            Volatile.Write(ref registeredOcrKeys, ImmutableHashSet<ItemObservationKey>.Empty);
            Volatile.Write(ref registeredQuantityKeys, ImmutableHashSet<ItemObservationKey>.Empty);
            localOcrCache.Clear();
            classificationCache.Clear();
            quantityCache.Clear();
            completedQuantities.Clear();
            quantityObservations.Clear();
            classificationObservations.Clear();
            localObservations.Clear();
            (generalClassifier as OrtItemClassifier)?.ReleaseInputBuffers();
            (targetClassifier as OrtItemClassifier)?.ReleaseInputBuffers();
            evidence = null;
            candidateBounds = ImmutableArray<DetectionBounds>.Empty;
            statistics = default;
            currentPageOcrReady = false;
            pageOcrDiagnostic = null;
        }
    }

    /// <summary>
    /// Marks the instance disposed and empties the registered sets, so the background batch fails
    /// its remaining registration checks. It then waits for that batch under the lock, which is
    /// possible because the batch never takes the lock.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            Volatile.Write(ref registeredOcrKeys, ImmutableHashSet<ItemObservationKey>.Empty);
            Volatile.Write(ref registeredQuantityKeys, ImmutableHashSet<ItemObservationKey>.Empty);
            Exception? first = null;
            Task<LocalOcrBatch>? task = quantityTask;
            if (task is not null)
            {
                try { task.GetAwaiter().GetResult(); }
                catch (Exception exception) { first = exception; }
                quantityTask = null;
            }
            localOcrCache.Clear();
            classificationCache.Clear();
            quantityCache.Clear();
            completedQuantities.Clear();
            quantityObservations.Clear();
            classificationObservations.Clear();
            localObservations.Clear();
            // Each component is disposed even if an earlier one throws; only the first exception
            // is kept and then rethrown with its original stack.
            Dispose(ocr, ref first);
            Dispose(generalClassifier, ref first);
            frameInputs.Clear();
            Dispose(targetClassifier, ref first);
            Dispose(detector, ref first);
            if (first is not null)
                ExceptionDispatchInfo.Capture(first).Throw();
        }
        // Reached only when nothing was rethrown.
        GC.SuppressFinalize(this);
    }

    public bool StackQuantityRecognitionEnabled
    {
        get { lock (gate) return stackQuantityRecognitionEnabled; }
    }

    /// <summary>
    /// Returns false when the switch cannot be enabled. That happens with no OCR or normalizer, or
    /// in general-only mode unless both independent quantity evidence and ordinary ammunition
    /// identity are set, because that path reads only independent quantities. It returns true when
    /// the state is unchanged or was switched.
    /// </summary>
    public bool SetStackQuantityRecognitionEnabled(bool enabled)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (enabled && (ocr is null || ocrNormalizer is null
                || (options.UseGeneralClassifierOnly
                    && (!options.IndependentQuantityEvidence
                        || !options.TreatAmmunitionIdentityAsOrdinaryItem))))
                return false;
            if (enabled == stackQuantityRecognitionEnabled)
                return true;
            Volatile.Write(ref stackQuantityRecognitionEnabled, enabled);
            Volatile.Write(ref registeredQuantityKeys, ImmutableHashSet<ItemObservationKey>.Empty);
            quantityCache.Clear();
            completedQuantities.Clear();
            quantityObservations.Clear();
            // In title-coupled configuration quantities live inside local OCR evidence. That
            // evidence is dropped too, and the generation bump discards an in-flight batch.
            // Independent mode keeps title OCR intact.
            if (!options.IndependentQuantityEvidence || !options.TreatAmmunitionIdentityAsOrdinaryItem)
            {
                pageGeneration++;
                Volatile.Write(ref registeredOcrKeys, ImmutableHashSet<ItemObservationKey>.Empty);
                localOcrCache.Clear();
                localObservations.Clear();
            }
            // Strips quantities from the last evidence so readers do not see values from the
            // previous setting.
            if (evidence is not null)
                evidence = evidence with
                {
                    Candidates = evidence.Candidates.Select(candidate => candidate with
                    {
                        StackQuantity = null
                    }).ToImmutableArray()
                };
            currentPageOcrReady = false;
            pageOcrDiagnostic = null;
            return true;
        }
    }

    /// <summary>
    /// Assigns quantity keys to Round-priced labelled items. It carries over successful readings of
    /// relocated items, commits the drained results, and writes the valid quantity into the label
    /// and evidence at the stored indices. It also returns quantity-only work for items that have
    /// no reading yet or whose retry is due.
    /// </summary>
    private ItemObservationKey[] EnqueueLocalAreaQuantityOcr(
        string inventorySurface,
        IReadOnlyList<(int ItemIndex, int LabelIndex, string Region, ItemBounds Bounds, BgraImage Crop)> items,
        List<Core.Label> labels,
        ImmutableArray<CandidateRecognitionEvidence>.Builder recognition,
        IReadOnlyList<(ItemObservationKey Key, QuantityEvidence Evidence)> completed,
        out List<LocalOcrWork> work)
    {
        ItemObservationKey[] keys = quantityObservations.Observe(
            inventorySurface,
            items.Select(item => (item.Region, item.Bounds, item.Crop)).ToArray(),
            classificationObservations.Relocations);
        var relocatedQuantities = new List<(ItemObservationKey Key,
            QuantityEvidence Evidence)>();
        // Only successful readings move with a relocated item; failures stay behind, so the new
        // position is read afresh.
        foreach (var relocation in quantityObservations.Relocations)
        {
            if (quantityCache.TryGet(relocation.Value, out QuantityEvidence? evidence)
                && evidence.Quantity is not null && evidence.Error is null)
                relocatedQuantities.Add((relocation.Key, evidence));
        }
        // This frame's quantity keys are observed and published before carried and drained
        // evidence is committed under them.
        quantityCache.Observe(keys);
        Volatile.Write(ref registeredQuantityKeys, keys.ToImmutableHashSet());
        foreach (var relocated in relocatedQuantities)
            quantityCache.TryCommit(relocated.Key, relocated.Evidence);
        foreach (var item in completed)
            quantityCache.TryCommit(item.Key, item.Evidence);
        work = [];
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            ItemObservationKey key = keys[i];
            bool hasEvidence = quantityCache.TryGet(key, out var evidence);
            // Readings outside 1 to 60 count as no quantity. A read of 0 or 75 is hidden and stays
            // eligible for retry until three attempts are used.
            int? quantity = hasEvidence
                && evidence!.Quantity is >= 1 and <= 60
                && evidence.Error is null
                    ? evidence.Quantity
                    : null;
            // The label shows the tracker's display value for this key, which is derived from the
            // reading. The evidence records only the validated reading itself.
            labels[item.LabelIndex] = labels[item.LabelIndex] with
            {
                StackQuantity = quantityObservations.ResolveDisplayQuantity(key, quantity)
            };
            recognition[item.ItemIndex] = recognition[item.ItemIndex] with
            {
                StackQuantity = quantity
            };
            // A zero quantity budget disables this work. The next attempt number comes from the
            // stored evidence, or is 1 for a first reading.
            if (options.StackQuantityOcrBudget > 0 && (!hasEvidence
                || (quantity is null && evidence!.Attempts < 3
                    && Stopwatch.GetTimestamp() >= evidence.RetryNotBefore)))
            {
                work.Add(new LocalOcrWork(key, item.Crop, hasEvidence ? evidence!.Attempts + 1 : 1,
                    true, false, [], true));
            }
        }
        return keys;
    }

    /// <summary>
    /// Starts one batch only when none is running. Quantity-only work comes first, and each kind is
    /// ordered by fewest attempts and capped by its own budget. Example: quantity work with
    /// attempts 2, 1, 1 and a budget of 2 takes the two first attempts.
    /// </summary>
    private void ScheduleLocalOcr(IReadOnlyList<LocalOcrWork> candidates)
    {
        if (quantityTask is not null || candidates.Count == 0)
            return;
        LocalOcrWork[] batch = candidates.Where(candidate => candidate.QuantityOnly)
            .OrderBy(candidate => candidate.Attempt).Take(options.StackQuantityOcrBudget)
            .Concat(candidates.Where(candidate => !candidate.QuantityOnly)
                .OrderBy(candidate => candidate.Attempt)
                .Take(options.LocalizedTitleOcrBudget))
            .ToArray();
        if (batch.Length == 0)
            return;
        // Generation snapshot that lets the drain discard this batch's title results after a
        // reset.
        quantityGeneration = pageGeneration;
        quantityTask = Task.Run(() => RunLocalOcrBatch(batch));
    }

    /// <summary>
    /// Null when the key has no entry or its entry holds no error.
    /// </summary>
    private string? LocalOcrError(ItemObservationKey key)
    {
        if (!localOcrCache.TryGet(key, out var evidence))
            return null;
        return evidence.Error;
    }

    private string? QuantityError(ItemObservationKey key)
    {
        if (!quantityCache.TryGet(key, out var evidence))
            return null;
        return evidence.Error;
    }

    private bool HasCompletedLocalOcr(ItemObservationKey key)
    {
        return localOcrCache.TryGet(key, out var evidence) && evidence.Error is null;
    }

    /// <summary>
    /// Confirmed once a quantity from 1 to 60 is stored or three attempts are spent, so readiness
    /// does not wait forever on an unreadable stack.
    /// </summary>
    private bool HasConfirmedStackQuantity(ItemObservationKey key)
    {
        if (!quantityCache.TryGet(key, out var evidence))
            return false;
        return evidence.Quantity is >= 1 and <= 60 || evidence.Attempts >= 3;
    }

    /// <summary>
    /// Detector output carries a non-negative class index; negative indices mark grid-supplemented
    /// candidates.
    /// </summary>
    internal static InventoryCandidateOrigin OriginOf(YoloDetection detection) =>
        detection.ClassIndex >= 0
            ? InventoryCandidateOrigin.Detector
            : InventoryCandidateOrigin.SupplementalGrid;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this means (ammunition decided while ammunition OCR is
    /// unavailable) or (a grid-supplemented single-cell candidate in the inventory region).
    /// </summary>
    internal static bool IsAmbiguousOneByTwoMigration(
        ItemRecognitionCandidate? decision,
        CandidateGenerationEvidence candidate,
        InventoryRegionKind region,
        bool ammoIdentityOcrAvailable = false) =>
        !ammoIdentityOcrAvailable
            && decision is not null
            && ItemDefinitionCatalog.Default.IsAmmunition(decision.Name)
        || candidate.Origin == InventoryCandidateOrigin.SupplementalGrid
            && region == InventoryRegionKind.Inventory
            && !candidate.IsMultiCell;

    /// <summary>
    /// Top result, best other confidence and their margin. Example: 0.8 and 0.15 give a margin of
    /// 0.65. A single result has runner-up 0, and an empty list gives an empty entry.
    /// </summary>
    private static CandidateClassifierEvidence ToEvidence(IReadOnlyList<ClassificationResult> values)
    {
        var top = values.FirstOrDefault();
        if (top is null)
            return new(null, 0, 0, 0);
        float runnerUp = values.Skip(1).Select(value => value.Confidence).DefaultIfEmpty(0).Max();
        return new(top.Name, top.Confidence, runnerUp, top.Confidence - runnerUp);
    }

    /// <summary>
    /// Keeps only the first failure so Dispose can continue with the remaining components.
    /// </summary>
    private static void Dispose(IDisposable? value, ref Exception? first)
    {
        try { value?.Dispose(); }
        catch (Exception exception) { first ??= exception; }
    }

    /// <summary>
    /// Swallows failures; used while unwinding a failed construction so the original exception is
    /// rethrown.
    /// </summary>
    private static void Dispose(IDisposable? value)
    {
        try { value?.Dispose(); }
        catch { }
    }

    /// <summary>
    /// General-classifier-only recognition. localKeys are the classification keys, and there is no
    /// target classifier or title OCR. Identity comes from general results alone, and only
    /// independent quantity work is scheduled. The classification cap can adapt to measured
    /// classifier time.
    /// </summary>
    private LabelFrame RecognizeGeneralOnly(
        CapturedFrame frame,
        long start,
        IReadOnlyList<YoloDetection> detections,
        SceneOwnershipResult ownership,
        ImmutableArray<OwnedInventoryItem> items,
        BgraImage[] localCrops,
        ItemObservationKey[] localKeys,
        string inventorySurface)
    {
        // Only quantity work is ever scheduled on this path, so the drained batch carries no title
        // items.
        TimeSpan quantityOcrMs = DrainCompletedLocalOcr(out var completedQuantities);
        var relocatedClassifications = new List<(ItemObservationKey Key, ClassificationEvidence Evidence)>();
        foreach (var relocation in classificationObservations.Relocations)
        {
            if (classificationCache.TryGet(relocation.Value, out ClassificationEvidence? evidence))
                relocatedClassifications.Add((relocation.Key, evidence));
        }
        classificationCache.Observe(localKeys);
        foreach (var relocated in relocatedClassifications)
            classificationCache.TryCommit(relocated.Key, relocated.Evidence);
        candidateBounds = items.Select(item => item.Candidate.Detection.Bounds).ToImmutableArray();
        TimeSpan detectionMs = Stopwatch.GetElapsedTime(start);

        long classificationStart = Stopwatch.GetTimestamp();
        int[] uncached = Enumerable.Range(0, localKeys.Length)
            .Where(index => !classificationCache.TryGet(localKeys[index], out _)).ToArray();
        int rotation = nextClassificationIndex % Math.Max(localKeys.Length, 1);
        // With the adaptive option and an ONNX classifier, the budget chooses a count from the
        // configured maximum and the session's batch size. Otherwise the fixed maximum applies.
        int batchLimit = options.AdaptiveClassificationBudget
            && generalClassifier is OrtItemClassifier scheduled
            ? classificationBudget.TakeCount(options.MaximumNewClassificationsPerFrame, scheduled.SchedulingBatchSize)
            : options.MaximumNewClassificationsPerFrame;
        int[] selected = uncached
            .OrderBy(index => (index - rotation + localKeys.Length) % localKeys.Length)
            .Take(batchLimit)
            .ToArray();
        if (selected.Length > 0)
        {
            var general = generalClassifier.Classify(selected.Select(index => localCrops[index]).ToArray());
            if (general.Count != selected.Length)
                throw new InvalidOperationException("通用分类结果数量与当前物品数量不一致。");
            for (int i = 0; i < selected.Length; i++)
                classificationCache.TryCommit(localKeys[selected[i]], new([], general[i].ToArray()));
            nextClassificationIndex = selected[^1] + 1;
        }
        TimeSpan uiMs = Stopwatch.GetElapsedTime(classificationStart);
        // Recorded every frame, including frames that classified nothing, so the adaptive budget
        // sees the actual cost.
        classificationBudget.Record(selected.Length, uiMs);

        var labels = new List<Core.Label>();
        var recognition = ImmutableArray.CreateBuilder<CandidateRecognitionEvidence>(items.Length);
        var localAreaCandidates = new List<(int ItemIndex, int LabelIndex, string Region, ItemBounds Bounds, BgraImage Crop)>();
        var emptyTargetEvidence = new CandidateClassifierEvidence(null, 0, 0, 0);
        for (int index = 0; index < items.Length; index++)
        {
            var item = items[index];
            var candidate = item.Candidate;
            bool hasClassification = classificationCache.TryGet(localKeys[index], out var classification);
            IReadOnlyList<ClassificationResult> general = hasClassification ? classification!.General : [];
            // Arbitration gets no OCR lines, target results or caliber key. Unclassified items get
            // a pending decision without calling it.
            var decision = hasClassification
                ? arbitrator.Decide([], [], general, null, null, false, item.Region.Kind, candidate.Generation.IsMultiCell)
                : new ItemRecognitionDecision(null, "classification_pending");
            var best = decision.Candidate;
            recognition.Add(new CandidateRecognitionEvidence(
                index,
                candidate.Detection.Bounds,
                candidate.Generation.Origin,
                emptyTargetEvidence,
                ToEvidence(general),
                false,
                0,
                null,
                best,
                best is null ? (hasClassification
                        ? CandidateRejectionReason.NoEvidenceMetFrozenThresholds
                        : CandidateRejectionReason.CurrentIdentityUnverified)
                    : CandidateRejectionReason.None,
                candidate.Generation.CandidateId,
                candidate.Generation.PhysicalItemId)
            {
                DecisionReason = decision.Reason,
                RegionId = item.Region.Id,
                ClassificationReused = hasClassification && !selected.Contains(index)
            });
            DiagnosticSink?.Invoke(new CandidateRecognitionTrace(
                index,
                candidate.Detection.Bounds,
                candidate.Generation.Origin,
                [],
                ImmutableArray.ToImmutableArray(general),
                ImmutableArray<OcrTextLine>.Empty,
                ImmutableArray<OcrTextLine>.Empty,
                false,
                null,
                null,
                best,
                candidate.Generation.CandidateId,
                candidate.Generation.PhysicalItemId));
            if (best is not null)
            {
                ItemDefinitionCatalog.Default.TryGet(best.Name, out var bestDefinition);
                var bounds = candidate.Detection.Bounds;
                // The quantity starts empty and is filled by EnqueueLocalAreaQuantityOcr for
                // Round-priced items.
                labels.Add(new Core.Label(
                    best.Name,
                    new LabelBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height),
                    null,
                    best.Confidence,
                    best.Source.ToString(),
                    IsUncertain: best.Confidence < arbitrator.ConfidentDisplayThreshold,
                    StableItemId: bestDefinition?.StableItemId,
                    PhysicalItemId: candidate.Generation.PhysicalItemId,
                    UsesUnitPrice: bestDefinition?.PricingUnit == ItemPricingUnit.Round,
                    OccupiedCells: AreaOf(bestDefinition),
                    StackQuantity: null));
                if (UsesIndependentQuantities && bestDefinition?.PricingUnit == ItemPricingUnit.Round)
                    localAreaCandidates.Add((
                        index,
                        labels.Count - 1,
                        bestDefinition.StableItemId is { } stableId
                            ? "id:" + stableId
                            : "name:" + best.Name,
                        new ItemBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height),
                        localCrops[index]));
            }
        }
        ItemObservationKey[] areaKeys = EnqueueLocalAreaQuantityOcr(
            inventorySurface,
            localAreaCandidates,
            labels,
            recognition,
            completedQuantities,
            out var localAreaWork);
        ScheduleLocalOcr(localAreaWork);

        int pendingClassificationItems = uncached.Length - selected.Length;
        // Readiness here ignores title OCR: it needs items present, every item classified, no
        // batch running, and confirmed quantities unless their budget is zero.
        currentPageOcrReady = items.Length > 0 && pendingClassificationItems == 0 && quantityTask is null
            && (options.StackQuantityOcrBudget == 0 || areaKeys.All(HasConfirmedStackQuantity));
        pageOcrDiagnostic = areaKeys.Select(QuantityError)
            .FirstOrDefault(value => value is not null);
        evidence = new FrameRecognitionEvidence(
            frame.FrameId,
            recognition.MoveToImmutable(),
            items.Select(item => item.Candidate.Generation).ToImmutableArray())
        {
            UiDetections = detections.ToImmutableArray(),
            CardDetectorAlgorithm = (detector as OpenCvCardDetector)?.ActiveAlgorithm ?? "yolo-ui",
            OpenCvDiagnostics = (detector as OpenCvCardDetector)?.LastResult?.Diagnostics,
            OpenCvRecoveryDiagnostics = (detector as OpenCvCardDetector)?.LastRecovery,
            SceneId = ownership.SceneId,
            OwnershipRejections = ownership.Rejections,
            OwnershipProposals = ownership.Proposals,
            OcrDiagnostic = pageOcrDiagnostic,
            SemanticCatalogVersion = ItemDefinitionCatalog.Default.Version
        };
        // Also reports geometry and crop reuse from the input cache and the classification cap
        // chosen this frame.
        statistics = new FrameRecognitionStatistics(
            detections.Count,
            items.Length,
            labels.Count,
            labels.Count(label => label.IsUncertain),
            detectionMs,
            uiMs,
            quantityOcrMs,
            Stopwatch.GetElapsedTime(start))
        {
            ClassifiedItems = selected.Length,
            ReusedClassifications = localKeys.Length - uncached.Length,
            PendingClassificationItems = pendingClassificationItems,
            RelocatedClassifications = relocatedClassifications.Count,
            PendingOcrItems = localAreaWork.Count,
            ReusedFrameGeometry = frameInputs.ReusedGeometry,
            ReusedItemCrops = frameInputs.ReusedCrops,
            ClassificationBatchLimit = batchLimit
        };
        return new LabelFrame(frame.FrameId, frame.Timestamp, frame.TargetId,
            new Viewport(0, 0, frame.Width, frame.Height), labels, modelVersions);
    }
}
