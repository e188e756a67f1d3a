using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace BetterScreenShot.Tests;

public sealed class ScrollingStitcherTests
{
    private const int Width = 3, FrameHeight = 10;

    [Fact]
    public void OverlappingFramesJoinWithoutRepeatingRows()
    {
        var stitcher = Stitch(0, 4);

        Assert.Equal(14, stitcher.Height);
        var row = new byte[Width * 4];
        for (int y = 0; y < stitcher.Height; y++)
        {
            stitcher.CopyRow(y, row);
            Assert.Equal(Frame(y, 1), row);
        }
    }

    [Fact]
    public void FrameThatDidNotMoveAddsNothing()
    {
        var stitcher = Stitch(0, 4);

        Assert.False(stitcher.Add(Frame(4, FrameHeight), Width * 4));
        Assert.Equal(14, stitcher.Height);
    }

    [Fact]
    public void RowsThatStayInPlaceAtTheBottomAreKeptOnceBelowTheNewRows()
    {
        var stitcher = new ScrollingStitcher(Width, FrameHeight);
        foreach (var first in new[] { 0, 4 })
        {
            var frame = Frame(first, FrameHeight);
            Array.Fill(frame, (byte)250, Width * 4 * (FrameHeight - 2), Width * 4 * 2);
            Assert.True(stitcher.Add(frame, Width * 4));
        }

        Assert.Equal(14, stitcher.Height);
        var row = new byte[Width * 4];
        stitcher.CopyRow(11, row);
        Assert.Equal(Frame(11, 1), row);
        stitcher.CopyRow(13, row);
        Assert.All(row, value => Assert.Equal(250, value));
    }

    [Fact]
    public void WrittenPngDecodesToTheStitchedPixels()
    {
        var stitcher = Stitch(0, 4);
        using var stream = new MemoryStream();

        PngStreamWriter.Write(stream, stitcher);

        stream.Position = 0;
        using var image = Image.Load<Rgba32>(stream);
        Assert.Equal((Width, 14), (image.Width, image.Height));
        var row = new byte[Width * 4];
        for (int y = 0; y < image.Height; y++)
        {
            stitcher.CopyRow(y, row);
            for (int x = 0; x < Width; x++)
                Assert.Equal(new Rgba32(row[x * 4 + 2], row[x * 4 + 1], row[x * 4], 255), image[x, y]);
        }
    }

    private static ScrollingStitcher Stitch(params int[] firstRows)
    {
        var stitcher = new ScrollingStitcher(Width, FrameHeight);
        foreach (var first in firstRows)
            Assert.True(stitcher.Add(Frame(first, FrameHeight), Width * 4));
        return stitcher;
    }

    /// <summary>
    /// Rows of a tall page from page row first on; each pixel's blue, green and red differ, so a
    /// swapped channel shows.
    /// </summary>
    private static byte[] Frame(int first, int height)
    {
        var pixels = new byte[Width * 4 * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < Width; x++)
                new byte[] { (byte)(first + y), (byte)(x * 10), (byte)(200 - first - y), 255 }.CopyTo(pixels, (y * Width + x) * 4);
        return pixels;
    }
}
