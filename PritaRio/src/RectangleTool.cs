/*
 * Lets the user draw a rectangle annotation, then resize or move it through nine drag handles:
 * four corners, four edge midpoints and the center. Drawing moves the shared ConnectorAnnotation
 * through three phases: a press starts it at NotStarted, moves update P2 while IsDrawing, and
 * release sets HasDrawn. Later edits go through OnDragStarted, which picks a handle from the start
 * point, and OnDragging, which rebuilds P1 and P2 from values saved at drag start. Hovering near a
 * handle draws a readout of coordinates or sizes. The render hooks draw the outline, a highlight
 * when selected, and anchor dots when selected, interactive or hovered.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Collections.Generic;

internal sealed class RectangleTool(AnnotationLayer canvasVM, ConnectorAnnotation shapeModel)
    : ElementVisualBase(canvasVM, shapeModel), IInputHandler {
    /// <summary>
    /// Which part of the rectangle the current drag edits; None means no handle was within
    /// AnchorRadius when the drag began.
    /// </summary>
    private enum DragHandle {
        None,
        Moving,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Top,
        Bottom,
        Left,
        Right
    }

    /// <summary>
    /// This is the hit distance, in image units, for picking a handle in OnDragStarted and for
    /// showing a readout in OnRenderAt.
    /// </summary>
    private const double AnchorRadius = 5;

    /// <summary>
    /// Set by OnHoverChanged and read by OnBeforeRender, so anchors also show while the pointer is
    /// over the shape.
    /// </summary>
    private bool isSelfOnCursor;
    /// <summary>
    /// Corner and pointer positions saved by OnDragStarted; each OnDragging step starts from these,
    /// not from the previous step, so steps do not build up rounding drift.
    /// </summary>
    private Point dragStartP1;
    private Point dragStartP2;
    private Point dragStartPointer;
    private DragHandle dragType;

    private ConnectorAnnotation RectangleShape =>
        (ConnectorAnnotation)GetModel();



    /// <summary>
    /// Returns the shape to NotStarted with both points at the origin, which is the only state in
    /// which OnPointerPressed starts a new rectangle.
    /// </summary>
    public void ResetInput() {
        RectangleShape.DrawingPhase = DrawingPhase.NotStarted;
        RectangleShape.P1 = new Point();
        RectangleShape.P2 = new Point();
    }

    public override void OnPointerPressed(PointerPressedEventArgs e) {
        // A press during or after drawing is ignored, so one tool instance draws only one
        // rectangle until ResetInput runs.
        if (RectangleShape.DrawingPhase != DrawingPhase.NotStarted) {
            return;
        }

        var imagePoint = ToImagePoint(e.GetPosition(Host));
        var pointOnCanvas = PointMath.FloorPoint(Host.ToCenteredImagePoint(imagePoint));

        // Both corners start at the same point, giving a zero-size rectangle until the pointer
        // moves.
        RectangleShape.P1 = pointOnCanvas;
        RectangleShape.P2 = pointOnCanvas;
        RectangleShape.DrawingPhase = DrawingPhase.IsDrawing;
        GetModel().IsSelected = true;
    }

    public override void OnPointerMoved(PointerEventArgs e) {
        if (RectangleShape.DrawingPhase != DrawingPhase.IsDrawing) {
            return;
        }

        var imagePoint = ToImagePoint(e.GetPosition(Host));

        // Only P2 follows the pointer; P1 stays where the press landed, so the rectangle may
        // extend in any direction from it.
        RectangleShape.P2 = PointMath.FloorPoint(imagePoint);
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e) {
        if (RectangleShape.DrawingPhase != DrawingPhase.IsDrawing) {
            return;
        }

        var imagePoint = ToImagePoint(e.GetPosition(Host));

        RectangleShape.P2 = PointMath.FloorPoint(imagePoint);
        RectangleShape.DrawingPhase = DrawingPhase.HasDrawn;
    }



    /// <summary>
    /// Counts as significant when either side spans at least one unit, so a flat line counts: P1
    /// (5,5) and P2 (5,9) give deltaX 0 and deltaY 4, which returns true.
    /// </summary>
    public override bool HasSignificantExtent() {
        var deltaX = Math.Abs(RectangleShape.P2.X - RectangleShape.P1.X);
        var deltaY = Math.Abs(RectangleShape.P2.Y - RectangleShape.P1.Y);
        return deltaX >= 1 || deltaY >= 1;
    }



    /// <summary>
    /// Draws the outline in the shape's own stroke colour and thickness.
    /// </summary>
    public override void DrawContent(DrawingContext dc) {
        Host.DrawRectangleOutline(dc, RectangleShape.P1, RectangleShape.P2, new SolidColorBrush(RectangleShape.StrokeColor), RectangleShape.StrokeThickness);
    }

    public override void OnBeforeRender(DrawingContext dc) {
        if (!GetModel().IsSelected && !IsInteractive() && !isSelfOnCursor) {
            return;
        }
        DrawAnchors(dc);
    }

    /// <summary>
    /// The outline colour is an even mix of stroke and anchor colours at 0.8 alpha, which sets it
    /// apart from the plain outline from DrawContent.
    /// </summary>
    public override void Render(DrawingContext dc) {
        var color = ColorExtensions2.Blend(RectangleShape.StrokeColor, RectangleShape.AnchorColor, 0.5);
        color = SukiUI.Extensions.ColorExtensions.WithAlpha(color, 0.8);

        var brush = new SolidColorBrush(color);

        Host.DrawRectangleOutline(dc, RectangleShape.P1, RectangleShape.P2, brush, RectangleShape.StrokeThickness);
    }

    /// <summary>
    /// Selected shapes get an anchor-coloured outline 2 units thicker than the stroke, drawn after
    /// the main render.
    /// </summary>
    public override void OnAfterRender(DrawingContext dc) {
        if (!GetModel().IsSelected) {
            return;
        }

        var brush = new SolidColorBrush(RectangleShape.AnchorColor);
        Host.DrawRectangleOutline(dc, RectangleShape.P1, RectangleShape.P2, brush, RectangleShape.StrokeThickness + 2);
    }

    /// <summary>
    /// Draws nine dots: four corners, four edge midpoints and the center from GetExtraPoint.
    /// </summary>
    private void DrawAnchors(DrawingContext dc) {
        var (p1, p2, p3, p4) = GetOrderedAnchorPoints();
        var (a1, a2, a3, a4) = GetHalfWayAnchorPoints();
        var centerAnchor = GetExtraPoint();

        DrawAnchor(dc, p1);
        DrawAnchor(dc, p2);
        DrawAnchor(dc, p3);
        DrawAnchor(dc, p4);
        DrawAnchor(dc, a1);
        DrawAnchor(dc, a2);
        DrawAnchor(dc, a3);
        DrawAnchor(dc, a4);
        if (centerAnchor.HasValue) {
            DrawAnchor(dc, centerAnchor.Value);
        }
    }

    private void DrawAnchor(DrawingContext dc, Point point) {
        var visualPoint = ToLocalPoint(point);

        // The dot radius is HitTolerance scaled by the image box zoom, or by 1 when there is no
        // image box.
        var scale = Host.ImageBox?.ZoomFactor ?? 1;
        var radius = AnnotationLayer.HitTolerance * scale;

        dc.DrawEllipse(new SolidColorBrush(RectangleShape.AnchorColor), null, visualPoint, radius, radius);
    }



    /// <summary>
    /// Yields eight points, corners first and then the top, bottom, left and right midpoints; the
    /// center is left out here and given by GetExtraPoint.
    /// </summary>
    public override IEnumerable<Point> GetPoints() {
        var (p1, p2, p3, p4) = GetOrderedAnchorPoints();
        var (a1, a2, a3, a4) = GetHalfWayAnchorPoints();

        yield return p1;
        yield return p2;
        yield return p3;
        yield return p4;
        yield return a1;
        yield return a2;
        yield return a3;
        yield return a4;
    }

    /// <summary>
    /// Always returns the center of the two corners, so callers' null checks on it never fail.
    /// </summary>
    public override Point? GetExtraPoint() {
        return new Point(
            (RectangleShape.P1.X + RectangleShape.P2.X) / 2,
            (RectangleShape.P1.Y + RectangleShape.P2.Y) / 2
        );
    }

    /// <summary>
    /// Builds the corners from min and max of both points, so the result does not depend on which
    /// point is P1.
    /// </summary>
    private (Point, Point, Point, Point) GetOrderedAnchorPoints() {
        var left = Math.Min(RectangleShape.P1.X, RectangleShape.P2.X);
        var right = Math.Max(RectangleShape.P1.X, RectangleShape.P2.X);
        var top = Math.Min(RectangleShape.P1.Y, RectangleShape.P2.Y);
        var bottom = Math.Max(RectangleShape.P1.Y, RectangleShape.P2.Y);

        var topLeft = new Point(left, top);
        var topRight = new Point(right, top);
        var bottomLeft = new Point(left, bottom);
        var bottomRight = new Point(right, bottom);

        return (topLeft, topRight, bottomLeft, bottomRight);
    }

    /// <summary>
    /// For P1 (10,20) and P2 (30,60) this gives top (20,20), bottom (20,60), left (10,40) and right
    /// (30,40).
    /// </summary>
    private (Point, Point, Point, Point) GetHalfWayAnchorPoints() {
        var (tl, tr, bl, br) = GetOrderedAnchorPoints();

        var top = new Point(
            (tl.X + tr.X) / 2,
            tl.Y
        );
        var bottom = new Point(
            (bl.X + br.X) / 2,
            bl.Y
        );
        var left = new Point(
            tl.X,
            (tl.Y + bl.Y) / 2
        );
        var right = new Point(
            tr.X,
            (tr.Y + br.Y) / 2
        );

        return (top, bottom, left, right);
    }

    public override void OnDragStarted(Point startPoint) {
        dragStartP1 = RectangleShape.P1;
        dragStartP2 = RectangleShape.P2;
        dragStartPointer = startPoint;
        var (tl, tr, bl, br) = GetOrderedAnchorPoints();
        var (top, bottom, left, right) = GetHalfWayAnchorPoints();
        var castMidPoint = GetExtraPoint();

        // The center is checked first, so on a small rectangle it wins over corners in range: with
        // P1 (0,0), P2 (4,4) and a start at (1,1), both the center and the top-left corner are
        // about 1.41 away, and Moving is chosen. After that the order is corners, then edge
        // midpoints.
        if (castMidPoint != null && Distance(startPoint, castMidPoint.Value) < AnchorRadius) {
            dragType = DragHandle.Moving;
        }
        else if (Distance(startPoint, tl) < AnchorRadius) {
            dragType = DragHandle.TopLeft;
        }
        else if (Distance(startPoint, tr) < AnchorRadius) {
            dragType = DragHandle.TopRight;
        }
        else if (Distance(startPoint, bl) < AnchorRadius) {
            dragType = DragHandle.BottomLeft;
        }
        else if (Distance(startPoint, br) < AnchorRadius) {
            dragType = DragHandle.BottomRight;
        }
        else if (Distance(startPoint, top) < AnchorRadius) {
            dragType = DragHandle.Top;
        }
        else if (Distance(startPoint, bottom) < AnchorRadius) {
            dragType = DragHandle.Bottom;
        }
        else if (Distance(startPoint, left) < AnchorRadius) {
            dragType = DragHandle.Left;
        }
        else if (Distance(startPoint, right) < AnchorRadius) {
            dragType = DragHandle.Right;
        }
        else {
            dragType = DragHandle.None;
        }
    }



    public override void OnDragging(Point startPoint, Point currentPoint) {
        var logicPoint = PointMath.FloorPoint(currentPoint);

        // Each case rebuilds the shape from the saved start corners, treating P1 as top-left and
        // P2 as bottom-right. A drag with handle None matches no case, so only NormalizeCorners
        // runs.
        switch (dragType) {
            case DragHandle.Moving: {
                    // The pointer offset moves P1, and P2 is shifted by the change P1 actually got
                    // after conversion, so the size stays the same. For example, with start P1
                    // (10,10), P2 (30,40), pointer start (20,25) and current (25,27), diff is
                    // (5,2); if the conversion leaves (15,12) as is, the result is P1 (15,12) and
                    // P2 (35,42).
                    var diff = logicPoint - dragStartPointer;
                    var p1Calc = dragStartP1 + diff;
                    var p1New = PointMath.FloorPoint(Host.ToCenteredImagePoint(p1Calc));
                    var p1Delta = p1New - dragStartP1;
                    RectangleShape.P1 = p1New;
                    RectangleShape.P2 = PointMath.FloorPoint(dragStartP2 + p1Delta);
                    break;
                }
            case DragHandle.TopLeft:
                RectangleShape.P1 = PointMath.FloorPoint(Host.ToCenteredImagePoint(logicPoint));
                RectangleShape.P2 = dragStartP2;
                break;
            // A corner that mixes both points takes its X from one point and its Y from the other,
            // and leaves the opposite coordinates fixed.
            case DragHandle.TopRight: {
                    var point = PointMath.FloorPoint(Host.ToCenteredImagePoint(logicPoint));
                    RectangleShape.P1 = PointMath.FloorPoint(new Point(dragStartP1.X, point.Y));
                    RectangleShape.P2 = PointMath.FloorPoint(new Point(point.X, dragStartP2.Y));
                    break;
                }
            case DragHandle.BottomLeft: {
                    var point = PointMath.FloorPoint(Host.ToCenteredImagePoint(logicPoint));
                    RectangleShape.P1 = PointMath.FloorPoint(new Point(point.X, dragStartP1.Y));
                    RectangleShape.P2 = PointMath.FloorPoint(new Point(dragStartP2.X, point.Y));
                    break;
                }
            case DragHandle.BottomRight:
                RectangleShape.P2 = PointMath.FloorPoint(Host.ToCenteredImagePoint(logicPoint));
                RectangleShape.P1 = dragStartP1;
                break;
            // Edge handles change only one coordinate, so the rectangle grows or shrinks on one
            // axis.
            case DragHandle.Top: {
                    var point = PointMath.FloorPoint(Host.ToCenteredImagePoint(logicPoint));
                    RectangleShape.P1 = PointMath.FloorPoint(new Point(dragStartP1.X, point.Y));
                    RectangleShape.P2 = dragStartP2;
                    break;
                }
            case DragHandle.Bottom: {
                    var point = PointMath.FloorPoint(Host.ToCenteredImagePoint(logicPoint));
                    RectangleShape.P2 = PointMath.FloorPoint(new Point(dragStartP2.X, point.Y));
                    RectangleShape.P1 = dragStartP1;
                    break;
                }
            case DragHandle.Left: {
                    var point = PointMath.FloorPoint(Host.ToCenteredImagePoint(logicPoint));
                    RectangleShape.P1 = PointMath.FloorPoint(new Point(point.X, dragStartP1.Y));
                    RectangleShape.P2 = dragStartP2;
                    break;
                }
            case DragHandle.Right: {
                    var point = PointMath.FloorPoint(Host.ToCenteredImagePoint(logicPoint));
                    RectangleShape.P2 = PointMath.FloorPoint(new Point(point.X, dragStartP2.Y));
                    RectangleShape.P1 = dragStartP1;
                    break;
                }
        }

        // Restores P1 as top-left and P2 as bottom-right after each step, so dragging a handle
        // past the opposite side swaps the roles instead of inverting the rectangle.
        NormalizeCorners();
    }

    /// <summary>
    /// Clearing the handle means a later OnDragging without a fresh OnDragStarted leaves the points
    /// unchanged apart from normalizing.
    /// </summary>
    public override void OnDragCompleted(Point startPoint, Point currentPoint) {
        dragType = DragHandle.None;
    }



    public override void OnRenderAt(DrawingContext dc, Point mousePoint) {
        var (tl, tr, bl, br) = GetOrderedAnchorPoints();
        var (top, bottom, left, right) = GetHalfWayAnchorPoints();
        var castMidPoint = GetExtraPoint();

        if (castMidPoint == null) {
            return;
        }

        // Unlike OnDragStarted, the nearest handle wins here; with strict less-than, a tie keeps
        // the earlier entry, so corners beat midpoints and the center wins only when it is
        // strictly closer.
        var anchorsDict = new List<(Point, DragHandle)>
        {
            (tl, DragHandle.TopLeft),
            (tr, DragHandle.TopRight),
            (bl, DragHandle.BottomLeft),
            (br, DragHandle.BottomRight),
            (top, DragHandle.Top),
            (bottom, DragHandle.Bottom),
            (left, DragHandle.Left),
            (right, DragHandle.Right)
        };

        if (castMidPoint != null) {
            anchorsDict.Add((castMidPoint.Value, DragHandle.Moving));
        }

        var minDelta = double.MaxValue;
        DragHandle? closestName = null;

        foreach (var pair in anchorsDict) {
            var distance = Distance(mousePoint, pair.Item1);

            if (!(distance < minDelta)) {
                continue;
            }

            minDelta = distance;
            closestName = pair.Item2;
        }

        // No readout is drawn unless the nearest handle lies within AnchorRadius of the mouse.
        if (minDelta > AnchorRadius) {
            return;
        }

        // Sizes count both end points. For P1 (10,20) and P2 (30,60), width 20 and height 40 give
        // 21 and 41, an area of 861, and a diagonal of sqrt(2000) + 1, about 45.72.
        var width = Math.Abs(RectangleShape.P2.X - RectangleShape.P1.X);
        var height = Math.Abs(RectangleShape.P2.Y - RectangleShape.P1.Y);
        var widthCast = width + 1;
        var heightCast = height + 1;
        var length = Math.Sqrt(width * width + height * height) + 1;
        var coordinates = new List<string>();

        switch (closestName) {
            case DragHandle.TopLeft:
                coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingDiagonalLine3", [tl.X, tl.Y]));
                break;
            case DragHandle.TopRight:
                coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingTopRightLine", [tr.X, tr.Y]));
                break;
            case DragHandle.BottomLeft:
                coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingBottomLeftLine", [bl.X, bl.Y]));
                break;
            case DragHandle.BottomRight:
                coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingDiagonalLine6", [br.X, br.Y]));
                break;
            case DragHandle.Top:
                coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingTopLine", [widthCast]));
                break;
            case DragHandle.Bottom:
                coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingBottomLine", [widthCast]));
                break;
            case DragHandle.Left:
                coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingLeftLine", [heightCast]));
                break;
            case DragHandle.Right:
                coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingRightLine", [heightCast]));
                break;
            case DragHandle.Moving: {
                    var area = widthCast * heightCast;
                    var center = castMidPoint.Value;

                    coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingLine", [center.X, center.Y]));
                    coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingDiagonalAll1", [widthCast]));
                    coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingDiagonalAll2", [heightCast]));
                    coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingDiagonalAll3", [length]));
                    coordinates.Add(LocalizationManager.GetDefaultInstance().Format("AnchorsMovingDiagonalAll4", [area]));
                    break;
                }
        }

        DrawLabel(dc, coordinates, mousePoint);
    }

    /// <summary>
    /// Tests in local coordinates with inclusive bounds, so the whole filled interior counts as a
    /// hit, not just the outline.
    /// </summary>
    public override bool HitTest(Point point) {
        var p1 = ToLocalPoint(RectangleShape.P1);
        var p2 = ToLocalPoint(RectangleShape.P2);
        var left = Math.Min(p1.X, p2.X);
        var right = Math.Max(p1.X, p2.X);
        var top = Math.Min(p1.Y, p2.Y);
        var bottom = Math.Max(p1.Y, p2.Y);

        return point.X >= left && point.X <= right && point.Y >= top && point.Y <= bottom;
    }

    public override void OnHoverChanged(bool isOver) {
        isSelfOnCursor = isOver;
    }

    private void NormalizeCorners() {
        var left = Math.Min(RectangleShape.P1.X, RectangleShape.P2.X);
        var top = Math.Min(RectangleShape.P1.Y, RectangleShape.P2.Y);
        var right = Math.Max(RectangleShape.P1.X, RectangleShape.P2.X);
        var bottom = Math.Max(RectangleShape.P1.Y, RectangleShape.P2.Y);

        RectangleShape.P1 = new Point(left, top);
        RectangleShape.P2 = new Point(right, bottom);
    }
}
