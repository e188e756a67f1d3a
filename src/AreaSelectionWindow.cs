using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;

namespace BetterScreenShot;

/// <summary>
/// A dimmed window over all screens in which a dragged rectangle picks the area to capture;
/// Escape or a right click cancels.
/// </summary>
internal sealed class AreaSelectionWindow : Window
{
    private readonly RectangleGeometry selection = new();
    private Point? start;
    private System.Drawing.Rectangle? area;

    private AreaSelectionWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        Topmost = true;
        Cursor = Cursors.Cross;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        // Nearly transparent rather than transparent, so the undimmed selection still takes the mouse.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        var shade = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)),
            Data = new GeometryGroup
            {
                FillRule = FillRule.EvenOdd,
                Children = { new RectangleGeometry(new Rect(0, 0, Width, Height)), selection }
            }
        };
        Content = new Grid { Children = { shade, new Path { Stroke = Brushes.White, StrokeThickness = 1, Data = selection } } };
    }

    /// <summary>
    /// The dragged rectangle in screen pixels, or null when cancelled.
    /// </summary>
    internal static System.Drawing.Rectangle? Select()
    {
        var window = new AreaSelectionWindow();
        window.ShowDialog();
        return window.area;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) => Close();

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        start = e.GetPosition(this);
        selection.Rect = new Rect(start.Value, start.Value);
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (start is { } corner) selection.Rect = new Rect(corner, e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (start is not { } corner) return;
        start = null;
        ReleaseMouseCapture();
        // PointToScreen gives device pixels, which is what the capture copies.
        var from = PointToScreen(corner);
        var to = PointToScreen(e.GetPosition(this));
        var rectangle = System.Drawing.Rectangle.FromLTRB(
            (int)Math.Round(Math.Min(from.X, to.X)), (int)Math.Round(Math.Min(from.Y, to.Y)),
            (int)Math.Round(Math.Max(from.X, to.X)), (int)Math.Round(Math.Max(from.Y, to.Y)));
        // A click without a drag selects nothing and leaves the window open for another try.
        if (rectangle.Width == 0 || rectangle.Height == 0)
        {
            selection.Rect = Rect.Empty;
            return;
        }
        area = rectangle;
        Close();
    }
}
