/*
 * Shows one capture at a time in the corner of the work area, with buttons to edit, copy, save,
 * delete or dismiss it. A static field tracks the toast showing, which MainWindow hides before a
 * capture and then replaces through ShowCapture or brings back through RestoreCurrent. Whichever
 * closes last disposes the temporary file: the toast's Closed handler when no editor is open,
 * otherwise the editor's Closed handler once the toast has gone. Copy, save and edit reload the
 * full image from the file instead of using the preview.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace BetterScreenShot;

/// <summary>
/// The small window in the bottom-right corner after a capture. It owns the capture's temporary
/// file and deletes it once neither it nor an editor opened from it shows the shot.
/// </summary>
internal sealed partial class ScreenshotToastWindow : Window
{
    private static ScreenshotToastWindow? current;

    private readonly TemporaryScreenshot screenshot;
    private ScreenshotViewerWindow? editor;
    /// <summary>
    /// Lets the editor's Closed handler tell whether the toast is already gone, so it can dispose
    /// the file instead of showing the toast again.
    /// </summary>
    private bool isClosed;

    private ScreenshotToastWindow(TemporaryScreenshot screenshot, BitmapSource preview)
    {
        InitializeComponent();
        this.screenshot = screenshot;
        PreviewImage.Source = preview;
        ApplyTheme();
        var workArea = SystemParameters.WorkArea;
        // 16 units of margin from the right edge of the work area, and from the bottom below.
        Left = workArea.Right - Width - 16;
        // The height is known once SizeToContent has measured, before the first render.
        SizeChanged += (_, e) => Top = workArea.Bottom - e.NewSize.Height - 16;
        ThemePreferenceService.Changed += ThemePreference_Changed;
        Closed += (_, _) =>
        {
            isClosed = true;
            ThemePreferenceService.Changed -= ThemePreference_Changed;
            // Cleared only while this is still the current toast, so closing an older one cannot
            // clear its successor.
            if (current == this) current = null;
            if (editor == null) screenshot.Dispose();
        };
    }

    /// <summary>
    /// Shows a new capture's toast in place of the one showing.
    /// </summary>
    internal static void ShowCapture(string filePath, BitmapSource preview)
    {
        current?.Close();
        // The second argument is null here, unlike recordings, which pass their original path.
        current = new ScreenshotToastWindow(new TemporaryScreenshot(filePath, null), preview);
        current.Show();
    }

    internal static void HideCurrent() => current?.Hide();

    /// <summary>
    /// A toast whose own editor is open stays hidden until that editor closes.
    /// </summary>
    internal static void RestoreCurrent()
    {
        // The pattern also skips the call when no toast exists.
        if (current is { editor: null }) current.Show();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var viewer = new ScreenshotViewerWindow(screenshot, ScreenshotCaptureService.LoadFullImage(screenshot.FilePath), this);
            viewer.Closed += (_, _) =>
            {
                // A new capture taken while the editor was open has already closed this toast, so
                // the file is disposed here; otherwise the toast comes back.
                editor = null;
                if (isClosed)
                    screenshot.Dispose();
                else
                    Show();
            };
            viewer.Show();
            editor = viewer;
            // The toast stays hidden while its editor is open and is shown again from the editor's
            // Closed handler.
            Hide();
            viewer.Activate();
        }
        catch (Exception exception)
        {
            AppDialog.ShowError(this, "Could not open editor", "Check that the screenshot still exists and try again.", exception.Message);
        }
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passing true asks the clipboard to keep the data after the program exits.
            Clipboard.SetDataObject(await ImageClipboardService.CreateDataObjectAsync(ScreenshotCaptureService.LoadFullImage(screenshot.FilePath)), true);
        }
        catch (Exception exception)
        {
            AppDialog.ShowError(this, "Could not copy", "The screenshot could not be put on the clipboard. Try again.", exception.Message);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = ScreenshotFileService.SaveImageAs(ScreenshotCaptureService.LoadFullImage(screenshot.FilePath), this);
            // A null path means the dialog was cancelled, so no message appears.
            if (path != null) AppDialog.ShowSaved(this, path);
        }
        catch (Exception exception)
        {
            AppDialog.ShowError(this, "Could not save", "Check that the folder can be written to and try again.", exception.Message);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Closing is enough: the Closed handler disposes the file when no editor holds it.
        if (AppDialog.ConfirmDelete(this)) Close();
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e) => Close();

    private void ApplyTheme()
    {
        var theme = ThemePreferenceService.CurrentTheme;
        ThemeIconService.ApplyViewerTheme(Resources, theme);
        Icon = ThemeIconService.CreateScanIcon(theme);
    }

    /// <summary>
    /// Marshalled onto the window's dispatcher so the theme is applied on the UI thread.
    /// </summary>
    private void ThemePreference_Changed() => Dispatcher.BeginInvoke(ApplyTheme);
}
