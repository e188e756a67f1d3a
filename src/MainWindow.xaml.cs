using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace BetterScreenShot;

/// <summary>
/// The program's window: the capture buttons, the settings, a drop target for images, and the
/// capture shortcuts, which work while it is open.
/// </summary>
internal sealed partial class MainWindow : Window
{
    private const int WmHotKey = 0x0312;
    private const int FullScreenHotKey = 1;
    private const int AreaHotKey = 2;
    // ModifierKeys' values are the MOD_ flags; MOD_NOREPEAT keeps a held shortcut from capturing
    // again and again.
    private const uint ModNoRepeat = 0x4000;
    // Time for hidden windows to leave the screen before it is copied.
    private static readonly TimeSpan HideDelay = TimeSpan.FromMilliseconds(250);

    private enum CaptureKind
    {
        FullScreen,
        Area,
        Scrolling
    }

    private ShortcutRecordingHook? snipHook;
    private bool capturing;

    public MainWindow()
    {
        InitializeComponent();
        ApplyTheme();
        SourceInitialized += (_, _) =>
        {
            ApplyTitleBarTheme();
            HwndSource.FromHwnd(Handle).AddHook(WndProc);
        };
        Loaded += (_, _) =>
        {
            if (RegisterShortcuts() is { } refusal)
                AppDialog.ShowError(this, "Shortcut not available", "Choose another shortcut in Settings.", refusal);
        };
        // After the first showing, showing again after a capture leaves the focus where it was.
        ContentRendered += (_, _) => ShowActivated = false;
        ThemePreferenceService.Changed += ThemePreference_Changed;
        Closed += (_, _) =>
        {
            ThemePreferenceService.Changed -= ThemePreference_Changed;
            UnregisterShortcuts();
        };
    }

    private nint Handle => new WindowInteropHelper(this).Handle;

    /// <summary>
    /// Registers the stored shortcuts again and returns null, or a sentence naming those Windows
    /// refused.
    /// </summary>
    private string? RegisterShortcuts()
    {
        UnregisterShortcuts();
        var settings = EditorSettingsService.CaptureSettings;
        var refused = new List<string>();
        foreach (var (id, shortcut) in new[] { (FullScreenHotKey, settings.FullScreen), (AreaHotKey, settings.Area) })
        {
            if (shortcut.IsEnabled && !RegisterHotKey(Handle, id, (uint)shortcut.Modifiers | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(shortcut.Key)))
                refused.Add(shortcut.DisplayText);
        }
        if (settings.UseWindowsSnipShortcut)
        {
            try
            {
                snipHook = new ShortcutRecordingHook(Dispatcher, _ => Capture(CaptureKind.Area), shortcut => shortcut == CaptureShortcutSettings.WindowsSnip);
            }
            catch (Win32Exception)
            {
                refused.Add(CaptureShortcutSettings.WindowsSnip.DisplayText);
            }
        }
        return refused.Count == 0
            ? null
            : $"Windows refused {string.Join(" and ", refused)}; another program may use {(refused.Count == 1 ? "it" : "them")}.";
    }

    private void UnregisterShortcuts()
    {
        UnregisterHotKey(Handle, FullScreenHotKey);
        UnregisterHotKey(Handle, AreaHotKey);
        snipHook?.Dispose();
        snipHook = null;
    }

    private nint WndProc(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotKey && wParam is FullScreenHotKey or AreaHotKey)
        {
            handled = true;
            Capture(wParam == FullScreenHotKey ? CaptureKind.FullScreen : CaptureKind.Area);
        }
        return 0;
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e) => Capture(CaptureKind.FullScreen);

    private void Area_Click(object sender, RoutedEventArgs e) => Capture(CaptureKind.Area);

    private void Scrolling_Click(object sender, RoutedEventArgs e) => Capture(CaptureKind.Scrolling);

    /// <summary>
    /// This window and the toast are hidden so they are not in the shot; the new shot's toast
    /// replaces the old one, while a cancelled or failed capture brings the old one back.
    /// </summary>
    private async void Capture(CaptureKind kind)
    {
        if (capturing) return;
        capturing = true;
        (string FilePath, BitmapSource Preview)? shot = null;
        Exception? failure = null;
        ScreenshotToastWindow.HideCurrent();
        Hide();
        try
        {
            var area = kind == CaptureKind.FullScreen ? System.Windows.Forms.SystemInformation.VirtualScreen : AreaSelectionWindow.Select();
            if (area is { } bounds)
            {
                await Task.Delay(HideDelay);
                // The capture runs off the UI thread, which also answers the Win+Shift+S hook:
                // Windows drops a low-level hook that keeps it waiting too long.
                shot = kind == CaptureKind.Scrolling
                    ? await Task.Run(() => ScrollingCapture.RunAsync(bounds))
                    : await Task.Run(() => ScreenshotCaptureService.Capture(bounds));
            }
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        Show();
        capturing = false;
        if (shot is { } capture)
            ScreenshotToastWindow.ShowCapture(capture.FilePath, capture.Preview);
        else
            ScreenshotToastWindow.RestoreCurrent();
        if (failure != null)
            AppDialog.ShowError(this, "Could not capture", "The screenshot could not be taken. Try again.", failure.Message);
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        new CaptureShortcutsWindow(EditorSettingsService.CaptureSettings, (capture, editor) =>
        {
            try
            {
                EditorSettingsService.SaveCapture(capture);
                EditorSettingsService.Save(editor);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return $"The settings could not be saved: {exception.Message}";
            }
            return RegisterShortcuts();
        }) { Owner = this }.ShowDialog();
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!ImportedImageService.TryGetDroppedImage(e.Data, out var path)) return;
        try
        {
            ImportedImageService.OpenEditor(path);
        }
        catch (Exception exception)
        {
            AppDialog.ShowError(this, "Could not open image", "Check that the file is a supported image and try again.", exception.Message);
        }
    }

    private void ApplyTheme()
    {
        var theme = ThemePreferenceService.CurrentTheme;
        ThemeIconService.ApplyViewerTheme(Resources, theme);
        Icon = ThemeIconService.CreateScanIcon(theme);
    }

    /// <summary>
    /// Attribute 20 selects the dark title bar; before SourceInitialized there is no handle and the
    /// call does nothing.
    /// </summary>
    private void ApplyTitleBarTheme()
    {
        int dark = ThemePreferenceService.CurrentTheme == AppTheme.Dark ? 1 : 0;
        _ = DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
    }

    /// <summary>
    /// Theme events may arrive on another thread, so the update is marshalled to the dispatcher.
    /// </summary>
    private void ThemePreference_Changed() => Dispatcher.BeginInvoke(() =>
    {
        ApplyTheme();
        ApplyTitleBarTheme();
    });

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
