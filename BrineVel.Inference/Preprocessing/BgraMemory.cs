using System.Runtime.InteropServices;

namespace BrineVel.Inference.Preprocessing;

public static class BgraMemory
{
    /// <summary>
    /// Returns the array behind the memory when it starts at offset 0 and holds exactly length
    /// bytes, so OpenCV can wrap it without a copy; any other memory is copied.
    /// </summary>
    public static byte[] GetArray(ReadOnlyMemory<byte> memory, int length)
    {
        if (length < 0 || memory.Length < length)
            throw new ArgumentException("BGRA 缓冲区长度不足。", nameof(memory));
        if (MemoryMarshal.TryGetArray(memory, out var segment) && segment.Array is { } array
            && segment.Offset == 0 && array.Length == length)
        {
            return array;
        }
        return memory[..length].ToArray();
    }
}
