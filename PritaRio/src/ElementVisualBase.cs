using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using System.ComponentModel;
using System.Collections.Generic;

/// <summary>
/// Base for an annotation's on-screen visual. It listens to its model and redraws the host when the
/// model changes, so Dispose must be called to detach that handler.
/// </summary>
internal abstract class ElementVisualBase : IDisposable
{
	protected readonly AnnotationLayer Host;
	private readonly IAnnotation _model;

	private readonly bool isInteractive = true;

	protected ElementVisualBase(AnnotationLayer host, IAnnotation model)
	{
		Host = host;
		_model = model;

		// The model may raise PropertyChanged while this constructor runs. Subclass fields are not
		// yet initialised at that point, so overrides of OnModelPropertyChanged must tolerate
		// that.
		var notifyPropertyChanged = GetModel();

		if (notifyPropertyChanged != null)
			notifyPropertyChanged.PropertyChanged += OnModelPropertyChanged;
	}

	/// <summary>
	/// Draws the element's content to the specified <see cref="DrawingContext"/>.
	/// </summary>
	public abstract void DrawContent(DrawingContext context);
	/// <summary>
	/// Determines whether the specified point hits the element.
	/// </summary>
	public abstract bool HitTest(Point point);

	protected bool IsInteractive() => isInteractive;

	public virtual bool NeedsMoreInput() => false;

	public IAnnotation GetModel() => _model;

	public DrawingPhase GetDrawingPhase() => GetModel().DrawingPhase;

