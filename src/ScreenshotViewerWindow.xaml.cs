using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BetterScreenShot;

public partial class ScreenshotViewerWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    private const int DwmwaUseImmersiveDarkMode = 20;
    private const double HitTolerance = 6;
    private const double HandleRadius = 6;

    private readonly TemporaryScreenshot image;
    private readonly BitmapSource source;
    private readonly ScreenshotToastWindow? toast;
    private readonly bool imported;
    private readonly AnnotationDocument document = new();
    private readonly Dictionary<Key, AnnotationTool> toolsByKey;
    private readonly Pen selectionPen = new(Brushes.DodgerBlue, 1.5) { DashStyle = DashStyles.Dash };
    private AnnotationTool tool;
    private Color color;
    private double strokeWidth;
    private double textSize;
    private int selectedIndex = -1;
    private Drag drag;
    /// <summary>
    /// The shape being drawn, or the copy of the selected annotation being moved or bent; the
    /// document changes only when the drag ends.
    /// </summary>
    private ImageAnnotation? draft;
    private Point dragStart;
    private Point? textPoint;
    private bool isClosed;

    internal ScreenshotViewerWindow(TemporaryScreenshot image, BitmapSource source, ScreenshotToastWindow? toast)
    {
        InitializeComponent();
        this.image = image;
        // Copying, saving and text recognition read the bitmap on other threads, which needs a
        // frozen one.
        this.source = source.IsFrozen ? source : (BitmapSource)source.GetAsFrozen();
        this.toast = toast;
        imported = image.SourcePath != null;
        Title = image.SourcePath is { } path ? Path.GetFileName(path) : "Screenshot";
        DeleteButton.Content = imported ? "Close image" : "Delete";
        ScreenshotImage.Source = this.source;
        // The stage is the image's pixel size, so one annotation unit is one image pixel, as
        // AnnotationDocument.Render draws them.
        ImageStage.Width = source.PixelWidth;
        ImageStage.Height = source.PixelHeight;
        Overlay.Paint = DrawAnnotations;
        var workArea = SystemParameters.WorkArea;
        Width = Math.Clamp(source.PixelWidth + 64, MinWidth, Math.Max(MinWidth, workArea.Width * 0.9));
        Height = Math.Clamp(source.PixelHeight + 150, MinHeight, Math.Max(MinHeight, workArea.Height * 0.9));

        var settings = EditorSettingsService.Current;
        toolsByKey = settings.ToolKeys.ToDictionary(pair => pair.Value, pair => pair.Key);
        foreach (var option in EditorSettings.Tools)
        {
            var button = new ToggleButton { Content = $"{option} ({settings.ToolKeys[option]})", Tag = option };
            button.Click += (_, _) => SelectTool(option);
            ToolPanel.Children.Add(button);
        }
        SelectTool(settings.DefaultTool);
        (string Name, string Hex)[] colors =
        [
            ("Red", "#FF453A"), ("Orange", "#FF9F0A"), ("Yellow", "#FFD60A"), ("Green", "#30D158"),
            ("Blue", "#0A84FF"), ("Purple", "#BF5AF2"), ("White", "#FFFFFF"), ("Black", "#111111")
        ];
        foreach (var (name, hex) in colors) ColorPicker.Items.Add(new ComboBoxItem { Content = name, Tag = hex });
        // A stored colour outside the presets gets an item of its own, as in the settings window.
        var currentColor = ColorPicker.Items.Cast<ComboBoxItem>().FirstOrDefault(item => ((string)item.Tag).Equals(settings.Color, StringComparison.OrdinalIgnoreCase));
        if (currentColor == null) ColorPicker.Items.Add(currentColor = new ComboBoxItem { Content = settings.Color, Tag = settings.Color });
        ColorPicker.SelectedItem = currentColor;
        // Likewise a stored width or size joins the offered ones when it is not among them.
        StrokePicker.ItemsSource = new[] { 2, 4, 7, settings.StrokeWidth }.Distinct().Order().ToArray();
        StrokePicker.SelectedItem = settings.StrokeWidth;
        TextSizePicker.ItemsSource = new[] { 16, 24, 32, 40, 64, settings.TextSize }.Distinct().Order().ToArray();
        TextSizePicker.SelectedItem = settings.TextSize;
        document.SketchEnabled = settings.SketchEnabled;
        SketchCheck.IsChecked = settings.SketchEnabled;
        document.Changed += Document_Changed;
        LanguagePicker.Items.Add(new ComboBoxItem { Content = "Automatic", Tag = TextExtractionService.AutomaticLanguage });
        foreach (var (code, name) in TextExtractionService.Languages) LanguagePicker.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        LanguagePicker.SelectedIndex = 0;

        // The brushes, icon and title bar are set once the window has a handle, before it is
        // first drawn.
        SourceInitialized += (_, _) => ApplyTheme();
        Closing += ScreenshotViewerWindow_Closing;
        Closed += ScreenshotViewerWindow_Closed;
        ThemePreferenceService.Changed += ThemePreference_Changed;
    }

    private enum Drag
    {
        None,
        Draw,
        Move,
        Bend
    }

    private void ApplyTheme()
    {
        var theme = ThemePreferenceService.CurrentTheme;
        ThemeIconService.ApplyViewerTheme(Resources, theme);
        Icon = ThemeIconService.CreateScanIcon(theme);
        var enableDarkMode = theme == AppTheme.Dark ? 1 : 0;
        // A system that does not know the attribute keeps the default title bar.
        _ = DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, DwmwaUseImmersiveDarkMode, ref enableDarkMode, sizeof(int));
    }

    /// <summary>
    /// Theme events may arrive on another thread, so the update is marshalled to the dispatcher.
    /// </summary>
    private void ThemePreference_Changed() => Dispatcher.BeginInvoke(ApplyTheme);

    private void SelectTool(AnnotationTool selected)
    {
        tool = selected;
        foreach (ToggleButton button in ToolPanel.Children) button.IsChecked = (AnnotationTool)button.Tag == selected;
    }

    private void ColorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        color = (Color)ColorConverter.ConvertFromString((string)((ComboBoxItem)ColorPicker.SelectedItem).Tag);
        RestyleSelection(item => item.Color = color);
    }

    private void StrokePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        strokeWidth = (double)StrokePicker.SelectedItem;
        RestyleSelection(item =>
        {
            if (item.Tool != AnnotationTool.Text) item.Width = strokeWidth;
        });
    }

    private void TextSizePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        textSize = (double)TextSizePicker.SelectedItem;
        RestyleSelection(item =>
        {
            if (item.Tool == AnnotationTool.Text) item.FontSize = textSize;
        });
    }

    /// <summary>
    /// A picker changed while an annotation is selected restyles it as one undo step; a change that
    /// leaves it as it was adds no step.
    /// </summary>
    private void RestyleSelection(Action<ImageAnnotation> apply)
    {
        if (selectedIndex < 0) return;
        var before = document.Items[selectedIndex];
        var after = before.Clone();
        apply(after);
        if (after.Color != before.Color || after.Width != before.Width || after.FontSize != before.FontSize)
            document.Replace(selectedIndex, before, after);
    }

    private void SketchCheck_Click(object sender, RoutedEventArgs e) => document.SketchEnabled = SketchCheck.IsChecked == true;
    private void Undo_Click(object sender, RoutedEventArgs e) => document.Undo();
    private void Redo_Click(object sender, RoutedEventArgs e) => document.Redo();

    private void Document_Changed(AnnotationChange change, int index)
    {
        // EndDrag also redraws. An edit during a drag (Ctrl+Z with the mouse held) ends the drag,
        // whose index may no longer hold.
        EndDrag();
        // Adding or removing below the selection shifts it by one.
        if (change == AnnotationChange.Add && index <= selectedIndex) selectedIndex++;
        else if (change == AnnotationChange.Remove && index == selectedIndex) selectedIndex = -1;
        else if (change == AnnotationChange.Remove && index < selectedIndex) selectedIndex--;
        UndoButton.IsEnabled = document.CanUndo;
        RedoButton.IsEnabled = document.CanRedo;
    }

    private void DrawAnnotations(DrawingContext context)
    {
        var editing = drag is Drag.Move or Drag.Bend;
        // A moved or bent annotation shows its draft until the drag ends.
        for (var index = 0; index < document.Items.Count; index++)
            (editing && index == selectedIndex ? draft! : document.Items[index]).Draw(context, document.SketchEnabled);
        if (drag == Drag.Draw) draft!.Draw(context, document.SketchEnabled);
        if (selectedIndex < 0) return;
        var selected = editing ? draft! : document.Items[selectedIndex];
        var outline = selected.Bounds;
        outline.Inflate(4, 4);
        context.DrawRectangle(null, selectionPen, outline);
        if (selected.CanBend) context.DrawEllipse(Brushes.White, selectionPen, selected.BendPoint, HandleRadius, HandleRadius);
    }

    private void Stage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handled keeps the ScrollViewer from taking focus after this handler has placed it.
        e.Handled = true;
        var typing = textPoint is not null;
        // Taking focus from an open text box finishes its text; that click does nothing more.
        ImageScroller.Focus();
        if (typing) return;

        var point = e.GetPosition(Overlay);
        // The last annotation is drawn on top, so a click finds it first.
        var hit = Enumerable.Range(0, document.Items.Count).LastOrDefault(index => document.Items[index].HitTest(point, HitTolerance), -1);
        if (selectedIndex >= 0 && document.Items[selectedIndex] is { CanBend: true } selected && (point - selected.BendPoint).Length <= HandleRadius + 2)
        {
            BeginDrag(Drag.Bend, selected.Clone(), point);
        }
        else if (hit >= 0)
        {
            selectedIndex = hit;
            BeginDrag(Drag.Move, document.Items[hit].Clone(), point);
        }
        else
        {
            selectedIndex = -1;
            if (tool == AnnotationTool.Text)
            {
                OpenTextEntry(point);
            }
            else
            {
                BeginDrag(Drag.Draw, new ImageAnnotation
                {
                    Tool = tool,
                    // Curve and Highlight collect the mouse path; the other tools drag their end.
                    Points = tool is AnnotationTool.Curve or AnnotationTool.Highlight ? [point] : [point, point],
                    Color = color,
                    Width = strokeWidth,
                    FontSize = textSize,
                    Number = document.NextNumber()
                }, point);
            }
        }
        Overlay.InvalidateVisual();
    }

    private void BeginDrag(Drag mode, ImageAnnotation shape, Point point)
    {
        drag = mode;
        draft = shape;
        dragStart = point;
        ImageStage.CaptureMouse();
    }

    private void Stage_MouseMove(object sender, MouseEventArgs e)
    {
        if (draft is null) return;
        var point = e.GetPosition(Overlay);
        if (drag == Drag.Bend) draft.SetBendPoint(point);
        else if (drag == Drag.Move) draft.Points = [.. document.Items[selectedIndex].Points.Select(original => original + (point - dragStart))];
        else if (draft.Tool is AnnotationTool.Curve or AnnotationTool.Highlight) draft.Points.Add(point);
        // Shift snaps the end to the nearest 45° step.
        else draft.Points[^1] = ImageAnnotation.SnapEnd(draft.Points[0], point, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        Overlay.InvalidateVisual();
    }

    private void Stage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (draft is not { } shape) return;
        var mode = drag;
        EndDrag();
        if (mode == Drag.Draw)
        {
            // Straighten leaves every tool but Curve and Highlight as it is.
            shape.Straighten();
            // A click without a drag adds nothing.
            if (shape.Points.Any(point => (point - shape.Points[0]).Length >= 3)) document.Add(shape);
        }
        else if (!shape.Points.SequenceEqual(document.Items[selectedIndex].Points))
        {
            document.Replace(selectedIndex, document.Items[selectedIndex], shape);
        }
    }

    private void Stage_LostMouseCapture(object sender, MouseEventArgs e) => EndDrag();

    /// <summary>
    /// Releasing the mouse raises LostMouseCapture, which calls this again with nothing left to end.
    /// </summary>
    private void EndDrag()
    {
        drag = Drag.None;
        draft = null;
        ImageStage.ReleaseMouseCapture();
        Overlay.InvalidateVisual();
    }

    private void OpenTextEntry(Point point)
    {
        textPoint = point;
        TextEntry.Clear();
        TextEntry.FontSize = textSize;
        TextEntry.Foreground = TextEntry.CaretBrush = new SolidColorBrush(color);
        TextEntry.Margin = new Thickness(point.X, point.Y, 0, 0);
        TextEntry.Visibility = Visibility.Visible;
        TextEntry.Focus();
    }

    private void TextEntry_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Escape)) return;
        // Escape empties the box, and empty text adds nothing when focus leaves it.
        if (e.Key == Key.Escape) TextEntry.Clear();
        ImageScroller.Focus();
        e.Handled = true;
    }

    private void TextEntry_LostFocus(object sender, RoutedEventArgs e)
    {
        if (textPoint is not { } point) return;
        textPoint = null;
        TextEntry.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(TextEntry.Text)) return;
        document.Add(new ImageAnnotation
        {
            Tool = AnnotationTool.Text,
            Points = [point],
            Text = TextEntry.Text,
            Color = color,
            Width = strokeWidth,
            FontSize = textSize
        });
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a text box are its own.
        if (Keyboard.FocusedElement is TextBox) return;
        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.Control && e.Key == Key.Z) document.Undo();
        else if (modifiers == ModifierKeys.Control && e.Key == Key.Y) document.Redo();
        else if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0) return;
        else if (e.Key == Key.Delete && selectedIndex >= 0) document.Remove(selectedIndex);
        else if (e.Key == Key.Escape) CancelDragOrSelection();
        else if (e.Key == Key.E) ExtractText();
        else if (toolsByKey.TryGetValue(e.Key, out var keyTool)) SelectTool(keyTool);
        else return;
        // A handled key press produces no text input, so a focused picker does not also search
        // its items for the letter.
        e.Handled = true;
    }

    /// <summary>
    /// Escape first drops a drag in progress; with none, it clears the selection.
    /// </summary>
    private void CancelDragOrSelection()
    {
        if (drag == Drag.None) selectedIndex = -1;
        EndDrag();
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rendered = await document.RenderAsync(source);
            Clipboard.SetDataObject(await ImageClipboardService.CreateDataObjectAsync(rendered), true);
        }
        catch (Exception exception)
        {
            // A window closed during the await can no longer own a dialog.
            if (!isClosed) AppDialog.ShowError(this, "Could not copy image", "Try copying the image again.", exception.Message);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rendered = await document.RenderAsync(source);
            if (isClosed) return;
            var path = ScreenshotFileService.SaveImageAs(rendered, this);
            if (path != null) AppDialog.ShowSaved(this, path, imported);
        }
        catch (Exception exception)
        {
            if (!isClosed) AppDialog.ShowError(this, "Could not save image", "Choose another location and try again.", exception.Message);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!AppDialog.ConfirmDelete(this, imported)) return;
        // The toast disposes the screenshot once this window has closed too. A toast that a newer
        // capture replaced has closed already and has no presentation source left.
        if (toast != null && PresentationSource.FromVisual(toast) != null) toast.Close();
        Close();
    }

    private void Extract_Click(object sender, RoutedEventArgs e) => ExtractText();

    private async void ExtractText()
    {
        // The button stays disabled while a recognition runs, which also keeps E from starting a
        // second one.
        if (!ExtractButton.IsEnabled) return;
        ExtractButton.IsEnabled = false;
        ExtractedText.Clear();
        ExtractStatus.Text = "Extracting text…";
        ExtractStatus.Visibility = Visibility.Visible;
        TextPanel.Visibility = Visibility.Visible;
        try
        {
            var text = await TextExtractionService.ExtractAsync(source, (string)((ComboBoxItem)LanguagePicker.SelectedItem).Tag);
            ExtractedText.Text = text;
            ExtractStatus.Text = "No text found.";
            ExtractStatus.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            TextPanel.Visibility = Visibility.Collapsed;
            if (!isClosed) AppDialog.ShowError(this, "Could not extract text", "Try again, or choose the language of the text.", exception.Message);
        }
        finally
        {
            ExtractButton.IsEnabled = true;
        }
    }

    private void HideText_Click(object sender, RoutedEventArgs e) => TextPanel.Visibility = Visibility.Collapsed;

    private void ScreenshotViewerWindow_Closing(object? sender, CancelEventArgs e)
    {
        var settings = EditorSettingsService.Current;
        if (!settings.RememberLastTool || settings.DefaultTool == tool) return;
        try
        {
            EditorSettingsService.Save(settings with { DefaultTool = tool });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppDialog.ShowError(this, "Could not remember the tool", "The editor will start with the previous tool next time.", exception.Message);
        }
    }

    /// <summary>
    /// Closing unsubscribes the static theme event so the window can be collected.
    /// </summary>
    private void ScreenshotViewerWindow_Closed(object? sender, EventArgs e)
    {
        isClosed = true;
        ThemePreferenceService.Changed -= ThemePreference_Changed;
        // An import belongs to this window; a capture belongs to its toast, which disposes it.
        if (toast is null) image.Dispose();
    }
}

/// <summary>
/// The layer over the image that the editor draws its annotations on; the window supplies the
/// drawing through Paint.
/// </summary>
internal sealed class AnnotationLayer : FrameworkElement
{
    internal Action<DrawingContext>? Paint { get; set; }

    protected override void OnRender(DrawingContext drawingContext) => Paint?.Invoke(drawingContext);
}
