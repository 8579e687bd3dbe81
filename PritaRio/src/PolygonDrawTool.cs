/*
 * Lets the user draw, edit and inspect a polygon annotation on an image. While drawing, the point
 * list ends in a ghost point that follows the pointer. Each click fixes the ghost and appends
 * another; a double click near the last fixed point, or Enter, drops the ghost and places the
 * shape, and Escape discards all points. A drag snapshots the points and picks a handle (vertex
 * average, vertex or edge midpoint), and each drag event rebuilds positions from that snapshot.
 * Rendering draws the outline in layered passes with anchor dots, and hovering near a handle shows
 * a label with measurements.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using SukiUI.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class PolygonDrawTool : ElementVisualBase, IInputHandler
{
    /// <summary>
    /// Set by OnHoverChanged. It lets OnBeforeRender draw anchors while the pointer is over the
    /// shape, even when the shape is not selected.
    /// </summary>
    private bool _isHovered = false;
    private Avalonia.Point _dragStartPoint;
    /// <summary>
    /// Copy of the points taken in OnDragStarted. OnDragging offsets from this copy rather than
    /// from the live list, so repeated drag events do not accumulate their deltas.
    /// </summary>
    private List<Point> _dragStartPoints = new();
    /// <summary>
    /// Index of the vertex being dragged in Move mode; -1 outside a drag.
    /// </summary>
    private int _hoveredPointIndex = -1;
    /// <summary>
    /// Index of the edge being dragged in MoveEdge mode, where edge i runs from point i to point
    /// i+1 with wrap-around; -1 outside a drag.
    /// </summary>
    private int _hoveredEdgeIndex = -1;
    private DragKind _dragMode;

    public PolygonDrawTool(AnnotationLayer layer, ColorPointAnnotation annotation) : base(layer, annotation)
    {
    }

    /// <summary>
    /// The cast throws if the model is not a ColorPointAnnotation.
    /// </summary>
    private ColorPointAnnotation PolyItem => (ColorPointAnnotation)GetModel();

    /// <summary>
    /// Returns the tool to the idle phase with no points, so the next press starts a new polygon.
    /// </summary>
    public void ResetInput()
    {
        PolyItem.DrawingPhase = DrawingPhase.None;
        PolyItem.Points.Clear();
    }

    public override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var rawScreenPoint = e.GetPosition(Host);
        var imagePoint = ToImagePoint(rawScreenPoint);
        // Pressed points pass through ToCenteredImagePoint and are then floored, so placed
        // vertices sit on whole image coordinates.
        Avalonia.Point snappedPoint = PointMath.FloorPoint(Host.ToCenteredImagePoint(imagePoint));

        // A double click near the last fixed point finishes the polygon
        if (PolyItem.DrawingPhase == DrawingPhase.Drawing && e.ClickCount == 2 && PolyItem.Points.Count >= 2 && Distance(snappedPoint, PolyItem.Points[PolyItem.Points.Count - 2]) < 5)
        {
            // Collapse the ghost point onto the last fixed point
            PolyItem.Points[PolyItem.Points.Count - 1] = PolyItem.Points[PolyItem.Points.Count - 2];
            // Example: after fixed points A, B and C the list is [A,B,C,C]. The first click of a
            // double click at D makes it [A,B,C,D,D]. The second click finds D within 5 of
            // Points[Count-2], so CommitShape drops the duplicate ghost and keeps [A,B,C,D].
            CommitShape();
            e.Handled = true;
            return;
        }

        // The first press seeds two equal points: the first vertex and the ghost that tracks the
        // pointer.
        if (PolyItem.DrawingPhase == DrawingPhase.None)
        {
            PolyItem.Points.Clear();
            PolyItem.Points.Add(snappedPoint);
            PolyItem.Points.Add(snappedPoint); // Ghost Point
            PolyItem.DrawingPhase = DrawingPhase.Drawing;
            GetModel().IsSelected = true;
        }
        else if (PolyItem.DrawingPhase == DrawingPhase.Drawing)
        {
            // Fix the Ghost Point
            PolyItem.Points[PolyItem.Points.Count - 1] = snappedPoint;
            // Add new Ghost Point
            PolyItem.Points.Add(snappedPoint);
        }
    }

    public override void OnKeyDown(KeyEventArgs e)
    {
        if (GetDrawingPhase() != DrawingPhase.Drawing) return;

        if (e.Key == Avalonia.Input.Key.Enter)
        {
            // Four entries means at least three fixed vertices plus the ghost, e.g. [A,B,C,ghost]
            // becomes [A,B,C] before committing. With fewer entries, Enter is ignored.
            if (PolyItem.Points.Count >= 4)
            {
                PolyItem.Points.RemoveAt(PolyItem.Points.Count - 1);
                CommitShape();
            }
        }
        else if (e.Key == Avalonia.Input.Key.Escape)
        {
            // Escape discards the polygon in progress rather than placing a partial shape.
            ResetInput();
        }
    }

    public override void OnPointerMoved(PointerEventArgs e)
    {
        if (PolyItem.DrawingPhase != DrawingPhase.Drawing) return;

        // Sync Ghost Point
        var rawPoint = e.GetPosition(Host);
        var imagePoint = ToImagePoint(rawPoint);
        // Only the ghost (last) entry moves. It is floored here but not passed through
        // ToCenteredImagePoint, unlike pressed points.
        PolyItem.Points[PolyItem.Points.Count - 1] = PointMath.FloorPoint(imagePoint);
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e)
    {
    }

    /// <summary>
    /// Moves to Placed only when at least three points remain after any trailing duplicate is
    /// removed; otherwise it resets to idle with an empty list.
    /// </summary>
    void CommitShape()
    {
        // Check for degeneracy
        if (PolyItem.Points.Count < 3)
        {
            ResetInput();
            return;
        }

        // Remove the ghost point if it duplicates the previous point
        if (PolyItem.Points.Count >= 2)
        {
            var last = PolyItem.Points[PolyItem.Points.Count - 1];
            var secondLast = PolyItem.Points[PolyItem.Points.Count - 2];
            // Uses exact equality, so a ghost floored to the same whole coordinates as the last
            // vertex counts as a duplicate.
            if (last == secondLast)
            {
                PolyItem.Points.RemoveAt(PolyItem.Points.Count - 1);
            }
        }

        // Final degeneracy check
        if (PolyItem.Points.Count < 3)
        {
            ResetInput();
            return;
        }

        PolyItem.DrawingPhase = DrawingPhase.Placed;
    }

    /// <summary>
    /// A shape with under three points needs more input.
    /// </summary>
    public override bool NeedsMoreInput() => PolyItem.Points.Count < 3;

    /// <summary>
    /// While drawing, the ghost entry counts toward this total.
    /// </summary>
    public override bool HasSignificantExtent() => PolyItem.Points.Count >= 3;

    public override void DrawContent(DrawingContext context)
    {
        Host.DrawPolyline(context, PolyItem.Points, new SolidColorBrush(PolyItem.StrokeColor), PolyItem.StrokeThickness, true);
    }

    public override void OnBeforeRender(DrawingContext context)
    {
        // Draw anchors only when selected, interactive or hovered
        if (!GetModel().IsSelected && !IsInteractive() && !_isHovered) return;

        // Draw main points - using reference point visual
        DrawOuterPoints(context);
    }

    public override void Render(DrawingContext context)
    {
        // Uses a brush halfway between the stroke and anchor colors, at alpha 0.8.
        var brush = new SolidColorBrush(ColorExtensions2.Blend(PolyItem.StrokeColor, PolyItem.AnchorColor, 0.5).WithAlpha(0.8));
        Host.DrawPolyline(context, PolyItem.Points, brush, PolyItem.StrokeThickness, true);
    }

    public override void OnAfterRender(DrawingContext context)
    {
        // A selected shape gets an extra anchor-colored outline 2 units thicker than its stroke.
        if (!GetModel().IsSelected) return;

        Host.DrawPolyline(context, PolyItem.Points,
            new SolidColorBrush(PolyItem.AnchorColor),
            PolyItem.StrokeThickness + 2, true);
    }

    /// <summary>
    /// Draws a dot for each vertex, each edge midpoint and the vertex average, the same three
    /// handle kinds that OnDragStarted tests.
    /// </summary>
    void DrawOuterPoints(DrawingContext context)
    {
        // Draw data points
        foreach (var point in PolyItem.Points)
        {
            DrawReferencePoint(context, point);
        }

        // Draw edge center points
        foreach (var edgeMidpoint in GetEdgeMidpoints())
        {
            DrawReferencePoint(context, edgeMidpoint);
        }

        // Draw center point (translation handle)
        var center = GetExtraPoint();
        if (center != null)
        {
            DrawReferencePoint(context, center.Value);
        }
    }

    void DrawReferencePoint(DrawingContext context, Avalonia.Point point)
    {
        var screenPoint = ToLocalPoint(point);
        var zoom = Host.ImageBox?.ZoomFactor ?? 1.0;
        // The dot radius scales with zoom: a HitTolerance of 4 at zoom 2 gives 8. A zoom of 1.0 is
        // used when there is no ImageBox.
        var size = AnnotationLayer.HitTolerance * zoom;
        context.DrawEllipse(
            new SolidColorBrush(PolyItem.AnchorColor),
            null!,
            screenPoint,
            size, size);
    }

    public override IEnumerable<Avalonia.Point> GetPoints()
    {
        // Vertices come first and midpoints after; the vertex average is not included here and is
        // offered separately by GetExtraPoint.
        foreach (var p in PolyItem.Points) yield return p;
        foreach (var p in GetEdgeMidpoints()) yield return p;
    }

    IEnumerable<Avalonia.Point> GetEdgeMidpoints()
    {
        if (PolyItem.Points.Count < 2) yield break;
        for (int i = 0; i < PolyItem.Points.Count; i++)
        {
            var p1 = PolyItem.Points[i];
            // The modulo closes the shape, so n points give n midpoints. For (0,0), (4,0), (4,2)
            // they are (2,0), (4,1) and (2,1).
            var p2 = PolyItem.Points[(i + 1) % PolyItem.Points.Count];
            yield return new Avalonia.Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
        }
    }

    public override Avalonia.Point? GetExtraPoint() 
    {
        // Averages the vertices rather than computing the area centroid. For (0,0), (4,0), (4,2)
        // it returns (8/3, 2/3). An empty list gives null.
        if (PolyItem.Points.Count == 0) return null;
        double x = 0, y = 0;
        foreach (var p in PolyItem.Points)
        {
            x += p.X;
            y += p.Y;
        }
        return new Avalonia.Point(x / PolyItem.Points.Count, y / PolyItem.Points.Count);
    }

    public override void OnDragStarted(Avalonia.Point startPos)
    {
        // Point is a struct, so this list holds independent copies of the positions.
        _dragStartPoints = PolyItem.Points.Select(p => p).ToList();
        _dragStartPoint = startPos;

        // 1. Check Translation
        var actualCenter = GetExtraPoint();
        // Handles are tested in priority order: vertex average, then vertices, then midpoints,
        // each within a distance of 5. Where handles overlap, the earlier kind wins.
        if (actualCenter != null && Distance(startPos, actualCenter.Value) < 5)
        {
            _dragMode = DragKind.Translate;
            return;
        }

        // 2. Check Vertices
        for (int i = 0; i < _dragStartPoints.Count; i++)
        {
            if (Distance(startPos, _dragStartPoints[i]) < 5)
            {
                _dragMode = DragKind.Move;
                _hoveredPointIndex = i;
                return;
            }
        }

        // 3. Check Edge Midpoints
        var edgeMidpoints = GetEdgeMidpoints().ToList();
        for (int i = 0; i < edgeMidpoints.Count; i++)
        {
            if (Distance(startPos, edgeMidpoints[i]) < 5)
            {
                _dragMode = DragKind.MoveEdge;
                _hoveredEdgeIndex = i;
                return;
            }
        }

        // A press away from every handle leaves the drag with no effect.
        _dragMode = DragKind.None;
    }

    public override void OnDragging(Avalonia.Point _, Avalonia.Point position)
    {
        // Quantize
        var current = PointMath.FloorPoint(position);

        // This is the live list, so index assignments below change the annotation directly.
        var points = PolyItem.Points;

        switch (_dragMode)
        {
            case DragKind.Translate:
                {
                    var delta = current - _dragStartPoint;
                    // Only the first point is snapped. Its snapped shift is applied to every
                    // snapshot point, so the whole shape moves rigidly and keeps its relative
                    // offsets.
                    var target = _dragStartPoints[0] + delta;

                    // Move all points by the snapped shift of the first point
                    Point snappedDelta = PointMath.FloorPoint(Host.ToCenteredImagePoint(target)) - _dragStartPoints[0];

                    for (int i = 0; i < points.Count; i++)
                    {
                        points[i] = PointMath.FloorPoint(_dragStartPoints[i] + snappedDelta);
                    }
                    break;
                }
            case DragKind.Move:
                {
                    // Snap
                    var snappedImagePoint = PointMath.FloorPoint(Host.ToCenteredImagePoint(current));
                    // Replaces only the grabbed vertex with the snapped pointer position.
                    points[_hoveredPointIndex] = snappedImagePoint;
                    break;
                }
            case DragKind.MoveEdge:
                {
                    int idx1 = _hoveredEdgeIndex;
                    // The modulo lets the last edge pair the final vertex with the first.
                    int idx2 = (_hoveredEdgeIndex + 1) % points.Count;

                    // Calculate delta locally
                    var delta = current - _dragStartPoint;

                    // Apply to target
                    var target = PointMath.FloorPoint(Host.ToCenteredImagePoint(_dragStartPoints[idx1] + delta));

                    // Move the second edge point by the same snapped difference
                    Point snappedDelta = target - _dragStartPoints[idx1];

                    // Both ends shift by the same snapped amount, so the edge keeps its length and
                    // direction.
                    points[idx1] = target;
                    points[idx2] = PointMath.FloorPoint(_dragStartPoints[idx2] + snappedDelta);

                    break;
                }
        }
    }

    public override void OnDragCompleted(Avalonia.Point _, Avalonia.Point position)
    {
        // Clearing the mode means any OnDragging call before a new OnDragStarted changes nothing.
        _dragMode = DragKind.None;
        _hoveredPointIndex = -1;
        _hoveredEdgeIndex = -1;
    }

    public override void OnRenderAt(DrawingContext context, Avalonia.Point hoverImagePoint)
    {
        // Labels only shapes with at least three points.
        if (PolyItem.Points.Count < 3) return;

        string? result = null;
        List<string> properties = new();

        // Calculate derived points
        var count = PolyItem.Points.Count;

        // Each candidate pairs a position with a tag: the vertex-average key, or a vertex or edge
        // prefix followed by its index.
        var vertices = new List<(Avalonia.Point, string)>
        {
            // 0. Center / Polygon
            (GetExtraPoint() ?? new Avalonia.Point(), EmbeddedStrings.Lookup(-628546827))
        };

        for (int i = 0; i < count; i++)
            vertices.Add((PolyItem.Points[i], $"{EmbeddedStrings.Lookup(-628550650)}{i}"));
        // Edges
        for (int i = 0; i < count; i++)
        {
            var p1 = PolyItem.Points[i];
            var p2 = PolyItem.Points[(i + 1) % count];
            var mid = new Avalonia.Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
            vertices.Add((mid, $"{EmbeddedStrings.Lookup(-628550492)}{i}"));
        }

        // Closest Check
        double minDist = double.MaxValue;

        foreach (var item in vertices)
        {
            var dist = Distance(hoverImagePoint, item.Item1);

            // Strict less-than keeps the earliest candidate on ties, so the vertex average beats a
            // vertex at the same distance, and vertices beat midpoints.
            if (dist < minDist)
            {
                minDist = dist;
                result = item.Item2;
            }
        }

        // Distance returns a plain distance, so 5 is a radius, the same as the drag thresholds.
        if (minDist > 5) return;

        // The whole-shape label shows the vertex count, perimeter and area.
        if (result == EmbeddedStrings.Lookup(-628546827))
        {
            double perimeter = GetPerimeter();
            double area = GetArea();
            properties.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628550642), count));
            properties.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628550573), perimeter));
            properties.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628548571), area));
            DrawLabel(context, properties, hoverImagePoint);
        }
        else if (result?.StartsWith(EmbeddedStrings.Lookup(-628550650)) == true)
        {
            // The index is parsed after the prefix the tag was built with.
            int index = int.Parse(result.Substring(EmbeddedStrings.Lookup(-628550650).Length));
            var p = PolyItem.Points[index];
            // The displayed vertex index is 1-based.
            properties.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628546679), index + 1, p.X, p.Y));
            DrawLabel(context, properties, hoverImagePoint);
        }
        else if (result?.StartsWith(EmbeddedStrings.Lookup(-628550492)) == true)
        {
            int index = int.Parse(result.Substring(EmbeddedStrings.Lookup(-628550492).Length));
            var p1 = PolyItem.Points[index];
            var p2 = PolyItem.Points[(index + 1) % count];
            double dist = PointMath.DistanceBetween(p1, p2);
            // Names both 1-based endpoints with wrap-around, plus the edge length. For example,
            // edge 2 of a triangle reports endpoints 3 and 1.
            properties.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628550553), index + 1, (index + 1) % count + 1, dist));
            DrawLabel(context, properties, hoverImagePoint);
        }
    }

    internal double GetPerimeter()
    {
        double total = 0;
        for (int i = 0; i < PolyItem.Points.Count; i++)
        {
            var p1 = PolyItem.Points[i];
            var p2 = PolyItem.Points[(i + 1) % PolyItem.Points.Count];
            // Includes the closing edge. For (0,0), (4,0), (4,3) the total is 4 + 3 + 5 = 12.
            total += Distance(p1, p2);
        }
        return total;
    }

    internal double GetArea()
    {
        // Shoelace formula
        double total = 0;
        for (int i = 0; i < PolyItem.Points.Count; i++)
        {
            var p1 = PolyItem.Points[i];
            var p2 = PolyItem.Points[(i + 1) % PolyItem.Points.Count];
            total += p1.X * p2.Y - p2.X * p1.Y;
        }
        // Taking the absolute value makes the result independent of winding order. The same
        // triangle sums 0 + 12 + 0 = 12, giving an area of 6.
        return Math.Abs(total) / 2.0;
    }

    /// <summary>
    /// Works in screen space: each vertex goes through ToLocalPoint, and it is a hit when the point
    /// is within 6 of any edge, including the closing one. With no points it returns false.
    /// </summary>
    public override bool HitTest(Avalonia.Point screenPoint)
    {
        // Check if hovering over an edge
        for (int i = 0; i < PolyItem.Points.Count; i++)
        {
            var p1 = ToLocalPoint(PolyItem.Points[i]);
            var p2 = ToLocalPoint(PolyItem.Points[(i + 1) % PolyItem.Points.Count]);
            if (DistanceToSegment(screenPoint, p1, p2) <= 6)
                return true;
        }
        return false;
    }

    static double DistanceToSegment(Avalonia.Point point, Avalonia.Point segmentStart, Avalonia.Point segmentEnd)
    {
        double dx = segmentEnd.X - segmentStart.X;
        double dy = segmentEnd.Y - segmentStart.Y;

        // A zero-length segment would divide by zero below, so the distance to its single point is
        // returned instead.
        if (dx == 0 && dy == 0)
            return Distance(point, segmentStart);

        double t = ((point.X - segmentStart.X) * dx + (point.Y - segmentStart.Y) * dy) / (dx * dx + dy * dy);
        // Clamping t to [0,1] finds the nearest point on the segment rather than on its infinite
        // line. For segment (0,0)-(10,0) and point (15,3), t = 1.5 becomes 1, giving a distance of
        // sqrt(34) ≈ 5.83.
        t = Math.Clamp(t, 0, 1);

        Avalonia.Point projection = new Avalonia.Point(segmentStart.X + t * dx, segmentStart.Y + t * dy);
        return Distance(point, projection);
    }

    public override void OnHoverChanged(bool isHovered)
    {
        _isHovered = isHovered;
    }

    private enum DragKind
    {
        None,
        Translate,
        Move,
        MoveEdge
    }
}