	/// <summary>
	/// Any model property change invalidates the whole host layer, not just this element.
	/// </summary>
	protected virtual void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e) => Host?.InvalidateVisual();
	public void Dispose()
	{
		// Removes the same handler that the constructor added. Without this, the model keeps this
		// visual alive and keeps redrawing the host.
		var notifyPropertyChanged = GetModel();

		if (notifyPropertyChanged != null)
			notifyPropertyChanged.PropertyChanged -= OnModelPropertyChanged;
	}

	/// <summary>
	/// Determines whether the element's points span at least one unit horizontally or vertically.
	/// </summary>
	/// <returns><see langword="true"/> if the points have a significant extent; otherwise, <see langword="false"/>.</returns>
	public virtual bool HasSignificantExtent()
	{
		// A null from GetPoints is treated as no points, so only the extra point can count.
		var pointsList = GetPoints()?.ToList() ?? new List<Point>();

		if (GetExtraPoint() is { } extraPoint)
			pointsList.Add(extraPoint);

		// An element with no points at all is never significant.
		if (pointsList.Count == 0)
			return false;

		var minX = pointsList.Min(p => p.X);
		var maxX = pointsList.Max(p => p.X);
		var minY = pointsList.Min(p => p.Y);
		var maxY = pointsList.Max(p => p.Y);

		// Either axis is enough. For example, points (0,0) and (0.5,1) span 0.5 by 1, which is
		// significant; points (0,0) and (0.9,0.9) are not.
		return maxX - minX >= 1 || maxY - minY >= 1;
	}

	/// <summary>
	/// Renders the element to the specified <see cref="DrawingContext"/>.
	/// </summary>
	public virtual void Render(DrawingContext context) => DrawContent(context);
	/// <summary>
	/// Called before the element is rendered.
	/// </summary>
	public virtual void OnBeforeRender(DrawingContext context) { }
	/// <summary>
	/// Called after the element is rendered.
	/// </summary>
	public virtual void OnAfterRender(DrawingContext context) { }
	/// <summary>
	/// Renders the element at the specified position.
	/// </summary>
	public virtual void OnRenderAt(DrawingContext context, Point position) { }

	/// <summary>
	/// Draws a boxed, multi-line label next to the specified position.
	/// </summary>
	protected virtual void DrawLabel(DrawingContext context, IEnumerable<string> lines, Point position)
	{
		// The position is in image coordinates. The label is laid out in screen pixels, so its
		// size does not change with zoom.
		var localPosition = ToLocalPoint(position);
		var layout = new TextLayout(string.Join(Environment.NewLine, lines), Typeface.Default, 12, Brushes.White);

		// Throws if there are no text lines. An empty sequence still gives one empty line, so it
		// yields a zero-width box.
		var width = layout.TextLines.Max(line => line.Width);
		var height = layout.TextLines.Sum(line => line.Height);
		// The box sits 12 pixels right of and below the anchor, with 4 pixels of padding on each
		// side. For example, text 50x30 at screen (100,100) gives a box at (112,112) of size
		// 58x38.
		var bounds = new Rect(localPosition.X + 12, localPosition.Y + 12, width + 8, height + 8);

		context.DrawRectangle(new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)), new Pen(Brushes.White, 1), bounds);
		// Text starts inside the padding, so it never touches the border.
		layout.Draw(context, new Point(bounds.X + 4, bounds.Y + 4));
	}

	public virtual IEnumerable<Point>? GetPoints() => Enumerable.Empty<Point>();
	public virtual Point? GetExtraPoint() => null;

	public virtual void OnDragStarted(Point position) { }
	public virtual void OnDragging(Point start, Point current) { }
	public virtual void OnDragCompleted(Point start, Point end) { }

	/// <summary>
	/// Handles the pointer pressed event.
	/// </summary>
	/// <param name="e">The <see cref="PointerPressedEventArgs"/> instances containing the event data.</param>
	public virtual void OnPointerPressed(PointerPressedEventArgs e) { }
	/// <summary>
	/// Handles the pointer moved event.
	/// </summary>
	/// <param name="e">The <see cref="PointerEventArgs"/> instances containing the event data.</param>
	public virtual void OnPointerMoved(PointerEventArgs e) { }
	/// <summary>
	/// Handles the pointer released event.
	/// </summary>
	/// <param name="e">The <see cref="PointerReleasedEventArgs"/> instances containing the event data.</param>
	public virtual void OnPointerReleased(PointerReleasedEventArgs e) { }

	/// <summary>
	/// Handles the key pressed event.
	/// </summary>
	/// <param name="e">The <see cref="KeyEventArgs"/> instances containing the event data.</param>
	public virtual void OnKeyDown(KeyEventArgs e) { }
	/// <summary>
	/// Handles text input.
	/// </summary>
	/// <param name="e">The <see cref="TextInputEventArgs"/> instances containing the event data.</param>
	public virtual void OnTextInput(TextInputEventArgs e) { }

	/// <summary>
	/// Only notifies subclasses; the base class keeps no hover state.
	/// </summary>
	public virtual void OnHoverChanged(bool isHovered) { }
	/// <summary>
	/// Sets whether the element is selected.
	/// </summary>
	/// <param name="value"><see langword="true"/> if selected; otherwise, <see langword="false"/>.</param>
	public virtual void SetSelected(bool value) => GetModel().IsSelected = value;

	/// <summary>
	/// Converts a position on the host to an image position.
	/// </summary>
	/// <param name="position">The position to convert.</param>
	/// <returns>The converted image position.</returns>
	protected Point ToImagePoint(Point position) => Host.ToImagePoint(position);
	/// <summary>
	/// Converts an image position to a screen position.
	/// </summary>
	/// <param name="position">The position to convert.</param>
	/// <returns>The converted screen position.</returns>
	protected Point ToLocalPoint(Point position) => Host.ToScreenPoint(position);
	/// <summary>
	/// Converts image x and y coordinates to a screen position.
	/// </summary>
	/// <param name="x">The x coordinate.</param>
	/// <param name="y">The y coordinate.</param>
	/// <returns>The converted screen position.</returns>
	protected Point ToLocalPoint(double x, double y) => Host.ToScreenPoint(x, y, true);

	/// <summary>
	/// Euclidean distance. For example, (0,0) to (3,4) gives 5.
	/// </summary>
	protected static double Distance(Point x, Point y) => Math.Sqrt((x.X - y.X) * (x.X - y.X) + (x.Y - y.Y) * (x.Y - y.Y));
}
