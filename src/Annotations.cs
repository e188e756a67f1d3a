/*
 * Models screen-capture annotations (shapes, lines, arrows, freehand strokes, highlights, text and
 * numbered badges) as point lists that build WPF geometry, draw themselves, hit-test, and can be
 * bent or straightened. AnnotationDocument keeps the items in order and records each add, remove
 * or replace as an Edit holding cloned before and after snapshots, so Undo and Redo can swap them
 * back. Every change raises Changed with its kind and index. Rendering draws the items in list
 * order over a source bitmap, either on the calling thread or on a separate STA thread that works
 * on cloned items.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BetterScreenShot;

internal sealed class ImageAnnotation
{
	public AnnotationTool Tool { get; init; }
	public List<Point> Points { get; set; } = new();
	public Color Color { get; set; } = Colors.Red;
	public double Width { get; set; } = 4;
	public double FontSize { get; set; } = 28;
	public string Text { get; set; } = "Text";
	public int Number { get; set; } = 1;
	/// <summary>
	/// The seed is fixed when the item is created and copied by Clone, so every draw of the same
	/// item passes the same seed to SketchGeometry.Create.
	/// </summary>
	public int SketchSeed { get; init; } = Random.Shared.Next();
	/// <summary>
	/// The `is` pattern takes only the `or` list, so the count check applies to Arrow, Line and
	/// NumberedArrow alike: none of them can bend with fewer than two points.
	/// </summary>
	public bool CanBend => Tool is AnnotationTool.Arrow or AnnotationTool.Line or AnnotationTool.NumberedArrow && Points.Count >= 2;
	/// <summary>
	/// With three points the middle one is the bend; otherwise it is the midpoint of the ends, e.g.
	/// (0,0) and (10,4) give (5,2).
	/// </summary>
	public Point BendPoint => Points.Count == 3 ? Points[1] : new((Points[0].X + Points[^1].X) / 2, (Points[0].Y + Points[^1].Y) / 2);
	/// <summary>
	/// A quadratic Bezier at t=0.5 equals (P0+2C+P2)/4, so C = 2B-(P0+P2)/2 makes the curve pass
	/// through BendPoint; ends (0,0),(10,0) and bend (5,4) give C=(5,8).
	/// </summary>
	private Point CurveControl => new(2 * BendPoint.X - (Points[0].X + Points[^1].X) / 2, 2 * BendPoint.Y - (Points[0].Y + Points[^1].Y) / 2);

	/// <summary>
	/// Points is copied into a new list, so moving the copy's points leaves the original untouched;
	/// the document's undo snapshots depend on this.
	/// </summary>
	public ImageAnnotation Clone() => new()
	{
		Tool = Tool,
		Points = [.. Points],
		Color = Color,
		Width = Width,
		FontSize = FontSize,
		Text = Text,
		Number = Number,
		SketchSeed = SketchSeed
	};

	public FormattedText FormatText() => new(
		Text,
		CultureInfo.CurrentUICulture,
		FlowDirection.LeftToRight,
		new Typeface("Segoe UI"),
		FontSize,
		new SolidColorBrush(Color),
		1.0);

	public Rect Bounds
	{
		get
		{
			if (Points.Count == 0)
				return Rect.Empty;

			if (Tool == AnnotationTool.Text)
			{
				var text = FormatText();
				// The width is at least 8, so empty text still has an area to click.
				return new Rect(Points[0], new Size(Math.Max(8, text.WidthIncludingTrailingWhitespace), text.Height));
			}

			if (Tool == AnnotationTool.NumberedArrow)
			{
				// The arrow line starts outside the badge, so the badge square centred on
				// Points[0] is added separately.
				var bounds = Geometry().Bounds;
				bounds.Union(new Rect(Points[0].X - BadgeRadius, Points[0].Y - BadgeRadius, BadgeRadius * 2, BadgeRadius * 2));
				return bounds;
			}

			// A bent curve can bulge past its three points, e.g. ends (0,0),(10,0) bent at (1,4)
			// reach about x=-0.56, so the curve's own bounds are used.
			if (CanBend && Points.Count == 3)
				return Geometry().Bounds;

			// Rectangle and Ellipse reach this branch, and Geometry builds them from this rect, so
			// the branches above must not call Geometry for those tools.
			var result = new Rect(Points[0], Points[^1]);
			foreach (var point in Points)
				result.Union(point);
			return result;
		}
	}

	/// <summary>
	/// Width 4 gives 14, kept within 12..26.
	/// </summary>
	private double BadgeRadius => Math.Clamp(Width * 3.5, 12, 26);
	/// <summary>
	/// Width 4 gives 8, kept within 7..22.
	/// </summary>
	private double BadgeGap => Math.Clamp(Width / 2 + 6, 7, 22);

	public Geometry Geometry()
	{
		if (Tool == AnnotationTool.Rectangle) return new RectangleGeometry(Bounds);
		if (Tool == AnnotationTool.Ellipse) return new EllipseGeometry(Bounds);

		var geometry = new StreamGeometry();
		using (var context = geometry.Open())
		{
			// With no points an empty geometry is returned before Freeze is reached.
			if (Points.Count == 0) return geometry;
			var origin = Points[0];
			if (Tool == AnnotationTool.NumberedArrow && Points.Count >= 2)
			{
				// The line starts at the badge edge plus the gap, heading toward the control point
				// when bent. It moves only when the target is farther than that offset (22 at
				// width 4); otherwise it starts at the centre.
				var direction = (Points.Count == 3 ? CurveControl : Points[^1]) - origin;
				if (direction.Length < 0.001) direction = Points[^1] - origin;
				if (direction.Length > BadgeRadius + BadgeGap)
				{
					direction.Normalize();
					origin += direction * (BadgeRadius + BadgeGap);
				}
			}

			context.BeginFigure(origin, false, false);
			if (CanBend && Points.Count == 3)
			{
				// For numbered arrows the control point is recomputed from the shifted origin, so
				// the curve still passes through BendPoint.
				var control = Tool == AnnotationTool.NumberedArrow
					? new Point(2 * BendPoint.X - (origin.X + Points[^1].X) / 2, 2 * BendPoint.Y - (origin.Y + Points[^1].Y) / 2)
					: CurveControl;
				context.QuadraticBezierTo(control, Points[^1], true, true);
			}
			else if (Tool is AnnotationTool.Curve or AnnotationTool.Highlight && Points.Count > 2)
			{
				// Each interior point is a control point and each segment ends at the midpoint to
				// the next point; for A,B,C,D this runs via B to mid(B,C), via C to mid(C,D), then
				// a line to D.
				for (var i = 1; i < Points.Count - 1; i++)
				{
					var midpoint = new Point((Points[i].X + Points[i + 1].X) / 2, (Points[i].Y + Points[i + 1].Y) / 2);
					context.QuadraticBezierTo(Points[i], midpoint, true, true);
				}
				context.LineTo(Points[^1], true, true);
			}
			else context.LineTo(Points[^1], true, false);

			if (Tool is AnnotationTool.Arrow or AnnotationTool.NumberedArrow && Points.Count >= 2)
			{
				// A quadratic Bezier's end tangent runs from its control point to its end, so the
				// head lines up with a bent shaft.
				var direction = Points[^1] - (Points.Count == 3 ? CurveControl : Points[0]);
				if (direction.Length < 0.001) direction = Points[^1] - Points[0];
				if (direction.Length > 0)
				{
					// The head is min(45% of the length, max(14, 4×Width)); length 100 at width 4
					// gives 16, with wings half that to each side.
					var head = Math.Min(direction.Length * 0.45, Math.Max(14, Width * 4));
					direction.Normalize();
					var normal = new Vector(-direction.Y, direction.X);
					context.BeginFigure(Points[^1] - direction * head + normal * head * 0.5, false, false);
					context.LineTo(Points[^1], true, false);
					context.LineTo(Points[^1] - direction * head - normal * head * 0.5, true, false);
				}
			}
		}

		geometry.Freeze();
		return geometry;
	}

	public void Draw(DrawingContext context, bool sketchEnabled = false)
	{
		if (Points.Count == 0) return;

		if (Tool == AnnotationTool.Text)
		{
			context.DrawText(FormatText(), Points[0]);
			return;
		}

		var brush = new SolidColorBrush(Color);
		var pen = new Pen(brush, Width)
		{
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round,
			LineJoin = PenLineJoin.Round
		};
		// Highlights draw at 0.32 opacity; the matching Pop is at the end of Draw.
		if (Tool == AnnotationTool.Highlight) context.PushOpacity(0.32);
		var geometry = Geometry();
		// Sketch mode draws two jittered passes, a 0.8×Width stroke and a thinner 0.55-opacity
		// stroke whose seed is changed by XOR so the two lines differ.
		if (sketchEnabled && Tool is AnnotationTool.Rectangle or AnnotationTool.Ellipse or AnnotationTool.Arrow or AnnotationTool.Line or AnnotationTool.NumberedArrow)
		{
			pen.Thickness = Width * 0.8;
			context.DrawGeometry(null, pen, SketchGeometry.Create(geometry, SketchSeed, Width));
			// The second pass gets its own pen instead of the one already given to the first
			// DrawGeometry.
			pen = pen.Clone();
			pen.Thickness = Width * 0.45;
			pen.Brush = new SolidColorBrush(Color) { Opacity = 0.55 };
			context.DrawGeometry(null, pen, SketchGeometry.Create(geometry, SketchSeed ^ 0x59A7, Width));
		}
		else context.DrawGeometry(null, pen, geometry);

		if (Tool == AnnotationTool.NumberedArrow)
		{
			var center = Points[0];
			var radius = BadgeRadius;
			var outline = new Pen(Brushes.White, Math.Clamp(Width * 0.55, 2, 4))
			{
				StartLineCap = PenLineCap.Round,
				EndLineCap = PenLineCap.Round,
				LineJoin = PenLineJoin.Round
			};
			if (sketchEnabled)
			{
				var badge = new EllipseGeometry(new Rect(center.X - radius, center.Y - radius, radius * 2, radius * 2));
				// The fill is shrunk by one unit and the white outline comes from two sketch
				// passes over the badge ellipse.
				context.DrawEllipse(brush, null, center, radius - 1, radius - 1);
				outline.Thickness *= 0.8;
				context.DrawGeometry(null, outline, SketchGeometry.Create(badge, SketchSeed ^ 0x4B13, Width));
				outline = outline.Clone();
				outline.Thickness *= 0.55;
				outline.Brush = new SolidColorBrush(Colors.White) { Opacity = 0.55 };
				context.DrawGeometry(null, outline, SketchGeometry.Create(badge, SketchSeed ^ 0x67A9, Width));
			}
			else context.DrawEllipse(brush, outline, center, radius, radius);
			// Text turns black when the weighted luma exceeds 190: yellow (255,255,0) gives about
			// 226 and black text, red gives about 76 and white text.
			var label = new FormattedText(
				Number.ToString(CultureInfo.CurrentUICulture),
				CultureInfo.CurrentUICulture,
				FlowDirection.LeftToRight,
				new("Segoe UI Semibold"),
				radius * 1.12,
				Color.R * 0.299 + Color.G * 0.587 + Color.B * 0.114 > 190 ? Brushes.Black : Brushes.White,
				1.0);
			context.DrawText(label, new(center.X - label.Width / 2, center.Y - label.Height / 2));
		}
		if (Tool == AnnotationTool.Highlight) context.Pop();
	}

	public void SetBendPoint(Point point)
	{
		if (!CanBend) return;
		// Any point list becomes exactly first, bend, last.
		Points = [Points[0], point, Points[^1]];
	}

	public bool HitTest(Point point, double tolerance)
	{
		// A quick reject against the bounds grown by max(tolerance, Width) runs before the
		// costlier geometry tests.
		var expanded = Bounds;
		expanded.Inflate(Math.Max(tolerance, Width), Math.Max(tolerance, Width));
		if (!expanded.Contains(point)) return false;
		var geometry = Geometry();
		// && binds tighter than ||, so text counts anywhere in its bounds and a numbered arrow
		// counts within BadgeRadius+tolerance of the badge centre.
		var filled = Tool == AnnotationTool.Text || Tool == AnnotationTool.NumberedArrow && (point - Points[0]).Length <= BadgeRadius + tolerance;
		if (!filled && Tool is AnnotationTool.Rectangle or AnnotationTool.Ellipse)
			filled = geometry.FillContains(point);
		// The stroke test widens the pen by tolerance on each side.
		return filled || geometry.StrokeContains(new Pen(Brushes.Black, Width + tolerance * 2), point);
	}

	public void Straighten()
	{
		if (Tool is not (AnnotationTool.Curve or AnnotationTool.Highlight) || Points.Count < 3) return;
		var delta = Points[^1] - Points[0];
		// Strokes whose ends are under 8 units apart stay as drawn.
		if (delta.Length < 8) return;
		var distance = delta.Length;
		var origin = Points[0];
		// The cross product divided by the length is each point's distance from the end-to-end
		// line; the limit is min(8, 3.5% of length), e.g. 3.5 at length 100.
		if (Points.Any(p => Math.Abs(Vector.CrossProduct(p - origin, delta)) / distance > Math.Min(8, distance * 0.035))) return;
		var angle = Math.Atan2(delta.Y, delta.X);
		var snapped = Math.Round(angle / (Math.PI / 4)) * (Math.PI / 4);
		// PI/36 is 5°, so a 43° line snaps to 45° while a 30° one keeps its end.
		Points = [origin, Math.Abs(angle - snapped) < Math.PI / 36 ? SnapEnd(origin, Points[^1], true) : Points[^1]];
	}

	public static Point SnapEnd(Point start, Point end, bool constrain)
	{
		var delta = end - start;
		if (delta.Length < 1) return end;
		// Rounds to the nearest 45° and keeps the length; under 1 unit the end is returned as is.
		var angle = Math.Round(Math.Atan2(delta.Y, delta.X) / (Math.PI / 4)) * (Math.PI / 4);
		if (!constrain) return end;
		return start + new Vector(Math.Cos(angle), Math.Sin(angle)) * delta.Length;
	}
}

internal sealed class AnnotationDocument
{
	private readonly List<ImageAnnotation> items = [];
	private readonly Stack<Edit> undo = new();
	private readonly Stack<Edit> redo = new();
	public event Action<AnnotationChange, int>? Changed;
	public IReadOnlyList<ImageAnnotation> Items => items;
	public bool CanUndo => undo.Count > 0;
	public bool CanRedo => redo.Count > 0;
	private bool sketchEnabled;
	public bool SketchEnabled
	{
		get => sketchEnabled;
		set
		{
			if (sketchEnabled == value) return;
			sketchEnabled = value;
			// Index -1 marks a change to the whole document rather than to one item.
			Changed?.Invoke(AnnotationChange.Style, -1);
		}
	}

	/// <summary>
	/// Highest badge number plus one; with no numbered arrows DefaultIfEmpty yields 0, so numbering
	/// starts at 1, and 1,2,5 give 6.
	/// </summary>
	internal int NextNumber() => items.Where(item => item.Tool == AnnotationTool.NumberedArrow).Select(item => item.Number).DefaultIfEmpty().Max() + 1;

	/// <summary>
	/// The item is cloned here and again in Set, so the list, the undo stacks and the caller never
	/// share an instance.
	/// </summary>
	public void Add(ImageAnnotation item) => Apply(new Edit(items.Count, null, item.Clone()));
	public void Remove(int index) => Apply(new Edit(index, items[index].Clone(), null));
	/// <summary>
	/// Undo restores a clone of before, so callers must pass the item's state from before their
	/// change.
	/// </summary>
	public void Replace(int index, ImageAnnotation before, ImageAnnotation after) => Apply(new Edit(index, before.Clone(), after.Clone()));
	private void Apply(Edit edit)
	{
		var change = Set(edit.Index, edit.Before, edit.After);
		undo.Push(edit);
		// Any new edit clears the redo history.
		redo.Clear();
		Changed?.Invoke(change, edit.Index);
	}

	/// <summary>
	/// Null after removes, null before inserts, otherwise replaces. Undo passes the pair swapped,
	/// so undoing an Add, whose Before is null, removes the item again.
	/// </summary>
	private AnnotationChange Set(int index, ImageAnnotation? before, ImageAnnotation? after)
	{
		if (after is null)
		{
			items.RemoveAt(index);
			return AnnotationChange.Remove;
		}
		if (before is null)
		{
			items.Insert(index, after.Clone());
			return AnnotationChange.Add;
		}
		items[index] = after.Clone();
		return AnnotationChange.Replace;
	}

	public void Undo()
	{
		if (!undo.TryPop(out var edit)) return;
		var change = Set(edit.Index, edit.After, edit.Before);
		redo.Push(edit);
		Changed?.Invoke(change, edit.Index);
	}

	public void Redo()
	{
		if (!redo.TryPop(out var edit)) return;
		var change = Set(edit.Index, edit.Before, edit.After);
		undo.Push(edit);
		Changed?.Invoke(change, edit.Index);
	}

	public System.Windows.Media.Imaging.BitmapSource Render(System.Windows.Media.Imaging.BitmapSource source)
	{
		var visual = new DrawingVisual();
		using (var context = visual.RenderOpen())
		{
			// Drawing is sized in pixels and the target is 96 DPI, so one unit is one pixel; the
			// clip cuts annotations off at the image edge.
			context.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
			context.PushClip(new RectangleGeometry(new Rect(0, 0, source.PixelWidth, source.PixelHeight)));
			foreach (var item in items) item.Draw(context, SketchEnabled);
			context.Pop();
		}
		var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
		bitmap.Render(visual);
		bitmap.Freeze();
		return bitmap;
	}

	// Renders on a dedicated STA thread whose dispatcher is shut down when the work is done.
	public Task<System.Windows.Media.Imaging.BitmapSource> RenderAsync(System.Windows.Media.Imaging.BitmapSource source)
	{
		// Items and the sketch flag are copied on the caller's thread, so later edits cannot reach
		// the export.
		var snapshot = items.Select(item => item.Clone()).ToArray();
		var sketch = SketchEnabled;
		var completion = new TaskCompletionSource<System.Windows.Media.Imaging.BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
		var thread = new Thread(() =>
		{
			try
			{
				var model = new AnnotationDocument { SketchEnabled = sketch };
				model.items.AddRange(snapshot);
				completion.SetResult(model.Render(source));
			}
			catch (Exception exception)
			{
				completion.SetException(exception);
			}
			finally
			{
				System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
			}
		}) { IsBackground = true, Name = "Screenshot export" };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		return completion.Task;
	}

	/// <summary>
	/// A null Before marks an insertion and a null After a removal at Index.
	/// </summary>
	private sealed record Edit(int Index, ImageAnnotation? Before, ImageAnnotation? After);
}
