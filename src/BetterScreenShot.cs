/*
 * Turns image files named on the command line or dropped onto a window into editable screenshots,
 * and shows a small setup progress window. Load decodes the file fully into a frozen bitmap, then
 * re-encodes it as a PNG in a temp folder, so the editor works on a copy while keeping the source
 * path. OpenEditor builds the viewer from that pair, hiding the current toast while the viewer is
 * open and restoring it when the viewer closes or fails to open.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Net.Http;
using System.Text.Json;

namespace BetterScreenShot;

internal static class ImportedImageService
{
    internal static IReadOnlyList<string> SupportedExtensions { get; } =
        Array.AsReadOnly(new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" });

    /// <summary>
    /// Arguments starting with "--" are treated as switches and dropped. The rest are resolved
    /// against the current directory, so "shot.png" run from C:\a becomes C:\a\shot.png.
    /// </summary>
    internal static string[] GetLaunchPaths(string[] args) =>
        args.Where(arg => !arg.StartsWith("--", StringComparison.Ordinal))
            .Select(Path.GetFullPath)
            .ToArray();

    internal static bool TryGetDroppedImage(System.Windows.IDataObject data, out string path)
    {
        path = null!;
        // Accepts only a drop of exactly one file whose extension is in the supported list,
        // compared ignoring case. A ".PNG" file passes, but two files or a ".txt" file return
        // false.
        if (!data.GetDataPresent(System.Windows.DataFormats.FileDrop) ||
            data.GetData(System.Windows.DataFormats.FileDrop) is not string[] { Length: 1 } paths ||
            !SupportedExtensions.Contains(Path.GetExtension(paths[0]), StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        path = paths[0];
        return true;
    }

    internal static ScreenshotViewerWindow OpenEditor(string filePath)
    {
        var (image, source) = Load(filePath);

        try
        {
            var viewer = new ScreenshotViewerWindow(image, source, null);
            ScreenshotToastWindow.HideCurrent();
            viewer.Closed += (_, _) => ScreenshotToastWindow.RestoreCurrent();
            viewer.Show();
            viewer.Activate();
            return viewer;
        }
        catch
        {
            // If building or showing the viewer throws, the Closed handler never runs. So the
            // temporary copy is disposed and the toast restored here before rethrowing.
            image.Dispose();
            ScreenshotToastWindow.RestoreCurrent();
            throw;
        }
    }

    internal static (TemporaryScreenshot Image, BitmapSource Source) Load(string filePath)
    {
        var sourcePath = Path.GetFullPath(filePath);
        BitmapImage source;

        using (var stream = File.OpenRead(sourcePath))
        {
            source = new BitmapImage();
            source.BeginInit();
            // OnLoad reads every pixel during EndInit, so the stream can be closed at the end of
            // the using block without losing the image. Freeze makes the bitmap read-only and
            // usable across threads.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.StreamSource = stream;
            source.EndInit();
            source.Freeze();
        }

        var directory = Path.Combine(Path.GetTempPath(), "BetterScreenShot");
        Directory.CreateDirectory(directory);
        // A fresh GUID per import keeps repeated imports of the same file from overwriting each
        // other's copies.
        var editingPath = Path.Combine(directory, $"import_{Guid.NewGuid():N}.png");

        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var editingFile = File.Create(editingPath))
                encoder.Save(editingFile);

            return (new TemporaryScreenshot(editingPath, sourcePath), source);
        }
        catch
        {
            // If encoding or writing fails, the partly written PNG is removed before the exception
            // propagates.
            ScreenshotFileService.TryDelete(editingPath);
            throw;
        }
    }
}

internal sealed class InstallationWindow : System.Windows.Window
{
    /// <summary>
    /// Kept as a field so SetStatus can replace its text after the window is built.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock status = new()
    {
        Text = "Preparing installation…",
        TextWrapping = System.Windows.TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 12)
    };

    internal InstallationWindow()
    {
        Title = "BetterScreenShot setup";
        Width = 420;
        SizeToContent = System.Windows.SizeToContent.Height;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        ThemeIconService.ApplyViewerTheme(Resources, ThemePreferenceService.CurrentTheme);
        // These lookups follow ApplyViewerTheme, which fills Resources with the theme's brush
        // keys.
        Background = (System.Windows.Media.Brush)Resources["ViewerPageBackgroundBrush"];
        Foreground = (System.Windows.Media.Brush)Resources["ViewerPrimaryTextBrush"];

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"Installing BetterScreenShot {UpdateService.CurrentVersion.ToString(3)}",
            FontSize = 17,
            FontWeight = System.Windows.FontWeights.SemiBold
        });
        panel.Children.Add(status);
        // The bar is indeterminate because nothing reports a numeric progress amount.
        panel.Children.Add(new System.Windows.Controls.ProgressBar
        {
            IsIndeterminate = true,
            Height = 4,
            Foreground = (System.Windows.Media.Brush)Resources["ViewerAccentBrush"]
        });
        Content = panel;
    }

    internal void SetStatus(string text) => status.Text = text;
}
