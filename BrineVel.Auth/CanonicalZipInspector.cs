using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BrineVel.Auth;

internal sealed record CanonicalZipEntry(string Name);

/// <summary>
/// Reads a package ZIP's central directory on its own, without ZipArchive, so the verifier can
/// compare two readings. Only the plain form is accepted: one disk, no ZIP64, no archive comment,
/// no encryption, every entry stored uncompressed with a plain relative ASCII name, and at least
/// the manifest and signature entries the verifier reads first.
/// </summary>
internal static class CanonicalZipInspector
{
    private const int EndRecordSize = 22, CentralHeaderSize = 46;

    public static IReadOnlyList<CanonicalZipEntry> Inspect(string path, long maximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < EndRecordSize || stream.Length > maximumBytes)
            throw new CryptographicException("Package v1 ZIP 大小无效。");
        var end = new byte[EndRecordSize];
        stream.Position = stream.Length - EndRecordSize;
        stream.ReadExactly(end);
        // The end record must be the last 22 bytes, so the archive carries no comment or trailer.
        if (BinaryPrimitives.ReadUInt32LittleEndian(end) != 0x06054b50 ||
            BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(4)) != 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(6)) != 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(8)) != BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(10)) ||
            BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(20)) != 0)
            throw new CryptographicException("Package v1 ZIP 结束记录无效。");
        int count = BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(10));
        long directorySize = BinaryPrimitives.ReadUInt32LittleEndian(end.AsSpan(12));
        long directoryOffset = BinaryPrimitives.ReadUInt32LittleEndian(end.AsSpan(16));
        // The directory must end exactly where the end record starts; 0xFFFF/0xFFFFFFFF (ZIP64) fail here.
        if (count < 2 || count == 0xFFFF || directoryOffset + directorySize != stream.Length - EndRecordSize)
            throw new CryptographicException("Package v1 ZIP 中央目录无效。");
        var directory = new byte[directorySize];
        stream.Position = directoryOffset;
        stream.ReadExactly(directory);

        var entries = new List<CanonicalZipEntry>(count);
        int position = 0;
        long previousOffset = -1;
        for (var index = 0; index < count; index++)
        {
            if (position + CentralHeaderSize > directory.Length ||
                BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(position)) != 0x02014b50)
                throw new CryptographicException("Package v1 ZIP 中央目录条目无效。");
            var header = directory.AsSpan(position);
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(header[8..]);
            ushort method = BinaryPrimitives.ReadUInt16LittleEndian(header[10..]);
            uint compressed = BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(header[24..]);
            int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(header[28..]);
            int extraLength = BinaryPrimitives.ReadUInt16LittleEndian(header[30..]);
            int commentLength = BinaryPrimitives.ReadUInt16LittleEndian(header[32..]);
            ushort disk = BinaryPrimitives.ReadUInt16LittleEndian(header[34..]);
            long localOffset = BinaryPrimitives.ReadUInt32LittleEndian(header[42..]);
            int next = position + CentralHeaderSize + nameLength + extraLength + commentLength;
            // Bit 0 is encryption; stored (method 0) keeps sizes equal so no entry expands on read.
            if ((flags & 0x0001) != 0 || method != 0 || compressed != size || disk != 0 ||
                nameLength == 0 || commentLength != 0 || next > directory.Length ||
                localOffset <= previousOffset || localOffset >= directoryOffset)
                throw new CryptographicException("Package v1 ZIP 条目不是规范存储格式。");
            var nameBytes = directory.AsSpan(position + CentralHeaderSize, nameLength);
            var name = Encoding.ASCII.GetString(nameBytes);
            if (nameBytes.ContainsAnyExceptInRange((byte)0x21, (byte)0x7e) || name.Contains('\\') || name.Contains(':') ||
                name.StartsWith('/') || name.EndsWith('/') ||
                name.Split('/').Any(static part => part is "" or "." or ".."))
                throw new CryptographicException("Package v1 ZIP 条目路径无效。");
            entries.Add(new CanonicalZipEntry(name));
            previousOffset = localOffset;
            position = next;
        }
        if (position != directory.Length)
            throw new CryptographicException("Package v1 ZIP 中央目录长度不一致。");
        return entries;
    }
}
