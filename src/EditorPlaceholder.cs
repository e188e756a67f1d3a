using System.Windows;
using System.Windows.Media.Imaging;

namespace BetterScreenShot;

internal sealed class ScreenshotViewerWindow : Window
{
    internal ScreenshotViewerWindow(TemporaryScreenshot image, BitmapSource source, ScreenshotToastWindow? toast) { }
}
