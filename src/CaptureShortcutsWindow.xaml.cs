/*
 * Edits capture shortcuts and editor defaults in a dialog, then hands both back through a save
 * callback. The window keeps working copies in Draft and EditorDraft, and replaces them with
 * record `with` copies. Shortcut recording is steered by recordingArea. Keys reach RecordKey both
 * from the recording hook and from the window's PreviewKeyDown. Picker values are read into
 * EditorDraft only on Save, where both drafts are validated before the callback runs. The window
 * also follows theme changes and runs a throttled manual update check, and it releases its
 * subscriptions, timer and hook when it closes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using CheckBox = System.Windows.Controls.CheckBox;
using ColorDialog = System.Windows.Forms.ColorDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using Point = System.Windows.Point;

namespace BetterScreenShot;

public partial class CaptureShortcutsWindow : Window {
    /// <summary>
    /// Returns error text, or null on success; a non-null result is shown and the dialog stays
    /// open.
    /// </summary>
    private readonly Func<CaptureShortcutSettings, EditorSettings, string?> save;
    /// <summary>
    /// Filled in InitializeEditorSettings with one letter picker per tool, and read back when
    /// saving.
    /// </summary>
    private readonly Dictionary<AnnotationTool, ComboBox> editorKeyPickers = new();
    /// <summary>
    /// Null means not recording, true means the area shortcut and false means full screen;
    /// UpdateLabels shows "Press shortcut…" on the matching button.
    /// </summary>
    private bool? recordingArea;
    private ShortcutRecordingHook? recordingHook;
    private AppTheme currentTheme;
    private readonly UpdateService updates;
    private readonly CancellationTokenSource updateCancellation = new();
    /// <summary>
    /// Ticks once a second while a retry wait remains, so the countdown text on the button stays
    /// current.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer updateButtonTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool checkingUpdates;
    /// <summary>
    /// Lets async continuations that resume after Close skip touching the closed window and the
    /// disposed token source.
    /// </summary>
    private bool isClosed;
    internal CaptureShortcutSettings Draft { get; private set; }

    internal EditorSettings EditorDraft { get; private set; }

    /// <summary>
    /// For callers that store only capture shortcuts; the editor settings passed to the callback
    /// are discarded.
    /// </summary>
    internal CaptureShortcutsWindow(CaptureShortcutSettings settings, Func<CaptureShortcutSettings, string?> save) : this(settings, (capture, _) => save(capture)) {
    }

    internal CaptureShortcutsWindow(CaptureShortcutSettings settings, Func<CaptureShortcutSettings, EditorSettings, string?> save, UpdateService? updateService = null) {
        InitializeComponent();
        this.save = save;
        updates = updateService ?? UpdateService.Shared;
        CurrentVersionText.Text = $"Version {UpdateService.CurrentVersion.ToString(3)}";
        updateButtonTimer.Tick += (_, _) => RefreshUpdateButton();
        RefreshUpdateButton();
        Draft = settings;
        WindowsSnipShortcutCheck.IsChecked = settings.UseWindowsSnipShortcut;
        // Editor settings come from the service's current values, not from a parameter.
        EditorDraft = EditorSettingsService.Current;
        currentTheme = ThemePreferenceService.CurrentTheme;
        ApplyTheme(currentTheme);
        // The native handle exists only from SourceInitialized on, so the title bar theme is
        // applied then.
        SourceInitialized += (_, _) => ApplyWindowChromeTheme(currentTheme);
        // Leaving the window ends recording, so keys pressed elsewhere are not taken as a
        // shortcut.
        Deactivated += (_, _) => StopRecording();
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
        ThemePreferenceService.Changed += ThemePreference_Changed;
        // SystemEvents is static and would keep a handler to this window alive, so both
        // subscriptions are removed here along with the timer, token and hook.
        Closed += (_, _) => {
            isClosed = true;
            updateButtonTimer.Stop();
            updateCancellation.Cancel();
            updateCancellation.Dispose();
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
            ThemePreferenceService.Changed -= ThemePreference_Changed;
            recordingHook?.Dispose();
            recordingHook = null;
        };
        UpdateLabels();
        InitializeEditorSettings();
    }

    private void RefreshUpdateButton() {
        // Ceiling rounds part seconds up, e.g. 4.3 s left shows "5s", so the button stays disabled
        // until the wait has fully passed.
        var retryAfter = (int)Math.Ceiling(updates.ManualCheckRetryAfter.TotalSeconds);
        CheckVersionButton.IsEnabled = !checkingUpdates && retryAfter == 0;
        CheckVersionButton.Content = checkingUpdates ? "Checking…" : retryAfter > 0 ? $"Check again in {retryAfter}s" : "Check for new version";
        if (retryAfter > 0) {
            updateButtonTimer.Start();
        } else {
            updateButtonTimer.Stop();
        }
    }

    private async void CheckVersion_Click(object sender, RoutedEventArgs e) {
        // Ignores clicks while a check is running or a wait remains.
        if (isClosed || checkingUpdates || updates.ManualCheckRetryAfter > TimeSpan.Zero) return;
        checkingUpdates = true;
        RefreshUpdateButton();
        UpdateDownloadLink.Visibility = Visibility.Collapsed;
        UpdateCheckStatus.Visibility = Visibility.Visible;
        UpdateCheckStatus.Text = "Checking for a new version…";
        try {
            var available = await updates.CheckManualAsync(updateCancellation.Token);
            // If the window closed during the await, the UI is left alone; finally still clears
            // the flag.
            if (isClosed) return;
            UpdateCheckStatus.Text = available == null
                ? $"You have the latest version ({UpdateService.CurrentVersion.ToString(3)})."
                : $"Version {available.DisplayVersion} is available.";
            UpdateDownloadLink.Visibility = available == null ? Visibility.Collapsed : Visibility.Visible;
        } catch (OperationCanceledException) when (isClosed) {
        } catch (UpdateCheckThrottledException) {
            if (!isClosed) UpdateCheckStatus.Text = "Please wait before checking again.";
        } catch (Exception) {
            if (!isClosed) UpdateCheckStatus.Text = "Could not check for updates. Check your connection and try again.";
        } finally {
            checkingUpdates = false;
            if (!isClosed) RefreshUpdateButton();
        }
    }

    private void DownloadUpdate_Click(object sender, RoutedEventArgs e) {
        try {
            // UseShellExecute hands the URL to the shell, which opens it in the default handler
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(UpdateService.DownloadUrl.AbsoluteUri) {
                UseShellExecute = true
            });
        } catch (Exception) {
            UpdateCheckStatus.Text = "Could not open the download. Visit www.alderio.example to download the latest version.";
        }
    }

    private void InitializeEditorSettings() {
        // Invariant culture keeps the text in the same form as the item tags it is matched
        // against.
        var quality = EditorDraft.JpegQuality.ToString(CultureInfo.InvariantCulture);
        // A saved quality that is not a preset gets its own item, so Single below finds exactly
        // one match.
        if (!JpegQualityPicker.Items.Cast<ComboBoxItem>().Any(item => Equals(item.Tag, quality)))
            JpegQualityPicker.Items.Add(new ComboBoxItem { Content = $"Custom ({quality})", Tag = quality });
        JpegQualityPicker.SelectedItem = JpegQualityPicker.Items.Cast<ComboBoxItem>().Single(item => Equals(item.Tag, quality));
        foreach (var tool in EditorSettings.Tools) {
            DefaultToolPicker.Items.Add(new ComboBoxItem { Content = tool.ToString(), Tag = tool });
            var row = new StackPanel { Width = 180, Margin = new Thickness(0, 0, 10, 12) };
            row.Children.Add(new TextBlock { Text = tool.ToString(), Margin = new Thickness(0, 0, 0, 5) });
            var picker = new ComboBox();
            AutomationProperties.SetName(picker, $"{tool} shortcut");
            // Offers A–Z without E: 26 letters minus one gives 25 choices.
            foreach (var key in Enumerable.Range((int)Key.A, Key.Z - Key.A + 1).Select(value => (Key)value).Where(key => key != Key.E)) picker.Items.Add(new ComboBoxItem { Content = key.ToString(), Tag = key });
            // The stored key for each tool must be one of those 25 letters, or Single throws.
            picker.SelectedItem = picker.Items.Cast<ComboBoxItem>().Single(item => (Key)item.Tag == EditorDraft.ToolKeys[tool]);
            editorKeyPickers.Add(tool, picker);
            row.Children.Add(picker);
            EditorShortcutPanel.Children.Add(row);
        }
        DefaultToolPicker.SelectedItem = DefaultToolPicker.Items.Cast<ComboBoxItem>().Single(item => (AnnotationTool)item.Tag == EditorDraft.DefaultTool);
        RememberToolCheck.IsChecked = EditorDraft.RememberLastTool;
        (string Name, string Hex)[] availableColors = [
            ("Red", "#FF453A"), ("Orange", "#FF9F0A"), ("Yellow", "#FFD60A"), ("Green", "#30D158"),
            ("Blue", "#0A84FF"), ("Purple", "#BF5AF2"), ("White", "#FFFFFF"), ("Black", "#111111")
        ];
        foreach (var (name, hex) in availableColors) DefaultColorPicker.Items.Add(new ComboBoxItem { Content = name, Tag = hex });
        // Colors match case-insensitively; a stored color outside the list is appended as its own
        // item.
        if (!availableColors.Any(color => color.Hex.Equals(EditorDraft.Color, StringComparison.OrdinalIgnoreCase)))
            DefaultColorPicker.Items.Add(new ComboBoxItem { Content = EditorDraft.Color, Tag = EditorDraft.Color });
        DefaultColorPicker.SelectedItem = DefaultColorPicker.Items.Cast<ComboBoxItem>().Single(item => ((string)item.Tag).Equals(EditorDraft.Color, StringComparison.OrdinalIgnoreCase));
        // Maps width 2 to index 0 and 7 to index 2; any other width, e.g. 4, selects index 1.
        DefaultStrokePicker.SelectedIndex = EditorDraft.StrokeWidth == 2 ? 0 : EditorDraft.StrokeWidth == 7 ? 2 : 1;
        // 16, 24, 40 and 64 select indexes 0, 1, 3 and 4; any other size selects index 2.
        DefaultTextSizePicker.SelectedIndex = EditorDraft.TextSize == 16 ? 0 : EditorDraft.TextSize == 24 ? 1 : EditorDraft.TextSize == 40 ? 3 : EditorDraft.TextSize == 64 ? 4 : 2;
        DefaultSketchCheck.IsChecked = EditorDraft.SketchEnabled;
    }

    private void CustomColor_Click(object sender, RoutedEventArgs e) {
        var current = (string)((ComboBoxItem)DefaultColorPicker.SelectedItem).Tag;
        // Parses the stored hex; only red, green and blue seed the dialog, so alpha is dropped.
        var currentColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(current);
        using ColorDialog dialog = new() { FullOpen = true, Color = System.Drawing.Color.FromArgb(currentColor.R, currentColor.G, currentColor.B) };
        // NativeOwner wraps this window's handle so the WinForms dialog is owned by it.
        if (dialog.ShowDialog(new NativeOwner(new WindowInteropHelper(this).Handle)) != System.Windows.Forms.DialogResult.OK) return;
        // Builds uppercase two-digit hex, e.g. R 255, G 69, B 58 gives "#FF453A", the same form as
        // the preset tags, so the exact Equals below can find an existing item.
        var hex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        var item = DefaultColorPicker.Items.Cast<ComboBoxItem>().FirstOrDefault(option => Equals(option.Tag, hex));
        if (item == null) DefaultColorPicker.Items.Add(item = new ComboBoxItem { Content = hex, Tag = hex });
        DefaultColorPicker.SelectedItem = item;
    }

    private void ApplyTheme(AppTheme theme) {
        ThemeIconService.ApplyViewerTheme(Resources, theme);
        // The error text brush is swapped with the theme so it contrasts with either background.
        Resources["ShortcutErrorBrush"] = new System.Windows.Media.SolidColorBrush(theme == AppTheme.Dark ? System.Windows.Media.Colors.LightPink : System.Windows.Media.Colors.Firebrick);
        Icon = ThemeIconService.CreateScanIcon(theme);
    }

    private void ApplyWindowChromeTheme(AppTheme theme) {
        // 1 for dark, 0 otherwise; the return code is discarded, so on failure the chrome just
        // keeps its look.
        int value = theme == AppTheme.Dark ? 1 : 0;
        _ = DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref value, sizeof(int));
    }

    private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e) {
        // Only these categories cause a theme re-check; other preference changes are ignored.
        if (e.Category is Microsoft.Win32.UserPreferenceCategory.General or Microsoft.Win32.UserPreferenceCategory.Color or Microsoft.Win32.UserPreferenceCategory.VisualStyle) ThemePreference_Changed();
    }

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    private void ThemePreference_Changed() {
        // SystemEvents handlers may run off the UI thread, so the work is queued on the
        // Dispatcher; an unchanged theme returns early.
        Dispatcher.BeginInvoke(() => {
            var theme = ThemePreferenceService.CurrentTheme;
            if (theme == currentTheme) return;
            currentTheme = theme;
            ApplyTheme(theme);
            ApplyWindowChromeTheme(theme);
        });
    }

    private void UpdateLabels() {
        // A button being recorded shows the prompt first; otherwise it shows the shortcut if
        // enabled, else "Click to set".
        FullScreenShortcutButton.Content = recordingArea == false ? "Press shortcut…" : Draft.FullScreen.IsEnabled ? Draft.FullScreen.DisplayText : "Click to set";
        AreaShortcutButton.Content = recordingArea == true ? "Press shortcut…" : Draft.Area.IsEnabled ? Draft.Area.DisplayText : "Click to set";
    }

    private void RecordShortcut_Click(object sender, RoutedEventArgs e) {
        // Disposes any earlier hook so only one is active.
        recordingHook?.Dispose();
        // A Tag of "Area" targets the area shortcut; any other Tag targets full screen.
        recordingArea = Equals(((Button)sender).Tag, "Area");
        ShowError(null);
        try {
            // The hook's callback feeds RecordKey, the same path as PreviewKeyDown.
            recordingHook = new(new WindowInteropHelper(this).Handle, Dispatcher, shortcut => RecordKey(shortcut.Key, shortcut.Modifiers));
        } catch (Win32Exception) {
            // If the hook cannot be created, recording is cancelled and an error is shown instead.
            recordingArea = null;
            recordingHook = null;
            ShowError("Could not protect shortcut recording. Close this dialog and try again.");
        }
        UpdateLabels();
    }

    internal void SetShortcut(bool area, CaptureShortcut shortcut) {
        Draft = area ? Draft with { Area = shortcut } : Draft with { FullScreen = shortcut };
        // Recording stops after Draft is set, so UpdateLabels shows the new shortcut.
        StopRecording();
        ShowError(null);
        UpdateLabels();
    }

    private void Shortcut_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (recordingArea == null) return;
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Plain Tab is left unhandled so focus moves on; RecordKey treats it as cancel.
        e.Handled = key != Key.Tab || Keyboard.Modifiers != ModifierKeys.None;
        RecordKey(key, Keyboard.Modifiers);
    }

    private void RecordKey(Key key, ModifierKeys modifiers) {
        if (recordingArea is not { } area) return;
        if (key == Key.Escape || (key == Key.Tab && modifiers == ModifierKeys.None)) {
            StopRecording();
            return;
        }
        // Modifier-only presses are ignored, so recording waits for the main key.
        if (CaptureShortcut.IsModifier(key) || key == Key.None) return;
        // Backspace or Delete alone clears the shortcut to Key.None; with modifiers they are
        // recorded like any key.
        var shortcut = (key == Key.Back || key == Key.Delete) && modifiers == ModifierKeys.None ? new CaptureShortcut(Key.None, ModifierKeys.None) : new CaptureShortcut(key, modifiers);
        var error = shortcut.ValidationError();
        // An invalid shortcut shows its error but leaves recording on, so the user can try again.
        if (error != null) {
            ShowError(error);
            return;
        }
        SetShortcut(area, shortcut);
    }

    private void Shortcut_LostFocus(object sender, KeyboardFocusChangedEventArgs e) {
        StopRecording();
    }

    private void StopRecording() {
        recordingArea = null;
        // Stops the hook without disposing it; disposal happens on the next recording or on Close.
        recordingHook?.Stop();
        UpdateLabels();
    }

    private void ClearShortcut_Click(object sender, RoutedEventArgs e) {
        // Clearing goes through SetShortcut, which also ends any recording and clears the error.
        SetShortcut(Equals(((Button)sender).Tag, "Area"), new CaptureShortcut(Key.None, ModifierKeys.None));
    }

    private void ShowError(string? error) {
        ShortcutError.Text = error ?? "";
        ShortcutError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SaveShortcuts_Click(object sender, RoutedEventArgs e) {
        // Recording is stopped first, so a late key press cannot change Draft after the values are
        // read.
        StopRecording();
        Draft = Draft with { UseWindowsSnipShortcut = WindowsSnipShortcutCheck.IsChecked == true };
        // Picker values are read into EditorDraft only here.
        EditorDraft = EditorDraft with {
            DefaultTool = (AnnotationTool)((ComboBoxItem)DefaultToolPicker.SelectedItem).Tag,
            RememberLastTool = RememberToolCheck.IsChecked == true,
            Color = (string)((ComboBoxItem)DefaultColorPicker.SelectedItem).Tag,
            StrokeWidth = double.Parse((string)((ComboBoxItem)DefaultStrokePicker.SelectedItem).Tag, CultureInfo.InvariantCulture),
            TextSize = double.Parse((string)((ComboBoxItem)DefaultTextSizePicker.SelectedItem).Content, CultureInfo.InvariantCulture),
            SketchEnabled = DefaultSketchCheck.IsChecked == true,
            JpegQuality = int.Parse((string)((ComboBoxItem)JpegQualityPicker.SelectedItem).Tag, CultureInfo.InvariantCulture),
            ToolKeys = editorKeyPickers.ToDictionary(pair => pair.Key, pair => (Key)((ComboBoxItem)pair.Value.SelectedItem).Tag)
        };
        // The first non-null error wins; save runs only when both drafts pass validation.
        var error = Draft.ValidationError() ?? EditorDraft.ValidationError() ?? save(Draft, EditorDraft);
        ShowError(error);
        // Setting DialogResult closes a window shown with ShowDialog and reports success.
        if (error == null) DialogResult = true;
    }

    /// <summary>
    /// Adapts a raw window handle to the IWin32Window owner that WinForms dialogs take.
    /// </summary>
    private sealed record NativeOwner(nint Handle) : System.Windows.Forms.IWin32Window;
}
