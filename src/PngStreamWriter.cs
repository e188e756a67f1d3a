using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace BetterScreenShot;

/// <summary>
/// Writes a stitched capture as an 8-bit RGB PNG row by row, so a long capture is never one
/// bitmap. No WPF or System.Drawing here, so the tests run it on Linux.
/// </summary>
internal static class PngStreamWriter
{
    // The compressed rows go out as an IDAT chunk each time this many bytes are waiting.
    private const int ChunkSize = 1 << 16;

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var crc = (uint)n;
        for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        return crc;
    }).ToArray();

    public static void Write(Stream stream, ScrollingStitcher stitcher)
    {
        stream.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, stitcher.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), stitcher.Height);
        // Bit depth 8, colour type 2 (RGB); compression, filter and interlace stay 0.
        header[8] = 8;
        header[9] = 2;
        WriteChunk(stream, "IHDR"u8, header);

        using var compressed = new MemoryStream();
        var bgra = new byte[stitcher.Width * 4];
        // Each row starts with filter type 0 (none).
        var line = new byte[1 + stitcher.Width * 3];
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (int y = 0; y < stitcher.Height; y++)
            {
                stitcher.CopyRow(y, bgra);
                for (int x = 0; x < stitcher.Width; x++)
                {
                    line[1 + x * 3] = bgra[x * 4 + 2];
                    line[2 + x * 3] = bgra[x * 4 + 1];
                    line[3 + x * 3] = bgra[x * 4];
                }
                zlib.Write(line);
                if (compressed.Length < ChunkSize) continue;
                WriteChunk(stream, "IDAT"u8, compressed.GetBuffer().AsSpan(0, (int)compressed.Length));
                compressed.SetLength(0);
            }
        }
        // Closing the zlib stream wrote its end, so something is always left for the last IDAT.
        WriteChunk(stream, "IDAT"u8, compressed.GetBuffer().AsSpan(0, (int)compressed.Length));
        WriteChunk(stream, "IEND"u8, []);
    }

    private static void WriteChunk(Stream stream, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        stream.Write(type);
        stream.Write(data);
        // The CRC covers the type and the data, not the length.
        BinaryPrimitives.WriteUInt32BigEndian(number, ~Crc(Crc(uint.MaxValue, type), data));
        stream.Write(number);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes) crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
