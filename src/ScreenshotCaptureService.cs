/*
 * Writes captures as PNG files in a per-app temp folder and returns each path with a frozen
 * preview. Capture copies a screen rectangle into a 32-bit bitmap, and SaveCapture builds a Bgr32
 * preview from its locked bits before saving. SaveScrollingCapture streams a stitched image to PNG
 * and builds a downscaled preview from its middle rows. Paths come from NewTemporaryFilePath, and
 * a failed write deletes the partial file before rethrowing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SixLabors.ImageSharp.PixelFormats;

namespace BetterScreenShot;

internal static class ScreenshotCaptureService
{
    public static (string FilePath, BitmapSource Preview) Capture(System.Drawing.Rectangle bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(bounds), "Capture dimensions must be positive.");

        // Format32bppRgb stores bytes as B, G, R and an unused byte, the same layout as WPF's
        // Bgr32 used for the preview.
        using var bitmap = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);

        return SaveCapture(bitmap);
    }

    internal static (string FilePath, BitmapSource Preview) SaveCapture(Bitmap bitmap)
    {
        var bits = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        BitmapSource preview;
        try
        {
            // The preview must be created before UnlockBits, because Scan0 points at the pixels
            // only while they are locked.
            preview = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgr32, null,
                bits.Scan0, checked(bits.Stride * bitmap.Height), bits.Stride);
            preview.Freeze();
        }
        finally
        {
            bitmap.UnlockBits(bits);
        }
        return (SaveBitmapToTemporaryFile(bitmap), preview);
    }

    internal static (string FilePath, BitmapSource Preview) SaveScrollingCapture(ScrollingStitcher stitcher)
    {
        string path = NewTemporaryFilePath();
        try
        {
            using (var stream = File.Create(path))
                PngStreamWriter.Write(stream, stitcher);
            return (path, CreateToastPreview(stitcher));
        }
        catch
        {
            ScreenshotFileService.TryDelete(path);
            throw;
        }
    }

    internal static BitmapSource LoadFullImage(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole image during EndInit, so the stream can be closed when the method
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Takes a centred band about 0.52 × width tall and samples it nearest-neighbour into at most
    /// 512×256. Example: 1000×5000 gives a band of 520 rows from top 2240, then width 512 and a
    /// height of 266, capped to 256. The fourth byte stays zero, which Bgr32 ignores.
    /// </summary>
    private static BitmapSource CreateToastPreview(ScrollingStitcher stitcher)
    {
        int sourceHeight = Math.Min(stitcher.Height, Math.Max(1, (int)Math.Ceiling(stitcher.Width * 0.52)));
        int top = (stitcher.Height - sourceHeight) / 2;
        int width = Math.Min(stitcher.Width, 512);
        int height = Math.Max(1, Math.Min(256, (int)Math.Round(sourceHeight * (double)width / stitcher.Width)));
        int stride = width * 4;
        byte[] preview = new byte[stride * height];
        byte[] sourceRow = new byte[stitcher.Width * 4];
        for (int y = 0; y < height; y++)
        {
            // long arithmetic stops y × sourceHeight from overflowing int on very tall stitches.
            stitcher.CopyRow(top + (int)((long)y * sourceHeight / height), sourceRow);
            for (int x = 0; x < width; x++)
            {
                int sourceOffset = (int)((long)x * stitcher.Width / width) * 4;
                int offset = y * stride + x * 4;
                preview[offset] = sourceRow[sourceOffset];
                preview[offset + 1] = sourceRow[sourceOffset + 1];
                preview[offset + 2] = sourceRow[sourceOffset + 2];
            }
        }
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, preview, stride);
        bitmap.Freeze();
        return bitmap;
    }

    private static string SaveBitmapToTemporaryFile(System.Drawing.Bitmap bitmap)
    {
        string filePath = NewTemporaryFilePath();

        try
        {
            bitmap.Save(filePath, ImageFormat.Png);
            return filePath;
        }
        catch
        {
            ScreenshotFileService.TryDelete(filePath);
            throw;
        }
    }

    private static string NewTemporaryFilePath()
    {
        string directory = Path.Combine(Path.GetTempPath(), "BetterScreenShot");
        Directory.CreateDirectory(directory);
        // A GUID follows the second-resolution timestamp so captures in the same second get
        // distinct names.
        return Path.Combine(directory,
            $"screenshot_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{Guid.NewGuid():N}.png");
    }
}
