/*
 * Holds the editor's defaults as an immutable record and stores them, together with the capture
 * shortcuts, in one JSON file. The pair is read on first access under a lock and then cached. Each
 * save replaces one half of the cached pair with a "with" copy, writes the whole file and then
 * updates the cache. Enums are written by name through JsonStringEnumConverter.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace BetterScreenShot;

/// <summary>
/// The editor's defaults; a new user gets the values below.
/// </summary>
internal sealed record EditorSettings
{
    /// <summary>
    /// Enum.GetValues gives declaration order, so the toolbar follows the order of AnnotationTool.
    /// </summary>
    public static IReadOnlyList<AnnotationTool> Tools { get; } = Enum.GetValues<AnnotationTool>();

    public AnnotationTool DefaultTool { get; init; } = AnnotationTool.Arrow;
    public bool RememberLastTool { get; init; } = true;
    public string Color { get; init; } = "#FF453A";
    public double StrokeWidth { get; init; } = 4;
    public double TextSize { get; init; } = 32;
    public bool SketchEnabled { get; init; }
    /// <summary>
    /// Used as the JPEG encoder's quality level and limited to 1 through 100 by ValidationError.
    /// </summary>
    public int JpegQuality { get; init; } = 90;
    /// <summary>
    /// A ToolKeys object read from the file replaces this whole dictionary, so a file that leaves
    /// out a tool fails validation.
    /// </summary>
    public IReadOnlyDictionary<AnnotationTool, Key> ToolKeys { get; init; } = new Dictionary<AnnotationTool, Key>
    {
        [AnnotationTool.Rectangle] = Key.R,
        [AnnotationTool.Ellipse] = Key.O,
        [AnnotationTool.Arrow] = Key.A,
        [AnnotationTool.Line] = Key.L,
        [AnnotationTool.NumberedArrow] = Key.N,
        [AnnotationTool.Curve] = Key.C,
        [AnnotationTool.Highlight] = Key.H,
        [AnnotationTool.Text] = Key.T
    };

    /// <summary>
    /// E is left out of the tool keys because the editor uses it for text extraction.
    /// </summary>
    public string? ValidationError()
    {
        // Every tool needs an entry with a key from A to Z other than E; a missing Text entry or
        // Key.D1 fails here.
        if (Tools.Any(tool => !ToolKeys.TryGetValue(tool, out var key) || key is < Key.A or > Key.Z || key == Key.E))
            return "Each editor tool needs a letter key other than E.";
        // Indexing is possible because the check above ensured every tool has a key; Arrow and
        // Line both on L give 7 distinct keys for 8 tools.
        if (Tools.Select(tool => ToolKeys[tool]).Distinct().Count() != Tools.Count)
            return "Each editor tool needs its own key.";
        if (JpegQuality is < 1 or > 100) return "JPEG quality must be between 1 and 100.";
        return null;
    }
}

/// <summary>
/// The editor and capture settings share one JSON file in %AppData%\BetterScreenShot; a missing,
/// unreadable or invalid file gives the defaults.
/// </summary>
internal static class EditorSettingsService
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BetterScreenShot", "settings.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private static readonly object Gate = new();
    private static StoredSettings? stored;

    public static EditorSettings Current => Stored.Editor;

    public static CaptureShortcutSettings CaptureSettings => Stored.Capture;

    public static void Save(EditorSettings editor) => Write(Stored with { Editor = editor });

    public static void SaveCapture(CaptureShortcutSettings capture) => Write(Stored with { Capture = capture });

    private static StoredSettings Stored
    {
        get
        {
            // The ??= sits inside the lock, so concurrent first reads load the file only once.
            lock (Gate) return stored ??= Read();
        }
    }

    private static StoredSettings Read()
    {
        try
        {
            // A missing file makes ReadAllText throw, and a file holding only null gives null;
            // both end in the defaults.
            var settings = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(SettingsPath), JsonOptions);
            // Nullable checks are needed because JSON can leave non-nullable record properties
            // null; the capture shortcuts must be present, but only the editor half is validated
            // here.
            if (settings?.Capture is { FullScreen: not null, Area: not null } && settings.Editor is not null &&
                settings.Editor.ValidationError() == null)
                return settings;
        }
        catch (Exception)
        {
            // A file edited by hand can fail in more ways than the parser reports, for example a
            // null ToolKeys in ValidationError; each gives the defaults.
        }
        // The defaults are not written to disk; the file stays as it is until the next save.
        return new StoredSettings(StoredSettings.DefaultCapture, new EditorSettings());
    }

    private static void Write(StoredSettings settings)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The cache changes only after the write succeeds, so a failed write throws and leaves
            // the old settings in use.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
            stored = settings;
        }
    }

    private sealed record StoredSettings(CaptureShortcutSettings Capture, EditorSettings Editor)
    {
        internal static readonly CaptureShortcutSettings DefaultCapture = new(
            new CaptureShortcut(Key.F, ModifierKeys.Control | ModifierKeys.Shift),
            new CaptureShortcut(Key.S, ModifierKeys.Control | ModifierKeys.Shift),
            false);
    }
}
