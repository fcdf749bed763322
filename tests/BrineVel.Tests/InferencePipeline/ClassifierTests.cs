using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Pipeline;
using BrineVel.Inference.Runtime;
using BrineVel.Tests.Inference;

namespace BrineVel.Tests.InferencePipeline;

public sealed class ClassifierTests
{
    [Fact]
    public void OrtClassifierReturnsBestClassesFirstForEveryImage()
    {
        const string artifactId = "general-cls-test-onnx-dynamic";
        using var package = InMemoryModelPackageLoader.Load(InferenceTestData.Package(artifactId, InferenceTestData.Classifier(4), 4));
        using var classifier = new OrtItemClassifier(package, artifactId, InferenceProvider.Cpu);
        var images = Enumerable.Range(0, 3).Select(index => new BgraImage(PipelineImages.Blank(40 + index * 10, 30, (byte)(60 * (index + 1))), 40 + index * 10, 30, (40 + index * 10) * 4)).ToArray();

        var results = classifier.Classify(images);

        Assert.Equal(3, results.Count);
        Assert.All(results, list =>
        {
            Assert.Equal(4, list.Count);
            Assert.Equal("物品3", list[0].Name);
            Assert.Equal(list.Select(item => item.Confidence).OrderByDescending(value => value), list.Select(item => item.Confidence));
            Assert.Equal(1f, list.Sum(item => item.Confidence), 3);
        });
    }
}
