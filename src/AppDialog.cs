using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace BetterScreenShot;

public partial class AppDialog : Window
{
    /// <summary>
    /// Stays null until the first ApplyThemeFromSystem call, so the first call always applies a
    /// theme; later calls do nothing unless the theme has changed.
    /// </summary>
    private AppTheme? currentTheme;

    internal AppDialog(Window owner, string title, string message, AppDialogKind kind, string? details = null)
    {
        InitializeComponent();
        // When the dialog is raised from the screenshot toast and the main window is showing, the
        // main window becomes the owner instead of the toast.
        Owner = owner is ScreenshotToastWindow && Application.Current.MainWindow is MainWindow main && main.IsVisible
            ? main
            : owner;
        Title = title;
        DialogTitle.Text = title;
        MessageText.Text = message;
        ApplyThemeFromSystem();
        var isConfirmation = kind == AppDialogKind.DeleteConfirmation;
        var success = kind == AppDialogKind.Success;
        // Success dialogs use a green accent; confirmations and errors share the red one.
        var accentColor = success ? "#10B981" : "#EF4444";
        Resources["DialogAccentBrush"] = new BrushConverter().ConvertFromString(accentColor)!;
        // These are the same two colours in #AARRGGBB form with a low alpha byte, giving a faint
        // tint of the accent for the background.
        Resources["DialogAccentBackgroundBrush"] = new BrushConverter().ConvertFromString(success ? "#1810B981" : "#18EF4444")!;
        // Error, and any kind not listed, falls through to the default icon.
        DialogIcon.Data = Geometry.Parse(kind switch
        {
            AppDialogKind.DeleteConfirmation => "M10 11v6 M14 11v6 M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6 M3 6h18 M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2",
            AppDialogKind.Success => "M22 11.08V12a10 10 0 1 1-5.93-9.14 M22 4 12 14.01 9 11.01",
            _ => "M12 8v4 M12 16h.01 M22 12a10 10 0 1 1-20 0a10 10 0 0 1 20 0",
        });
        // Dialogs that are not confirmations have one button, which is both default and cancel, so
        // Enter and Escape each trigger it.
        if (!isConfirmation)
        {
            CancelActionButton.Visibility = Visibility.Collapsed;
            CancelActionButton.IsDefault = false;
            CancelActionButton.IsCancel = false;
            PrimaryActionButton.Style = (Style)FindResource("DialogButtonStyle");
            PrimaryActionButton.Content = "_OK";
            PrimaryActionButton.IsDefault = true;
            PrimaryActionButton.IsCancel = true;
        }

        // The details row appears only when details has text; for success it is captioned as the
        // saved path.
        if (!string.IsNullOrWhiteSpace(details))
        {
            DetailsPanel.Visibility = Visibility.Visible;
            DetailsCaption.Text = success ? "Saved to" : "Details";
            DetailsText.Text = details;
        }

        // Confirmations start with focus on Cancel; other kinds start on the primary button.
        Loaded += (_, _) => (isConfirmation ? CancelActionButton : PrimaryActionButton).Focus();
        SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
        ThemePreferenceService.Changed += ThemePreference_Changed;
        // The handlers are removed on close because these static events would otherwise keep
        // referencing the closed dialog.
        Closed += (_, _) =>
        {
            SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
            ThemePreferenceService.Changed -= ThemePreference_Changed;
        };
    }

    /// <summary>
    /// Returns true only when the primary button set DialogResult to true; Cancel or closing the
    /// window gives false.
    /// </summary>
    internal static bool ConfirmDelete(Window owner, bool imported = false) =>
        new AppDialog(
            owner,
            imported ? "Close image?" : "Delete screenshot?",
            imported
                ? "Your original image will stay on disk. Unsaved edits will be discarded."
                : "The temporary screenshot will be deleted. Saved copies will stay on disk.",
            AppDialogKind.DeleteConfirmation).ShowDialog() == true;

    /// <summary>
    /// The saved path is passed as details, so it shows under the "Saved to" caption.
    /// </summary>
    internal static void ShowSaved(Window owner, string savedPath, bool imported = false) =>
        new AppDialog(
            owner,
            imported ? "Image saved" : "Screenshot saved",
            imported ? "Your edited image was saved successfully." : "Your screenshot was saved successfully.",
            AppDialogKind.Success,
            savedPath).ShowDialog();

    internal static void ShowError(Window owner, string title, string message, string details) =>
        new AppDialog(owner, title, message, AppDialogKind.Error, details).ShowDialog();

    private void ApplyThemeFromSystem()
    {
        var theme = ThemePreferenceService.CurrentTheme;
        if (currentTheme == theme) return;
        ThemeIconService.ApplyViewerTheme(Resources, theme);
        currentTheme = theme;
    }

    private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Only these preference categories can change the theme, so others are ignored.
        if (e.Category == UserPreferenceCategory.General
            || e.Category == UserPreferenceCategory.Color
            || e.Category == UserPreferenceCategory.VisualStyle)
        {
            // SystemEvents may raise this off the UI thread, so the theme update is queued on the
            // dialog's dispatcher.
            Dispatcher.BeginInvoke(new Action(ApplyThemeFromSystem));
        }
    }

    private void ThemePreference_Changed()
    {
        Dispatcher.BeginInvoke(new Action(ApplyThemeFromSystem));
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    /// <summary>
    /// Lets the user move the dialog by dragging its title area.
    /// </summary>
    private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
}
