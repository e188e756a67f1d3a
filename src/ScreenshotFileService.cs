using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace BetterScreenShot;

internal static class ScreenshotFileService
{
    private static readonly string TemporaryDirectory = Path.Combine(Path.GetTempPath(), "BetterScreenShot");

    internal static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The clipboard holds a file drop of this copy, since the recording itself is deleted when its
    /// window closes.
    /// </summary>
    internal static string CopyRecordingForClipboard(string path)
    {
        var directory = Path.Combine(TemporaryDirectory, "clipboard", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var copy = Path.Combine(directory, Path.GetFileName(path));
        File.Copy(path, copy);
        return copy;
    }

    internal static void SaveRecordingAs(string path, Window owner)
    {
        var extension = Path.GetExtension(path);
        var dialog = new SaveFileDialog
        {
            FileName = $"Recording {DateTime.Now:yyyy-MM-dd HHmmss}{extension}",
            DefaultExt = extension,
            Filter = $"{extension.TrimStart('.').ToUpperInvariant()} recording|*{extension}"
        };
        if (dialog.ShowDialog(owner) == true) File.Copy(path, dialog.FileName, overwrite: true);
    }

    /// <summary>
    /// Asks for a place and writes the image there: JPEG at the configured quality when the name
    /// ends in .jpg or .jpeg, PNG otherwise. Returns the chosen path, or null when cancelled.
    /// </summary>
    internal static string? SaveImageAs(BitmapSource image, Window owner)
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"Screenshot {DateTime.Now:yyyy-MM-dd HHmmss}.png",
            DefaultExt = ".png",
            Filter = "PNG image|*.png|JPEG image|*.jpg;*.jpeg"
        };
        if (dialog.ShowDialog(owner) != true) return null;
        BitmapEncoder encoder = Path.GetExtension(dialog.FileName).ToLowerInvariant() is ".jpg" or ".jpeg"
            ? new JpegBitmapEncoder { QualityLevel = EditorSettingsService.Current.JpegQuality }
            : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using (var stream = File.Create(dialog.FileName))
            encoder.Save(stream);
        return dialog.FileName;
    }
}
