using System.Windows;
using System.Windows.Media;

namespace BetterScreenShot;

internal static class ThemeIconService
{
    /// <summary>
    /// Puts the theme's brushes into the dictionary under the keys the windows bind with
    /// DynamicResource, so replacing them restyles an open window.
    /// </summary>
    internal static void ApplyViewerTheme(ResourceDictionary resources, AppTheme theme)
    {
        var dark = theme == AppTheme.Dark;
        resources["ViewerPageBackgroundBrush"] = Frozen(dark ? "#1E1F22" : "#F3F4F6");
        resources["ViewerSurfaceBrush"] = Frozen(dark ? "#2B2D31" : "#FFFFFF");
        resources["ViewerBorderBrush"] = Frozen(dark ? "#3F4147" : "#D1D5DB");
        resources["ViewerPrimaryTextBrush"] = Frozen(dark ? "#F3F4F6" : "#111827");
        resources["ViewerSecondaryTextBrush"] = Frozen(dark ? "#A1A1AA" : "#6B7280");
        resources["ViewerAccentBrush"] = Frozen(dark ? "#60A5FA" : "#2563EB");
    }

    /// <summary>
    /// Four corner brackets around a scan line, drawn in the theme's text colour.
    /// </summary>
    internal static ImageSource CreateScanIcon(AppTheme theme)
    {
        var pen = new Pen(Frozen(theme == AppTheme.Dark ? "#F3F4F6" : "#111827"), 2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        var glyph = Geometry.Parse("M3 8V5a2 2 0 0 1 2-2h3 M16 3h3a2 2 0 0 1 2 2v3 M21 16v3a2 2 0 0 1-2 2h-3 M8 21H5a2 2 0 0 1-2-2v-3 M7 12h10");
        var icon = new DrawingImage(new GeometryDrawing(null, pen, glyph));
        icon.Freeze();
        return icon;
    }

    private static SolidColorBrush Frozen(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
