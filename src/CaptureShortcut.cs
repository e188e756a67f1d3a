/*
 * Describes a capture shortcut as a key plus modifier flags, formats it as text for dialogs, and
 * checks single shortcuts and the pair of them for combinations the program refuses. Both
 * ValidationError methods return a sentence for the user, or null when the input is accepted.
 * Records compare by value, which the duplicate checks rely on.
 */
using System.Windows.Input;

namespace BetterScreenShot;

/// <summary>
/// Key None means the shortcut is switched off.
/// </summary>
internal sealed record CaptureShortcut(Key Key, ModifierKeys Modifiers)
{
    public bool IsEnabled => Key != Key.None;

    public string DisplayText
    {
        get
        {
            var parts = new List<string>();
            // Modifiers are always listed in the order Ctrl, Alt, Shift, Win; Key.S with Shift and
            // Control gives "Ctrl+Shift+S".
            if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
            // Several Key names share one value (Snapshot and PrintScreen, Return and Enter), so
            // those are named here rather than by Enum.ToString.
            parts.Add(Key switch
            {
                Key.PrintScreen => "PrintScreen",
                Key.Enter => "Enter",
                Key.PageUp => "PageUp",
                Key.PageDown => "PageDown",
                >= Key.D0 and <= Key.D9 => ((char)('0' + (Key - Key.D0))).ToString(),
                _ => Key.ToString()
            });
            return string.Join("+", parts);
        }
    }

    public static bool IsModifier(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
        or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    public string? ValidationError()
    {
        // A switched-off shortcut always passes.
        if (!IsEnabled) return null;
        if (IsModifier(Key)) return "Press a key together with the modifier.";
        var letterOrDigit = Key is >= Key.A and <= Key.Z or >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9;
        // Shift alone does not count, so Shift+A is refused while Ctrl+A passes.
        if (letterOrDigit && (Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0)
            return "A letter or digit needs Ctrl, Alt or Win, so that typing it stays possible.";
        // With no modifiers only PrintScreen and F1 to F24 pass; a bare Home is refused.
        if (Modifiers == ModifierKeys.None && Key is not (Key.PrintScreen or >= Key.F1 and <= Key.F24))
            return "Only PrintScreen and the F-keys can be used without a modifier.";
        return null;
    }
}

internal sealed record CaptureShortcutSettings(CaptureShortcut FullScreen, CaptureShortcut Area, bool UseWindowsSnipShortcut)
{
    internal static readonly CaptureShortcut WindowsSnip = new(Key.S, ModifierKeys.Windows | ModifierKeys.Shift);

    public string? ValidationError()
    {
        // Two switched-off shortcuts are equal but allowed, since the comparison only runs when
        // FullScreen is enabled.
        if (FullScreen.IsEnabled && FullScreen == Area) return "Full screen and Area need different shortcuts.";
        // A switched-off shortcut has Key None and never equals Win+Shift+S.
        if (UseWindowsSnipShortcut && (FullScreen == WindowsSnip || Area == WindowsSnip))
            return "Win+Shift+S is taken by the Windows snip shortcut option.";
        return null;
    }
}
