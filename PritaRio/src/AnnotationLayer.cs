/*
 * Draws and edits image annotations over an AdvancedImageBox. Each IAnnotation in Annotations gets
 * an ElementVisualBase visual, held in a map, and those visuals draw through this layer's Draw
 * helpers, which convert image-space points to view coordinates from the box's viewport, offset
 * and zoom. Pointer, key and text events arrive through the public Handle methods, and ToolMode
 * decides what a press does: create a shape, delete or recolour an item, or arm an anchor drag. A
 * drawing item, set by StartDrawing or ActivateItem, takes all input until TryFinishDrawing
 * commits it or CancelEditing drops it. An anchor drag starts as a pending press and becomes a
 * drag only once the pointer moves.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Reactive;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SukiUI.Extensions;
using UVtools.AvaloniaControls;

internal sealed class AnnotationLayer : TemplatedControl
{
    #region Constants

    /// <summary>
    /// Hit detection radius in image-space pixels (same units as annotation coordinates).
    /// </summary>
    public static double HitTolerance = 1.0;
    /// <summary>
    /// Radius in image pixels; DrawHoverAnchor multiplies it by ZoomFactor, so at zoom 4 the marker
    /// has a radius of 8 view pixels. These are static fields, so a change affects every
    /// AnnotationLayer instance.
    /// </summary>
    public static double AnchorRadius = 2.0;
    public static Color SelectionFillColor = Colors.Indigo.WithAlpha(0.4);
    public static Color AnchorFillColor = Colors.White;
    public static Color AnchorStrokeColor = Colors.Black;
    /// <summary>
    /// In view pixels; unlike the radius, it is not multiplied by the zoom.
    /// </summary>
    public static double AnchorStrokeThickness = 2;
    public static Color HoverHighlightColor = Colors.DeepSkyBlue.WithAlpha(0.8);
    #endregion

    #region Properties

    /// <summary>
    /// Source of viewport, offset and zoom for every coordinate conversion; while it is null, the
    /// conversions return points unchanged and Render draws nothing.
    /// </summary>
    public static readonly StyledProperty<AdvancedImageBox?> ImageBoxProperty = AvaloniaProperty.Register<AnnotationLayer, AdvancedImageBox?>(nameof(ImageBox));
    public static readonly StyledProperty<IList<IAnnotation>?> AnnotationsProperty = AvaloniaProperty.Register<AnnotationLayer, IList<IAnnotation>?>(nameof(Annotations));
    /// <summary>
    /// Copied onto each new annotation by StartDrawing and onto a clicked item in Color mode,
    /// together with AnnotationStrokeColor.
    /// </summary>
    public static readonly StyledProperty<Color> AnnotationAnchorColorProperty = AvaloniaProperty.Register<AnnotationLayer, Color>(nameof(AnnotationAnchorColor), Colors.DarkMagenta);
    public static readonly StyledProperty<Color?> AnnotationDrawingAnchorColorProperty = AvaloniaProperty.Register<AnnotationLayer, Color?>(nameof(AnnotationDrawingAnchorColor));
    public static readonly StyledProperty<Color?> AnnotationDrawingStrokeColorProperty = AvaloniaProperty.Register<AnnotationLayer, Color?>(nameof(AnnotationDrawingStrokeColor));
    public static readonly StyledProperty<Color> AnnotationStrokeColorProperty = AvaloniaProperty.Register<AnnotationLayer, Color>(nameof(AnnotationStrokeColor), Colors.Magenta);
    /// <summary>
    /// Defaults to Info, where a press does nothing unless an item is already being drawn.
    /// </summary>
    public static readonly StyledProperty<AnnotationKind> ToolModeProperty = AvaloniaProperty.Register<AnnotationLayer, AnnotationKind>(nameof(ToolMode), AnnotationKind.Info);
    /// <summary>
    /// Exposed as a styled property so bindings can follow it; only the layer's own hover logic
    /// writes it.
    /// </summary>
    public static readonly StyledProperty<ElementVisualBase?> HoverItemProperty = AvaloniaProperty.Register<AnnotationLayer, ElementVisualBase?>(nameof(HoverItem));

    /// <summary>
    /// Also stays true after an item completes its phase while NeedsMoreInput still reports true.
    /// </summary>
    public bool IsDrawing => _drawingItem is not null;

    /// <summary>When true, automatically revert <see cref="ToolMode"/> to Info after any completed action.</summary>
    public bool AutoRevertToInfoMode { get; set; } = true;

    public AdvancedImageBox? ImageBox
    {
        get => GetValue(ImageBoxProperty);
        set => SetValue(ImageBoxProperty, value);
    }
    public IList<IAnnotation>? Annotations
    {
        get
        {
            // Reading this property never yields null: the first read stores a new empty
            // ObservableCollection through SetValue. That store also passes through the property
            // observer, which rebuilds the visual map.
            var annotations = GetValue(AnnotationsProperty);
            if (annotations is null)
            {
                annotations = new ObservableCollection<IAnnotation>();
                SetValue(AnnotationsProperty, annotations);
            }
            return annotations;
        }
        set => SetValue(AnnotationsProperty, value);
    }
    public Color AnnotationAnchorColor
    {
        get => GetValue(AnnotationAnchorColorProperty);
        set => SetValue(AnnotationAnchorColorProperty, value);
    }
    public Color? AnnotationDrawingAnchorColor
    {
        get => GetValue(AnnotationDrawingAnchorColorProperty);
        set => SetValue(AnnotationDrawingAnchorColorProperty, value);
    }
    public Color? AnnotationDrawingStrokeColor
    {
        get => GetValue(AnnotationDrawingStrokeColorProperty);
        set => SetValue(AnnotationDrawingStrokeColorProperty, value);
    }
    public Color AnnotationStrokeColor
    {
        get => GetValue(AnnotationStrokeColorProperty);
        set => SetValue(AnnotationStrokeColorProperty, value);
    }
    public AnnotationKind ToolMode
    {
        get => GetValue(ToolModeProperty);
        set => SetValue(ToolModeProperty, value);
    }
    public ElementVisualBase? HoverItem
    {
        get => GetValue(HoverItemProperty);
        // Callers that replace the hover item call OnHoverChanged(false) on the old one first, so
        // the visual can drop its highlighted state.
        private set => SetValue(HoverItemProperty, value);
    }
    #endregion

    #region Members

    // Maps each data object to its visual item so we can dispose on removal
    private readonly Dictionary<IAnnotation, ElementVisualBase> _visualMap = [];

    // Hover / tool state
    private Point? _hoverAnchor;           // anchor under the pointer on the hovered item (image coordinates)
    /// <summary>
    /// Kept in view coordinates and turned back into image coordinates only at render time, so the
    /// hover highlight follows the current zoom and pan.
    /// </summary>
    private Point? _hoverViewPos;          // latest pointer position in view coordinates

    // Item currently being drawn
    private ElementVisualBase? _drawingItem;

    // Anchor drag on an existing item
    private ElementVisualBase? _dragItem;
    /// <summary>
    /// The anchor's position as it was hit, passed unchanged to OnDragStarted, OnDragging and
    /// OnDragCompleted, so the item can tell which of its points is moving.
    /// </summary>
    private Point? _dragAnchor;
    /// <summary>
    /// Set only when a pending press turns into a drag in HandlePointerMoved. While it is true, new
    /// presses are ignored and the hover anchor is not drawn.
    /// </summary>
    private bool _isDragging;

    // Pending anchor press (drag starts once the pointer moves away)
    private Point? _selectClickViewPos;       // view position of the press
    /// <summary>
    /// Together with the two fields around it, records a press on an anchor in Edit mode; the press
    /// becomes a drag only if the pointer moves more than one view pixel before release.
    /// </summary>
    private ElementVisualBase? _selectClickedItem; // item hit on the press
    private Point? _selectClickedAnchor; // anchor hit on the press

    #endregion

    #region Constructor
    static AnnotationLayer()
    {
        // A class handler runs for each instance whenever ToolMode changes, including the
        // automatic reverts to Info made inside this class.
        ToolModeProperty.Changed.AddClassHandler<AnnotationLayer>((item, _) => item.OnToolModeChanged());
    }

    public AnnotationLayer()
    {
        // Focusable so that ActivateItem can give the layer keyboard focus while a text or shape
        // item is being drawn.
        Focusable = true;

        // Each ImageBox assignment subscribes to that box's PropertyChanged, so pans and zooms
        // repaint the annotations.
        this.GetObservable(ImageBoxProperty).Subscribe(new AnonymousObserver<AdvancedImageBox?>(SubscribeImageBoxPropertyChanges));
        // Replacing the Annotations list rebuilds every visual from scratch.
        this.GetObservable(AnnotationsProperty).Subscribe(new AnonymousObserver<IList<IAnnotation>?>(AnnotationsPropertyChanged));

        // Ensure the control receives pointer events even on transparent areas
        // and participates in hit testing.
        Background = Brushes.Transparent;
    }
    #endregion

    #region Functions

    #region Events

    private void SubscribeImageBoxPropertyChanges(AdvancedImageBox? c)
    {
        if (c is null) return;
        // Only a non-null box is hooked; clearing ImageBox leaves no new subscription.
        c.PropertyChanged += ImageBox_OnPropertyChanged;
    }

    private void ImageBox_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every screen position is derived from the image, viewport, offset and zoom, so a change
        // to any of them moves all drawn anchors.
        if (string.Equals(e.PropertyName, "Image", StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(AdvancedImageBox.ImageViewPort), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(AdvancedImageBox.Offset), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(AdvancedImageBox.ZoomFactor), StringComparison.Ordinal))
        {
            InvalidateVisual();
        }
    }

    private void AnnotationsPropertyChanged(IList<IAnnotation>? c)
    {
        // Disposes the old visuals and creates new ones for the new list, then resets hover and
        // drag state.
        ResetVisualItems();
    }

    private void OnToolModeChanged()
    {
        // Only a drawing that is still InProgress is dropped. TryFinishDrawing clears _drawingItem
        // before it reverts the mode, so a shape it has just committed is not cancelled here.
        if (_drawingItem is IInputHandler handler && handler.GetDrawingPhase() == DrawingPhase.InProgress)
        {
            CancelEditing();
        }

        // Hover and drag state belong to the previous mode and are cleared so that no stale anchor
        // is drawn or moved.
        HoverItem?.OnHoverChanged(false);
        HoverItem = null;
        _hoverAnchor = null;
        _isDragging = false;
        _dragItem = null;
        _dragAnchor = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Makes an existing visual the drawing item, so later key, text and pointer events go to it
    /// through IInputHandler.
    /// </summary>
    internal void ActivateItem(ElementVisualBase item)
    {
        _drawingItem = item;
        // Focus goes to the layer and then to the image box, which appears to handle the key and
        // text input passed on through HandleKeyDown and HandleTextInput.
        Focus();
        ImageBox?.Focus();
        InvalidateVisual();
    }

    #endregion

    #region Coordinate helpers

    /// <summary>
    /// Maps to the centre of the image pixel, not its top-left corner; all the Draw helpers use
    /// this overload.
    /// </summary>
    internal Point ToScreenPoint(Point imagePoint)
        => ToScreenPoint(imagePoint.X, imagePoint.Y, true);

    internal Point ToScreenPoint(double x, double y, bool withOffset)
    {
        if (ImageBox is null) return new Point(x, y);
        var viewport = ImageBox.GetImageViewPort();
        var offset = ImageBox.Offset;
        var z = ImageBox.ZoomFactor;

        // Image pixel x covers view pixels from viewport.X + x*z - offset.X. With viewport.X = 10,
        // offset.X = 40, z = 4 and x = 12, that gives 18, and the centre offset of z/2 = 2 makes
        // it 20.
        x = viewport.X + (x * z - offset.X);
        y = viewport.Y + (y * z - offset.Y);

        if (withOffset)
        {
            var centerOffset = GetPixelCenterOffset();
            x += centerOffset.X;
            y += centerOffset.Y;
        }

        return new Point(x, y);
    }

    private Point GetPixelCenterOffset()
    {
        if (ImageBox is null) return default;
        // Half of one image pixel in view units, so points land in the middle of zoomed pixels.
        var offsetD = ImageBox.ZoomFactor / 2;
        return new Point(offsetD, offsetD);
    }

    /// <summary>
    /// Inverse of ToScreenPoint without the centre offset, so a round trip adds half a pixel. With
    /// the values above, view x = 20 maps back to (20 - 10 + 40) / 4 = 12.5.
    /// </summary>
    internal Point ToImagePoint(Point point)
    {
        if (ImageBox is null)
            return point;
        var viewport = ImageBox.GetImageViewPort();
        var offset = ImageBox.Offset;

        var z = ImageBox.ZoomFactor;

        // Uses the box's current zoom; if ZoomFactor were zero, the division would give
        // infinities.
        var x = (point.X - viewport.X + offset.X) / z;
        var y = (point.Y - viewport.Y + offset.Y) / z;

        return new Point(x, y);
    }

    /// <summary>
    /// Returns the point from PointMath.FloorPoint shifted by half an image pixel on each axis. The
    /// forward and inverse transforms cancel, so the result is (x + 0.5, y + 0.5) whether or not
    /// ImageBox is set.
    /// </summary>
    internal Point ToCenteredImagePoint(Point point)
    {
        var (x, y) = PointMath.FloorPoint(point);

        var viewPos = ToScreenPoint(x, y, false);

        var zoomFactor = ImageBox?.ZoomFactor ?? 1;
        // Adds half a zoomed pixel in view space, which becomes exactly 0.5 image units after
        // ToImagePoint divides by the same zoom.
        viewPos = new Point(viewPos.X + zoomFactor / 2, viewPos.Y + zoomFactor / 2);

        return ToImagePoint(viewPos);
    }

    #endregion

    #region Drawing

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Reading Annotations here never sees null because of the lazy getter; the early return
        // really depends on ImageBox and its image.
        if (ImageBox?.Image is null || Annotations is null) return;

        // Picks up annotations added to the collection since the last reset, without rebuilding
        // the existing visuals.
        EnsureVisualItems();

        var viewport = ImageBox.GetImageViewPort();
        // Clipped to the image viewport, so anchors panned outside the image area are not drawn
        // over the rest of the control.
        using var clip = context.PushClip(viewport);

        // ---- Annotations ----
        foreach (var annotation in Annotations)
        {
            // Annotations without a visual, such as model types that CreateItemFor does not know,
            // are skipped.
            if (!_visualMap.TryGetValue(annotation, out var item)) continue;
            item.DrawContent(context);
            item.OnBeforeRender(context);
        }

        // ---- New-shape drawing in progress ----
        if (_drawingItem is not null)
            _drawingItem.Render(context);

        // ---- Hover anchor ----
        if (!_isDragging && HoverItem is not null && _hoverAnchor.HasValue)
        {
            // Suppressed during a drag because the dragged item redraws its own anchor at the new
            // position.
            DrawHoverAnchor(context, _hoverAnchor.Value);
        }

        // ---- Hover highlight ----
        if (HoverItem is not null && _hoverViewPos.HasValue)
        {
            // The stored view position is converted at render time, so the highlight matches the
            // current zoom even if the pointer has not moved.
            HoverItem.OnRenderAt(context, ToImagePoint(_hoverViewPos.Value));
        }
    }

    private void DrawHoverAnchor(DrawingContext context, Point imagePoint)
    {
        var viewPos = ToScreenPoint(imagePoint);
        var zoomFactor = ImageBox?.ZoomFactor ?? 1.0;

        // The radius scales with zoom while the pen thickness stays fixed in view pixels.
        double radius = AnchorRadius * zoomFactor;
        context.DrawEllipse(new SolidColorBrush(AnchorFillColor, 1), new Pen(new SolidColorBrush(AnchorStrokeColor, 1), AnchorStrokeThickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10), viewPos, radius, radius);
    }

    public void DrawPointMarker(DrawingContext context, Point center, int radius, IBrush brush, int thickness)
    {
        var viewCenter = ToScreenPoint(center);
        var zoomFactor = ImageBox?.ZoomFactor ?? 1.0;
        // radius is in image pixels and thickness in view pixels; at zoom 3 a radius of 5 draws a
        // 15-pixel circle with a pen of unchanged width.
        var viewRadius = radius * zoomFactor;
        context.DrawEllipse(null, new Pen(brush, thickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10), viewCenter, viewRadius, viewRadius);
    }

    public void DrawSegment(DrawingContext context, Point p1, Point p2, IBrush stroke, int strokeThickness)
    {
        // Anchor points locked in image space — stay fixed when panning
        var viewP1 = ToScreenPoint(p1);
        var viewP2 = ToScreenPoint(p2);

        // The stroke thickness is not scaled with zoom, so lines keep the same on-screen width at
        // every zoom level.
        context.DrawLine(new Pen(stroke, strokeThickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10), viewP1, viewP2);
    }

    public void DrawRectangleOutline(DrawingContext context, Point p1, Point p2, IBrush stroke, int strokeThickness)
    {
        // Anchor points locked in image space — stay fixed when panning
        var viewP1 = ToScreenPoint(p1);
        var viewP2 = ToScreenPoint(p2);

        // The corners are normalised, so a rectangle dragged in any direction still has a
        // non-negative size. View corners (50,20) and (10,60) give Rect(10,20,40,40).
        double x = Math.Min(viewP1.X, viewP2.X);
        double y = Math.Min(viewP1.Y, viewP2.Y);
        double w = Math.Max(viewP1.X, viewP2.X) - x;
        double h = Math.Max(viewP1.Y, viewP2.Y) - y;

        context.DrawRectangle(null, new Pen(stroke, strokeThickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10), new Rect(x, y, w, h));
    }

    public void DrawPolyline(DrawingContext context, IReadOnlyList<Point> points, IBrush stroke, double strokeThickness, bool close)
    {
        // One point or none draws nothing, and a closing segment would be meaningless.
        if (points.Count < 2)
            return;

        var viewPoints = points.Select(ToScreenPoint).ToList();
        for (int i = 0; i < viewPoints.Count - 1; i++)
            context.DrawLine(new Pen(stroke, strokeThickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10), viewPoints[i], viewPoints[i + 1]);

        // The closing segment joins the last point back to the first, making the outline of a
        // polygon.
        if (close)
            context.DrawLine(new Pen(stroke, strokeThickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10), viewPoints[^1], viewPoints[0]);
    }

    /// <summary>
    /// Draws two rays from the vertex and an arc between them. All three points are image
    /// coordinates converted through the centre-of-pixel mapping.
    /// </summary>
    public void DrawAngleMarker(DrawingContext context, Point p1, Point vertex, Point p2, IBrush stroke, int strokeThickness)
    {
        var viewP1 = ToScreenPoint(p1);
        var viewVertex = ToScreenPoint(vertex);
        var viewP2 = ToScreenPoint(p2);

        // Draw the two rays
        context.DrawLine(new Pen(stroke, strokeThickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10), viewVertex, viewP1);
        context.DrawLine(new Pen(stroke, strokeThickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10), viewVertex, viewP2);

        // Draw an arc between the two rays at the vertex
        var zoomFactor = ImageBox?.ZoomFactor ?? 1.0;

        // The angles are taken in view space, where y grows downward, so increasing Atan2 angles
        // turn clockwise on screen.
        var dx1 = viewP1.X - viewVertex.X;
        var dy1 = viewP1.Y - viewVertex.Y;
        var dx2 = viewP2.X - viewVertex.X;
        var dy2 = viewP2.Y - viewVertex.Y;

        var angle1 = Math.Atan2(dy1, dx1);
        var angle2 = Math.Atan2(dy2, dx2);

        // The sweep is normalised to [0, 2π) going from ray 1 to ray 2. For angle1 = 0 and angle2
        // = -π/2 the sweep is 3π/2, so the large arc is chosen.
        var sweepAngle = angle2 - angle1;
        if (sweepAngle < 0) sweepAngle += 2 * Math.PI;

        // 30 image pixels, converted to view pixels so that the arc grows with the zoom like the
        // rays.
        var arcRadiusScreen = 30 * zoomFactor;

        var arc = new StreamGeometry();
        using (var ctx = arc.Open())
        {
            var startPoint = new Point(viewVertex.X + arcRadiusScreen * Math.Cos(angle1), viewVertex.Y + arcRadiusScreen * Math.Sin(angle1));
            var endPoint = new Point(viewVertex.X + arcRadiusScreen * Math.Cos(angle2), viewVertex.Y + arcRadiusScreen * Math.Sin(angle2));
            var largeArc = sweepAngle > Math.PI;

            ctx.BeginFigure(startPoint, false);
            // Clockwise in view space matches the increasing-angle direction used to compute the
            // sweep, so the arc runs from ray 1 to ray 2 on that side.
            ctx.ArcTo(endPoint, new Size(arcRadiusScreen, arcRadiusScreen), 0, largeArc, SweepDirection.Clockwise, true);
        }

        context.DrawGeometry(null, new Pen(stroke, strokeThickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10), arc);
    }

    /// <summary>
    /// Text size scales with zoom, and the layout's origin is placed at the pixel-centre view
    /// position of point.
    /// </summary>
    public void DrawLabel(DrawingContext context, Point point, string text, IBrush foreground, float fontSize, int outlineThickness, IBrush? outlineBrush)
    {
        // Null or empty text draws nothing, including no outline.
        if (string.IsNullOrEmpty(text)) return;

        var zoomFactor = ImageBox?.ZoomFactor ?? 1.0;
        var viewCenter = ToScreenPoint(point);

        // The foreground layout is built before the outline, and both use the same zoomed font
        // size so their glyphs line up.
        var textLayout = new TextLayout(text, Typeface.Default, fontSize * zoomFactor, foreground);

        if (outlineThickness > 0)
        {
            outlineBrush ??= Brushes.Black;
            var textLayoutOutline = new TextLayout(text, Typeface.Default, fontSize * zoomFactor, outlineBrush);
            // The outline offset is in view pixels and does not scale with zoom. It is drawn as
            // four shifted copies: left, right, up and down.
            var offsetValue = outlineThickness;
            textLayoutOutline.Draw(context, new Point(viewCenter.X - offsetValue, viewCenter.Y));
            textLayoutOutline.Draw(context, new Point(viewCenter.X + offsetValue, viewCenter.Y));
            textLayoutOutline.Draw(context, new Point(viewCenter.X, viewCenter.Y - offsetValue));
            textLayoutOutline.Draw(context, new Point(viewCenter.X, viewCenter.Y + offsetValue));
        }

        // Drawn last, so it sits on top of the four outline copies.
        textLayout.Draw(context, viewCenter);
    }

    #endregion

    #region Items management

    /// <summary>
    /// Disposes every existing visual before the map is cleared, so visuals for removed annotations
    /// are not left alive.
    /// </summary>
    private void ResetVisualItems()
    {
        // Dispose old visuals
        foreach (var item in _visualMap.Values)
            item.Dispose();
        _visualMap.Clear();

        // Only reached with an explicitly set null list, because the getter replaces null with a
        // new collection.
        if (Annotations is null) return;

        foreach (var annotation in Annotations)
        {
            var visual = CreateItemFor(annotation);
            if (visual is not null)
                _visualMap[annotation] = visual;
        }

        // Any hovered or dragged visual was just disposed, so references to it are dropped.
        HoverItem?.OnHoverChanged(false);
        HoverItem = null;
        _hoverAnchor = null;
        _dragItem = null;
        _dragAnchor = null;
        _isDragging = false;
    }

    private void EnsureVisualItems()
    {
        if (Annotations is null) return;
        foreach (var annotation in Annotations)
        {
            // Only missing entries are created; existing visuals keep their state, such as hover
            // or a drag in progress.
            if (!_visualMap.ContainsKey(annotation))
            {
                var visual = CreateItemFor(annotation);
                if (visual is not null)
                    _visualMap[annotation] = visual;
            }
        }
    }

    /// <summary>
    /// The first matching pattern wins, so the order of cases matters if any of these model types
    /// derives from another one listed later. Unknown types yield null and are neither drawn nor
    /// hit-tested.
    /// </summary>
    private ElementVisualBase? CreateItemFor(IAnnotation data) => data switch
    {
        LineAnnotation2 l => new LineDrawingTool(this, l),
        ConnectorAnnotation r => new RectangleTool(this, r),
        CircleAnnotation c => new CircleTool(this, c),
        LineAnnotation a => new AngleMeasureTool(this, a),
        ColorPointAnnotation p => new PolygonDrawTool(this, p),
        TextAnnotation t => new TextAnnotationTool(this, t),
        _ => null
    };

    /// <summary>
    /// While an item is being drawn it receives every key, and each key may complete or cancel it
    /// through TryFinishDrawing.
    /// </summary>
    public void HandleKeyDown(KeyEventArgs e)
    {
        // If an annotation is being drawn, forward the key to it
        if (_drawingItem is IInputHandler handler)
        {
            // The key goes to the drawing item even if it is Escape, so the item decides itself
            // how Escape affects it.
            handler.OnKeyDown(e);
            TryFinishDrawing(handler);
            InvalidateVisual();
            return;
        }

        // Escape cancels an in-progress drawing
        if (e.Key == Key.Escape)
        {
            CancelEditing();
        }
    }

    /// <summary>
    /// Losing capture ends any drag without calling OnDragCompleted, so the item's last OnDragging
    /// position is what remains.
    /// </summary>
    public void HandlePointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        _isDragging = false;
        _dragItem = null;
        _dragAnchor = null;

        HoverItem?.OnHoverChanged(false);
        HoverItem = null;
        _hoverAnchor = null;
    }

    /// <summary>
    /// Only hover state is cleared; a pending press or an active drag is left untouched.
    /// </summary>
    public void ClearHover(PointerEventArgs e)
    {
        HoverItem?.OnHoverChanged(false);
        HoverItem = null;
        _hoverAnchor = null;

        InvalidateVisual();
    }

    public void HandlePointerPressed(PointerPressedEventArgs e)
    {
        if (ImageBox?.Image is null) return;

        // Only left-button presses are handled; other buttons change nothing.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        var viewPos = e.GetPosition(this);

        var imagePos = ToImagePoint(viewPos);

        // A second press during a drag is ignored, so the drag completes only on release or on
        // loss of capture.
        if (_isDragging) return;

        // 1. An annotation is being drawn — it owns the press
        if (_drawingItem is IInputHandler handler)
        {
            // The drawing item takes the press in any mode, so a multi-click shape keeps
            // collecting points even after ToolMode changes without cancelling it.
            handler.OnPointerPressed(e);
            TryFinishDrawing(handler);
            InvalidateVisual();
            return;
        }

        // 2. Info mode — nothing to do
        if (ToolMode == AnnotationKind.Info) return;

        // 3. Edit mode — hit-test handles and items
        if (ToolMode == AnnotationKind.Edit)
        {
            // In Edit mode a double click on an item goes straight to that item's own
            // OnPointerPressed and clears any pending drag press.
            var hitItem = HitTestItem(imagePos);
            if (e.ClickCount == 2 && hitItem != null)
            {
                _selectClickViewPos = null;
                _selectClickedItem = null;
                _selectClickedAnchor = null;
                hitItem.OnPointerPressed(e);
                InvalidateVisual();
                return;
            }
            if (hitItem is not null)
            {
                // A single press only arms a drag when it lands on an anchor. HitTestItem already
                // matched an anchor, so this usually succeeds and returns that stored anchor
                // point.
                var hitAnchor = HitTestAnchor(hitItem, imagePos);
                // If clicked on an anchor, record it so a drag can start on move
                if (hitAnchor.HasValue)
                {
                    _selectClickViewPos = e.GetPosition(this);
                    _selectClickedItem = hitItem;
                    _selectClickedAnchor = hitAnchor.Value;
                }
            }
        }

        // 4. Delete mode — remove the top item under the cursor
        if (ToolMode == AnnotationKind.Delete)
        {
            var anchorImagePos = ToImagePoint(e.GetPosition(this));
            var hit = HitTestItem(anchorImagePos);
            if (hit is not null)
            {
                // The model is removed from the list and the visual from the map before the visual
                // is disposed, so Render and the hit tests stop seeing it.
                Annotations?.Remove(hit.GetModel());
                _visualMap.Remove(hit.GetModel());
                if (ReferenceEquals(HoverItem, hit))
                {
                    HoverItem.OnHoverChanged(false);
                    HoverItem = null;
                }
                if (_hoverAnchor.HasValue) _hoverAnchor = null;
                hit.Dispose();
                InvalidateVisual();
            }

            // The mode reverts even when the click hit nothing, so one click always ends Delete
            // mode while AutoRevertToInfoMode is set.
            if (AutoRevertToInfoMode)
                ToolMode = AnnotationKind.Info;
            return;
        }

        // 5. Color mode — assign the current draw colors to the topmost item
        if (ToolMode == AnnotationKind.Color)
        {
            var anchorImagePos = ToImagePoint(e.GetPosition(this));
            var hit = HitTestItem(anchorImagePos);
            if (hit is not null)
            {
                // Only the model's colours change; the visual is expected to read them on its next
                // draw, so InvalidateVisual is enough.
                hit.GetModel().StrokeColor = AnnotationStrokeColor;
                hit.GetModel().AnchorColor = AnnotationAnchorColor;
                InvalidateVisual();
            }

            if (AutoRevertToInfoMode)
                ToolMode = AnnotationKind.Info;
            return;
        }

        // 6. Edit / Delete mode — if the click landed on an existing annotation, do not create a new one
        if (ToolMode == AnnotationKind.Edit || ToolMode == AnnotationKind.Delete)
        {
            // In Edit mode a press on an item stops here. A press on empty space reaches
            // StartDrawing, which returns at once because Edit maps to no annotation type.
            if (HitTestItem(imagePos) != null) return;
        }

        // 7. Otherwise — start creating a new annotation in the selected tool mode
        StartDrawing(e);
    }

    public void HandlePointerMoved(PointerEventArgs e)
    {
        var viewMovePos = e.GetPosition(this);
        // Stored before any early return so that the hover highlight and render always use the
        // latest pointer position.
        _hoverViewPos = viewMovePos;
        var imagePos = ToImagePoint(viewMovePos);

        // Start dragging the pressed anchor once the pointer moves far enough
        if (_selectClickedItem is not null && _selectClickViewPos.HasValue && _selectClickedAnchor.HasValue
            && PointDistance(viewMovePos, _selectClickViewPos.Value) > 1.0)
        {
            // A press turns into a drag after moving more than 1.0 view pixel, so a slight jitter
            // while clicking does not move the anchor.
            _dragItem = _selectClickedItem;
            _dragAnchor = _selectClickedAnchor;
            _isDragging = true;
            _dragItem.OnDragStarted(_dragAnchor.Value);
            _selectClickedItem = null;
            _selectClickViewPos = null;
            _selectClickedAnchor = null;
        }

        // Active anchor drag
        if (_isDragging && _dragItem is not null && _dragAnchor.HasValue)
        {
            // The item receives the original anchor and the current image position on every move,
            // not an incremental delta.
            _dragItem.OnDragging(_dragAnchor.Value, imagePos);
            // Clear hover state
            HoverItem = null;
            _hoverAnchor = null;

            InvalidateVisual();
            return;
        }

        // The drawing item follows the pointer, for example to stretch a shape, and may complete
        // during a move.
        if (_drawingItem is IInputHandler handler)
        {
            handler.OnPointerMoved(e);
            TryFinishDrawing(handler);
            InvalidateVisual();
            return;
        }

        // Info mode — clear any hover state
        if (ToolMode == AnnotationKind.Info)
        {
            // Info mode shows no hover, and repaints only when something was actually highlighted
            // before.
            if (HoverItem != null || _hoverAnchor.HasValue)
            {
                HoverItem?.OnHoverChanged(false);
                HoverItem = null;
                _hoverAnchor = null;

                InvalidateVisual();
            }

            return;
        }

        // hover / highlight under cursor
        var newHover = HitTestItem(imagePos);
        var hoverChanged = false;

        if (!ReferenceEquals(newHover, HoverItem))
        {
            HoverItem?.OnHoverChanged(false);
            newHover?.OnHoverChanged(true);
            HoverItem = newHover;
            hoverChanged = true;
        }

        if (HoverItem is not null)
        {
            var nearPoint = HitTestAnchor(HoverItem, imagePos);
            // The anchor is tracked separately from the item so that moving between anchors on the
            // same item still repaints.
            if (nearPoint != _hoverAnchor)
            {
                _hoverAnchor = nearPoint;
                hoverChanged = true;
            }
        }
        else if (_hoverAnchor.HasValue)
        {
            _hoverAnchor = null;
            hoverChanged = true;
        }

        if (HoverItem is not null)
        {
            // While an item is hovered, every move repaints so that OnRenderAt can follow the
            // pointer.
            hoverChanged = true;
        }

        if (hoverChanged)
            InvalidateVisual();
    }

    public void HandlePointerReleased(PointerReleasedEventArgs e)
    {
        var viewPos = e.GetPosition(this);
        var imagePos = ToImagePoint(viewPos);

        // Clear pending anchor press
        if (_selectClickedItem is not null)
        {
            // Releasing without having moved cancels the pending press, so a plain click on an
            // anchor never starts a drag.
            _selectClickedItem = null;
            _selectClickViewPos = null;
            _selectClickedAnchor = null;
        }

        // Finish anchor drag
        if (_isDragging && _dragItem is not null && _dragAnchor.HasValue)
        {
            // The final image position is handed over once, and the drag state is reset afterwards
            // whatever the item does with it.
            _dragItem.OnDragCompleted(_dragAnchor.Value, imagePos);
            _isDragging = false;
            _dragItem = null;
            _dragAnchor = null;
            InvalidateVisual();
            return;
        }

        // The release is forwarded only when no drag was finished, which gives an anchor drag
        // precedence over a drawing item.
        if (_drawingItem is IInputHandler handler)
        {
            handler.OnPointerReleased(e);
            TryFinishDrawing(handler);
            InvalidateVisual();
            return;
        }
    }

    public void HandlePointerWheel(PointerWheelEventArgs e)
    {
    }

    /// <summary>
    /// Unlike key and pointer input, text input never calls TryFinishDrawing, so typing alone
    /// cannot complete or cancel the item.
    /// </summary>
    public void HandleTextInput(TextInputEventArgs e)
    {
        // Forward printable characters to the annotation being drawn
        if (_drawingItem is IInputHandler handler)
        {
            handler.OnTextInput(e);
            InvalidateVisual();
            return;
        }
    }

    #endregion

    #region Create item for draw

    private IAnnotation? CreateDrawingAnnotationFromCurrentTool()
    {
        // Info, Edit, Delete and Color map to no type and yield null, which makes StartDrawing a
        // no-op in those modes.
        return ToolMode switch
        {
            AnnotationKind.Line => new LineAnnotation2(),
            AnnotationKind.Rectangle => new ConnectorAnnotation(),
            AnnotationKind.Circle => new CircleAnnotation(),
            AnnotationKind.Angle => new LineAnnotation(),
            AnnotationKind.Polygon => new ColorPointAnnotation(),
            AnnotationKind.Text => new TextAnnotation(),
            _ => null
        };
    }

    private void StartDrawing(PointerPressedEventArgs e)
    {
        if (ImageBox?.Image is null) return;

        var annotation = CreateDrawingAnnotationFromCurrentTool();
        if (annotation is null) return;

        // The current layer colours are copied into the model before its visual is built, so the
        // visual sees them from its first frame.
        annotation.StrokeColor = AnnotationStrokeColor;
        annotation.AnchorColor = AnnotationAnchorColor;
        var item = CreateItemFor(annotation);
        if (item is null) return;

        // The model is added to the list and the map before the press is forwarded, so the shape
        // renders while it is still being drawn.
        Annotations?.Add(annotation);
        _visualMap[annotation] = item;
        // From here on, every pointer, key and text event goes to this item until it is committed
        // or cancelled.
        _drawingItem = item;

        // The opening press is forwarded straight away; a shape that completes on a single press
        // is finished or dropped at once.
        if (item is IInputHandler handler)
        {
            handler.OnPointerPressed(e);
            TryFinishDrawing(handler);
        }

        InvalidateVisual();
    }

    /// <summary>Drops the annotation being drawn and removes it from <see cref="Annotations"/>.</summary>
    public void CancelEditing()
    {
        // The handler resets its own input state before its model is removed.
        if (_drawingItem is IInputHandler handler)
            handler.ResetInput();

        if (_drawingItem is not null)
        {
            // A reverse lookup from visual to model, because the map is keyed by annotation; a
            // miss returns a default pair whose Key is null.
            var entry = _visualMap.FirstOrDefault(pair => ReferenceEquals(pair.Value, _drawingItem));
            if (entry.Key is not null)
            {
                Annotations?.Remove(entry.Key);
                _visualMap.Remove(entry.Key);
            }
        }

        // The visual is disposed even if no map entry was found, for example when the item came
        // from ActivateItem and was already removed.
        _drawingItem?.Dispose();
        _drawingItem = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Commits the annotation being drawn once its drawing phase is completed.
    /// Shapes without a significant extent are cancelled instead.
    /// </summary>
    private void TryFinishDrawing(IInputHandler handler)
    {
        // Without an image there is nothing to anchor the shape to, so any drawing is dropped.
        if (ImageBox?.Image is null)
        {
            CancelEditing();
            return;
        }

        // An InProgress or other non-completed phase leaves the item active for more input.
        if (handler.GetDrawingPhase() != DrawingPhase.Completed) return;

        if (handler is ElementVisualBase item)
        {
            // When NeedsMoreInput is true, the item stays the drawing item after completion and
            // keeps receiving input.
            if (item.NeedsMoreInput()) return;

            // A shape with no significant extent, such as a click without dragging, is removed
            // instead of kept.
            if (!item.HasSignificantExtent())
            {
                CancelEditing();
                return;
            }

            // StartDrawing has normally added the model already; the Contains check prevents a
            // duplicate and re-adds the model if it was removed in the meantime.
            if (Annotations is not null && !Annotations.Contains(item.GetModel()))
                Annotations.Add(item.GetModel());
        }

        // Cleared before the mode reverts, so the ToolMode change handler sees no drawing item and
        // does not cancel the committed shape.
        _drawingItem = null;
        if (AutoRevertToInfoMode)
            ToolMode = AnnotationKind.Info;
    }

    #endregion

    #region Hit-testing

    private ElementVisualBase? HitTestItem(Point imagePoint)
    {
        EnsureVisualItems();

        var hitRadius = HitTolerance;
        // Walks the map's values in reverse enumeration order and returns the first item that has
        // an anchor or extra point within HitTolerance. A point on a line between anchors does not
        // count as a hit.
        foreach (var item in _visualMap.Values.Reverse())
        {
            var extraPoint = item.GetExtraPoint();
            // The extra point is tested before the regular anchors, for each item in turn.
            if (extraPoint.HasValue && PointDistance(extraPoint.Value, imagePoint) <= hitRadius)
                return item;

            foreach (var point in item.GetPoints())
            {
                if (PointDistance(point, imagePoint) <= hitRadius)
                    return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the item's stored anchor rather than the pointer position, so a drag identifies the
    /// exact point it moves. The extra point wins when both are in range.
    /// </summary>
    private Point? HitTestAnchor(ElementVisualBase item, Point imagePoint)
    {
        var hitRadius = HitTolerance;

        var extraPoint = item.GetExtraPoint();
        if (extraPoint.HasValue && PointDistance(extraPoint.Value, imagePoint) <= hitRadius)
            return extraPoint.Value;

        foreach (var point in item.GetPoints())
        {
            if (PointDistance(point, imagePoint) <= hitRadius)
            {
                return point;
            }
        }

        return null;
    }

    #endregion

    #region Distance helpers

    /// <summary>
    /// Plain Euclidean distance in whatever units it is given; the hit tests pass image-space
    /// points.
    /// </summary>
    private static double PointDistance(Point a, Point b)
    {
        // With points (0,0) and (3,4) this returns 5.
        var dx = a.X - b.X; var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    #endregion

    #endregion
}
