namespace BrineVel.Inference.Preprocessing;

/// <summary>Float32 NCHW tensor handed to ONNX Runtime; Data is laid out batch, channel, row, column.</summary>
public sealed class ImageTensor
{
    /// <summary>
    /// Data is kept as the given array, not copied, so later writes by the caller show through.
    /// </summary>
    public ImageTensor(float[] data, int batch, int channels, int height, int width)
    {
        ArgumentNullException.ThrowIfNull(data);
        Data = data;
        Batch = batch;
        Channels = channels;
        Height = height;
        Width = width;
    }

    public float[] Data { get; }

    public int Batch { get; }

    public int Channels { get; }

    public int Height { get; }

    public int Width { get; }

    /// <summary>
    /// A new array is built on each read, so callers cannot change the stored shape.
    /// </summary>
    public int[] Dimensions => [Batch, Channels, Height, Width];

    /// <summary>Concatenates tensors of one channel/height/width shape along the batch axis.</summary>
    public static ImageTensor Stack(IReadOnlyList<ImageTensor> tensors)
    {
        ArgumentNullException.ThrowIfNull(tensors);
        if (tensors.Count == 0)
            throw new ArgumentException("没有可合并的张量。", nameof(tensors));
        var first = tensors[0];
        // Batch sizes may differ. Only channel, height and width must agree.
        if (tensors.Any(tensor => tensor.Channels != first.Channels || tensor.Height != first.Height || tensor.Width != first.Width))
            throw new ArgumentException("合并的张量形状不一致。", nameof(tensors));
        // Batch order follows list order, with each tensor's data copied whole at the running
        // offset.
        var data = new float[tensors.Sum(static tensor => tensor.Data.Length)];
        var offset = 0;
        foreach (var tensor in tensors)
        {
            tensor.Data.CopyTo(data, offset);
            offset += tensor.Data.Length;
        }
        return new ImageTensor(data, tensors.Sum(static tensor => tensor.Batch), first.Channels, first.Height, first.Width);
    }
}
