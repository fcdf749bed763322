/*
 * Runs a classify model through ONNX Runtime sessions on the CPU and DirectML providers with
 * identical synthetic input and counts how often they agree. Batches of 1, 2 and 41 images at
 * 3x128x128 give 44 compared samples. For each sample, the top five class indices from both
 * outputs are compared for first place and full order, and the largest absolute score difference
 * is recorded. The result also reports the provider the DirectML session actually used.
 */
using System.Collections.Immutable;
using BrineVel.Inference.Preprocessing;
using BrineVel.Inference.Runtime;

namespace BrineVel.Inference.ModelPackages;

internal static class GeneralClassifierCompatibilityProbe
{
    public static GeneralClassifierCompatibilityResult VerifyCpuAndDirectMl(
        VerifiedModelArtifact model)
    {
        if (model.Task != ModelTask.Classify)
        {
            throw new ModelPackageException("兼容性探针只接受 classify 模型。");
        }
        var batches = new[] { 1, 2, 41 };
        using var cpu = OrtModelSession.Create(model, InferenceProvider.Cpu);
        using var directMl = OrtModelSession.Create(model, InferenceProvider.DirectML);
        var compared = 0;
        var top1 = 0;
        var top5Order = 0;
        var maxDelta = 0.0;

        foreach (var batch in batches)
        {
            // checked guards the product; the largest batch needs 41 × 3 × 128 × 128 = 2,015,232
            // floats.
            var values = new float[checked(batch * 3 * 128 * 128)];
            for (var i = 0; i < values.Length; i++)
            {
                // Deterministic high-frequency pixels avoid a one-hot input that can make
                // independently maintained operators agree for the wrong reason.
                values[i] = (i % 251) / 250f;
            }
            var input = new ImageTensor(values, batch, 3, 128, 128);
            var cpuOutput = cpu.Run(input);
            var directMlOutput = directMl.Run(input);
            // Both outputs must be exactly [batch, ClassCount] before any indexing by offset.
            if (!cpuOutput.Dimensions.SequenceEqual([batch, model.ClassCount])
                || !directMlOutput.Dimensions.SequenceEqual([batch, model.ClassCount]))
            {
                throw new ModelPackageException($"通用分类器输出形状不是 [batch,{model.ClassCount}]。");
            }
            for (var item = 0; item < batch; item++)
            {
                // Outputs are row-major, so sample item's scores start at item × ClassCount.
                var offset = item * model.ClassCount;
                var cpuOrdered = TopIndices(cpuOutput.Values, offset, model.ClassCount, 5);
                var directOrdered = TopIndices(directMlOutput.Values, offset, model.ClassCount, 5);
                compared++;
                if (cpuOrdered[0] == directOrdered[0])
                {
                    top1++;
                }
                if (cpuOrdered.SequenceEqual(directOrdered))
                {
                    top5Order++;
                }
                for (var index = 0; index < model.ClassCount; index++)
                {
                    maxDelta = Math.Max(
                        maxDelta,
                        Math.Abs((double)cpuOutput.Values[offset + index] - directMlOutput.Values[offset + index]));
                }
            }
        }

        return new GeneralClassifierCompatibilityResult(
            [.. batches],
            compared,
            top1,
            top5Order,
            maxDelta,
            directMl.Status.ActiveProvider);
    }

    /// <summary>
    /// Equal scores are ordered by lower index, which keeps the top-five order deterministic for
    /// both providers.
    /// </summary>
    private static int[] TopIndices(float[] values, int offset, int count, int limit)
    {
        return Enumerable.Range(0, count)
            .OrderByDescending(index => values[offset + index])
            .ThenBy(index => index)
            .Take(limit)
            .ToArray();
    }
}
