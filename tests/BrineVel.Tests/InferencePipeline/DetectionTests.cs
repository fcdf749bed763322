/*
 * Runs the classical vision stages on synthetic BGRA frames drawn by PipelineImages. The card
 * detector finds the cards of a drawn grid, and the header detector recognises a pasted page
 * title. The candidate builder and ownership adapter turn fixed UI detections into item candidates
 * owned by the backpack section. The blank frames check that each detector returns nothing when no
 * structure is drawn.
 */
using System.Runtime.InteropServices;
using BrineVel.Inference.Pipeline;
using BrineVel.Recognition;
using Microsoft.Extensions.Time.Testing;

namespace BrineVel.Tests.InferencePipeline;

public sealed class DetectionTests
{
    [Fact]
    public void CardDetectorFindsEveryCardOfAGridAndNoneInABlankFrame()
    {
        const int width = 1280, height = 720;
        var pixels = PipelineImages.Blank(width, height, 30);
        // Twelve 64 px cards at a 70 px pitch, so neighbouring cards are separated by 6 px of the
        // background grey 30.
        var cards = PipelineImages.Grid(pixels, width, 300, 200, 4, 3, 64, 70);
        using var detector = new OpenCvCardDetector();

        var found = detector.Detect(pixels, width, height, width * 4);

        // Each drawn card must be matched within 3 px on all four edges, and the count check rules
        // out extra or merged boxes.
        Assert.Equal(cards.Count, found.Count);
        foreach (var card in cards)
            Assert.Contains(found, item => Math.Abs(item.Bounds.Left - card.Left) <= 3 && Math.Abs(item.Bounds.Top - card.Top) <= 3
                && Math.Abs(item.Bounds.Right - card.Right) <= 3 && Math.Abs(item.Bounds.Bottom - card.Bottom) <= 3);
        Assert.Empty(detector.Detect(PipelineImages.Blank(width, height, 30), width, height, width * 4));
    }

    [Fact]
    public void HeaderDetectorRecognisesTheRenderedTitleAndRefusesABlankFrame()
    {
        const int width = 1280, height = 720;
        var pixels = PipelineImages.Blank(width, height, 20);
        PipelineImages.Title(pixels, width, "本局收获", 200, 100);
        using var detector = new InventoryPageHeaderDetector(new FakeTimeProvider());

        var match = detector.Detect(PipelineImages.Frame(pixels, width, height));

        Assert.NotNull(match);
        Assert.Equal("本局收获", match.Title);
        // The title was pasted at (200, 100), so the reported box may drift by at most 5 px.
        Assert.InRange(match.Bounds.Left, 195, 205);
        Assert.InRange(match.Bounds.Top, 95, 105);
        // The blank frame goes to a new detector instance instead of the one that just matched.
        using var blankDetector = new InventoryPageHeaderDetector(new FakeTimeProvider());
        Assert.Null(blankDetector.Detect(PipelineImages.Frame(PipelineImages.Blank(width, height, 20), width, height)));
    }

    [Fact]
    public void CandidatesOfTheBackpackAreOwnedByTheBackpackSection()
    {
        // The inventory frame holds a 3 × 2 grid of touching 64 px cards inside the backpack
        // section, plus panel, section and six item_box detections.
        var (pixels, width, height, detections) = PipelineImages.Inventory();

        var candidates = PlayerInventoryCandidateBuilder.Build(pixels, width, height, width * 4, detections);
        var ownership = SceneOwnershipAdapter.Resolve(pixels, width, height, width * 4, detections, candidates);

        Assert.Equal(6, candidates.Count);
        Assert.Equal(6, ownership.Items.Length);
        Assert.All(ownership.Items, item =>
        {
            Assert.Equal("backpack_section:0", item.Region.Id);
            Assert.Equal(InventoryRegionKind.Inventory, item.Region.Kind);
        });
        // Six distinct physical ids show that the adjacent cards are kept as separate items and
        // none of them is merged or repeated.
        Assert.Equal(6, ownership.Items.Select(item => item.Candidate.Generation.PhysicalItemId).Distinct().Count());
    }
}
