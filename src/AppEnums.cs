namespace BetterScreenShot;

/// <summary>
/// The order here is the editor's toolbar order (EditorSettings.Tools).
/// </summary>
internal enum AnnotationTool
{
    Rectangle,
    Ellipse,
    Arrow,
    Line,
    NumberedArrow,
    Curve,
    Highlight,
    Text
}

internal enum AnnotationChange
{
    Add,
    Remove,
    Replace,
    Style
}

internal enum AppDialogKind
{
    DeleteConfirmation,
    Success,
    Error
}

internal enum RecordingFormat
{
    Video,
    Gif
}

internal enum AppTheme
{
    Light,
    Dark
}
