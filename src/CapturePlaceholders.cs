using System.IO;
using System.Windows;

namespace BetterScreenShot;

public partial class MainWindow : Window
{
}

internal sealed class ScreenshotToastWindow : Window
{
    internal static void HideCurrent() { }
    internal static void RestoreCurrent() { }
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
