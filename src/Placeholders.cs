using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BetterScreenShot;

public partial class MainWindow : Window
{
}

internal sealed class ScreenshotToastWindow : Window
{
    internal static void HideCurrent() { }
    internal static void RestoreCurrent() { }
}

internal sealed class ScreenshotViewerWindow : Window
{
    internal ScreenshotViewerWindow(TemporaryScreenshot image, BitmapSource source, ScreenshotToastWindow? toast) { }
}

internal sealed class ScrollingStitcher
{
    public int Width { get; }
    public int Height { get; }
    public void CopyRow(int y, byte[] row) { }
}

internal static class PngStreamWriter
{
    public static void Write(Stream stream, ScrollingStitcher stitcher) { }
}
