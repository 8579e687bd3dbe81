/*
 * Lets the user place and edit an angle annotation made of three points (P1, a vertex and P2) on
 * an image layer. Pointer presses and moves drive a small state machine built on the model's
 * DrawingPhase and the local drawingPoints counter. The first press drops all three points at one
 * spot, moving then drags the vertex, a second press fixes it, moving then drags P2, and a third
 * press finishes. Later drags pick a target by proximity and move one point or the whole shape
 * from positions saved at drag start. Six anchor points (ends, vertex, arm midpoints and centroid)
 * serve both as drawn handles and as spots for the hover readout in OnRenderAt.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using ColorExtensions = SukiUI.Extensions.ColorExtensions;
using System;
using System.Collections.Generic;

internal sealed class AngleMeasureTool : ElementVisualBase, IInputHandler
{
    /// <summary>
    /// Which part of the shape a drag moves; chosen once in OnDragStarted and cleared in
    /// OnDragCompleted.
    /// </summary>
    private enum DragTarget
    {
        None,
        Center,
        Vertex,
        P1,
        P2
    }

    /// <summary>
    /// Counts points placed while DrawingPhase is FirstSet: 1 means the vertex still follows the
    /// pointer, 2 means P2 does.
    /// </summary>
    private int drawingPoints;
    private bool isHovered;
    /// <summary>
    /// Positions captured at drag start; a Center drag adds the total pointer offset to these, not
    /// to the current points, so repeated OnDragging calls do not accumulate.
    /// </summary>
    private Point dragStartP1;
    private Point dragStartVertex;
    private Point dragStartP2;
    private Point dragStartPointer;
    private DragTarget dragTarget;

    public AngleMeasureTool(
        AnnotationLayer layer,
        LineAnnotation annotation)
        : base(layer, annotation)
    {
    }

    private LineAnnotation AngleShape
    {
        get { return (LineAnnotation)GetModel(); }
    }

    /// <summary>
    /// Returns the tool to the state before the first press, with all three points at the default
    /// origin.
    /// </summary>
    public void ResetInput()
    {
        AngleShape.DrawingPhase = DrawingPhase.None;
        drawingPoints = 0;
        AngleShape.P1 = new Point();
        AngleShape.Vertex = new Point();
        AngleShape.P2 = new Point();
    }

    public override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var rawPt = ToImagePoint(e.GetPosition(Host));
        var imgPt = PointMath.FloorPoint(Host.ToCenteredImagePoint(rawPt));

        switch (GetDrawingPhase())
        {
            // First press: all three points coincide, so NeedsMoreInput stays true until both arms
            // get length.
            case DrawingPhase.None:
                AngleShape.P1 = imgPt;
                AngleShape.Vertex = imgPt;
                AngleShape.P2 = imgPt;
                drawingPoints = 1;
                AngleShape.DrawingPhase = DrawingPhase.FirstSet;
                break;
            case DrawingPhase.FirstSet:
                // Second press fixes the vertex where the pointer is; the third press fixes P2 and
                // leaves FirstSet, which stops OnPointerMoved from changing points.
                if (drawingPoints == 1)
                {
                    AngleShape.Vertex = imgPt;
                    drawingPoints = 2;
                }
                else if (drawingPoints == 2)
                {
                    AngleShape.P2 = imgPt;
                    AngleShape.DrawingPhase = DrawingPhase.SecondSet;
                }
                break;
        }
    }

    public override void OnPointerMoved(PointerEventArgs e)
    {
        // Only the point currently being placed follows the pointer; before the first press or
        // after the third, moves are ignored.
        if (AngleShape.DrawingPhase != DrawingPhase.FirstSet)
            return;

        var rawPt = ToImagePoint(e.GetPosition(Host));
        var imgPt = PointMath.FloorPoint(Host.ToCenteredImagePoint(rawPt));

        if (drawingPoints == 1)
        {
            AngleShape.Vertex = imgPt;
        }
        else if (drawingPoints == 2)
        {
            AngleShape.P2 = imgPt;
        }
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e)
    {
    }

    /// <summary>
    /// True while either arm has zero length, e.g. right after the first press when P1, Vertex and
    /// P2 are the same point.
    /// </summary>
    public override bool NeedsMoreInput()
    {
        return AngleShape.P1 == AngleShape.Vertex || AngleShape.P2 == AngleShape.Vertex;
    }

    /// <summary>
    /// Exact negation of NeedsMoreInput: both arms must have nonzero length.
    /// </summary>
    public override bool HasSignificantExtent()
    {
        return AngleShape.P1 != AngleShape.Vertex && AngleShape.P2 != AngleShape.Vertex;
    }

    public override void DrawContent(DrawingContext context)
    {
        Host.DrawAngleMarker(context, AngleShape.P1, AngleShape.Vertex, AngleShape.P2,
                             new SolidColorBrush(AngleShape.StrokeColor, 1), AngleShape.StrokeThickness);
    }

    /// <summary>
    /// Handles are drawn when the model is selected, and otherwise only while the tool is
    /// interactive or hovered.
    /// </summary>
    public override void OnBeforeRender(DrawingContext context)
    {
        if (!GetModel().IsSelected)
        {
            if (!IsInteractive() &&
                !isHovered)
            {
                return;
            }
        }
        ShowAnchors(context);
    }

    /// <summary>
    /// The stroke colour is a half-and-half blend of the stroke and anchor colours, then set to 0.8
    /// alpha.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        var strokeBrush = new SolidColorBrush(
            ColorExtensions.WithAlpha(ColorExtensions2.Blend(AngleShape.StrokeColor, AngleShape.AnchorColor, 0.5), 0.8), 1);
        Host.DrawAngleMarker(context, AngleShape.P1, AngleShape.Vertex, AngleShape.P2,
                             strokeBrush, AngleShape.StrokeThickness);
    }

    /// <summary>
    /// Selected shapes get an extra pass in the anchor colour, two units thicker than the stroke.
    /// </summary>
    public override void OnAfterRender(DrawingContext context)
    {
        if (!GetModel().IsSelected)
        {
            return;
        }
        Host.DrawAngleMarker(context, AngleShape.P1, AngleShape.Vertex, AngleShape.P2,
                             new SolidColorBrush(AngleShape.AnchorColor, 1), AngleShape.StrokeThickness + 2);
    }

    /// <summary>
    /// Draws the same six points, in the same order, as GetPoints.
    /// </summary>
    private void ShowAnchors(DrawingContext context)
    {
        DrawAnchor(context, AngleShape.P1);
        DrawAnchor(context, AngleShape.Vertex);
        DrawAnchor(context, AngleShape.P2);
        DrawAnchor(context, Midpoint(AngleShape.P1, AngleShape.Vertex));
        DrawAnchor(context, Midpoint(AngleShape.P2, AngleShape.Vertex));
        DrawAnchor(context, GetCentroid());
    }

    /// <summary>
    /// Anchor positions are in image space and are converted to local space here; the radius is
    /// HitTolerance scaled by zoom, falling back to 1.0 when there is no ImageBox.
    /// </summary>
    private void DrawAnchor(DrawingContext context, Point center)
    {
        var screenCenter = ToLocalPoint(center);
        double zoom = Host.ImageBox?.ZoomFactor ?? 1.0;
        double scaledRadius = AnnotationLayer.HitTolerance * zoom;
        var brush = new SolidColorBrush(AngleShape.AnchorColor, 1);
        context.DrawEllipse(brush, null, screenCenter, scaledRadius, scaledRadius);
    }

    /// <summary>
    /// Yields the ends, the vertex, both arm midpoints and the centroid; the midpoints show handles
    /// and report lengths but are not drag targets.
    /// </summary>
    public override IEnumerable<Point> GetPoints()
    {
        yield return AngleShape.P1;
        yield return AngleShape.Vertex;
        yield return AngleShape.P2;
        yield return Midpoint(AngleShape.P1, AngleShape.Vertex);
        yield return Midpoint(AngleShape.P2, AngleShape.Vertex);
        yield return GetCentroid();
    }

    private static Point Midpoint(Point a, Point b)
    {
        return new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
    }

    /// <summary>
    /// Mean of the three points, e.g. (0,0), (6,0) and (0,3) give (2,1); GetExtraPoint returns this
    /// too.
    /// </summary>
    private Point GetCentroid()
    {
        return new Point((AngleShape.P1.X + AngleShape.Vertex.X + AngleShape.P2.X) / 3.0,
                         (AngleShape.P1.Y + AngleShape.Vertex.Y + AngleShape.P2.Y) / 3.0);
    }

    public override Point? GetExtraPoint()
    {
        return GetCentroid();
    }

    /// <summary>
    /// Targets are tried in the order centroid, vertex, P1, P2, each within 5.0, and the first
    /// match wins; in a thin angle whose centroid lies near the vertex, a grab there moves the
    /// whole shape. Anything else, including a midpoint, gives None, and later drags then change
    /// nothing.
    /// </summary>
    public override void OnDragStarted(Point anchorImagePoint)
    {
        dragStartP1 = AngleShape.P1;
        dragStartVertex = AngleShape.Vertex;
        dragStartP2 = AngleShape.P2;
        dragStartPointer = anchorImagePoint;

        if (Distance(anchorImagePoint, GetCentroid()) < 5.0)
        {
            dragTarget = DragTarget.Center; return;
        }
        if (Distance(anchorImagePoint, AngleShape.Vertex) < 5.0)
        {
            dragTarget = DragTarget.Vertex; return;
        }
        if (Distance(anchorImagePoint, AngleShape.P1) < 5.0)
        {
            dragTarget = DragTarget.P1; return;
        }
        if (Distance(anchorImagePoint, AngleShape.P2) < 5.0)
        {
            dragTarget = DragTarget.P2; return;
        }
        dragTarget = DragTarget.None;
    }

    public override void OnDragging(Point original, Point current)
    {
        // Current pointer in floored, centered image coordinates; single-point targets snap
        // straight to it.
        Point imgPoint = PointMath.FloorPoint(Host.ToCenteredImagePoint(current));
        switch (dragTarget)
        {
            case DragTarget.Center:
                // Example: the drag began at (10,10) with P1 at (0,0); a pointer now at (13,14)
                // gives delta (3,4), so P1 becomes (3,4).
                Point imgDelta = imgPoint - dragStartPointer;
                AngleShape.P1 = PointMath.FloorPoint(dragStartP1 + imgDelta);
                AngleShape.Vertex = PointMath.FloorPoint(dragStartVertex + imgDelta);
                AngleShape.P2 = PointMath.FloorPoint(dragStartP2 + imgDelta);
                break;
            case DragTarget.Vertex:
                AngleShape.Vertex = imgPoint;
                break;
            case DragTarget.P1:
                AngleShape.P1 = imgPoint;
                break;
            case DragTarget.P2:
                AngleShape.P2 = imgPoint;
                break;
        }
    }

    public override void OnDragCompleted(Point original, Point current)
    {
        dragTarget = DragTarget.None;
    }

    /// <summary>
    /// Shows a readout for whichever of the six anchor points lies nearest renderPos, but only when
    /// that point is within 5.0.
    /// </summary>
    public override void OnRenderAt(DrawingContext context, Point renderPos)
    {
        Point p1 = AngleShape.P1;
        Point vertex = AngleShape.Vertex;
        Point p2 = AngleShape.P2;
        Point mid1 = Midpoint(p1, vertex);
        Point mid2 = Midpoint(p2, vertex);
        Point center = GetCentroid();

        // Order matters for ties: the strict comparison below keeps the earlier entry, so the
        // centroid wins over any point at the same distance.
        var positions = new List<(Point, string)>
        {
            (center, EmbeddedStrings.Lookup(-628546827)),
            (vertex, EmbeddedStrings.Lookup(-628546842)),
            (p1, EmbeddedStrings.Lookup(-628546837)),
            (p2, EmbeddedStrings.Lookup(-628547056)),
            (mid1, EmbeddedStrings.Lookup(-628547047)),
            (mid2, EmbeddedStrings.Lookup(-628547060)),
        };

        double minDist = double.MaxValue;
        string? closestLabel = null;
        foreach (var (position, label) in positions)
        {
            double dist = Distance(renderPos, position);
            if (dist < minDist)
            {
                minDist = dist;
                closestLabel = label;
            }
        }

        if (minDist > 5.0)
        {
            return;
        }

        // Each label selects its own format: the centroid, P1 and P2 report coordinates, the
        // vertex adds the sweep angle, and the midpoints report arm length with 1 or 2 for the
        // arm.
        var lines = new List<string>();
        var localization = LocalizationManager.GetDefaultInstance();
        if (closestLabel == EmbeddedStrings.Lookup(-628546827))
        {
            lines.Add(localization.Format(EmbeddedStrings.Lookup(-628547021), new object[] { center.X, center.Y }));
        }
        else if (closestLabel == EmbeddedStrings.Lookup(-628546842))
        {
            double angle = GetSweepAngle(p1, vertex, p2);
            lines.Add(localization.Format(EmbeddedStrings.Lookup(-628546984), new object[] { vertex.X, vertex.Y }));
            lines.Add(localization.Format(EmbeddedStrings.Lookup(-628546975), new object[] { angle }));
        }
        else if (closestLabel == EmbeddedStrings.Lookup(-628546837))
        {
            lines.Add(localization.Format(EmbeddedStrings.Lookup(-628546679), new object[] { 1, p1.X, p1.Y }));
        }
        else if (closestLabel == EmbeddedStrings.Lookup(-628547056))
        {
            lines.Add(localization.Format(EmbeddedStrings.Lookup(-628546679), new object[] { 2, p2.X, p2.Y }));
        }
        else if (closestLabel == EmbeddedStrings.Lookup(-628547047))
        {
            lines.Add(localization.Format(EmbeddedStrings.Lookup(-628546594), new object[] { 1, PointMath.DistanceBetween(p1, vertex) }));
        }
        else if (closestLabel == EmbeddedStrings.Lookup(-628547060))
        {
            lines.Add(localization.Format(EmbeddedStrings.Lookup(-628546594), new object[] { 2, PointMath.DistanceBetween(p2, vertex) }));
        }
        DrawLabel(context, lines, renderPos);
    }

    /// <summary>
    /// Angle swept from the start arm to the end arm in the direction of increasing Atan2, in
    /// degrees within [0, 360). Example with the vertex at the origin: start (1,0) and end (0,1)
    /// give 90, and swapping them gives -90 + 360 = 270.
    /// </summary>
    internal double GetSweepAngle(Point start, Point vertex, Point end)
    {
        var first = new Vector(start.X - vertex.X, start.Y - vertex.Y);
        var second = new Vector(end.X - vertex.X, end.Y - vertex.Y);
        double startAngle = Math.Atan2(first.Y, first.X);
        double sweep = Math.Atan2(second.Y, second.X) - startAngle;
        if (sweep < 0.0)
        {
            sweep += 2.0 * Math.PI;
        }
        return sweep * 180.0 / Math.PI;
    }

    /// <summary>
    /// Counts as a hit only along the two arms, within 6.0 of either after converting the points
    /// with ToLocalPoint; the area between the arms does not count.
    /// </summary>
    public override bool HitTest(Point point)
    {
        Point vertex = ToLocalPoint(AngleShape.Vertex);
        Point p1 = ToLocalPoint(AngleShape.P1);
        Point p2 = ToLocalPoint(AngleShape.P2);
        return DistanceToSegment(point, vertex, p1) <= 6.0 || DistanceToSegment(point, vertex, p2) <= 6.0;
    }

    /// <summary>
    /// Projects the point onto the line, clamps the parameter t to the segment and measures to that
    /// spot. Example: for segment (0,0)-(10,0) and point (15,3), t = 1.5 clamps to 1, the
    /// projection is (10,0) and the distance is about 5.83.
    /// </summary>
    private static double DistanceToSegment(Point point, Point start, Point end)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        // A zero-length segment would divide by zero below, so it is treated as a single point.
        if (dx == 0.0 && dy == 0.0)
        {
            return Distance(point, start);
        }
        double t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / (dx * dx + dy * dy);
        t = Math.Clamp(t, 0.0, 1.0);
        var projection = new Point(start.X + t * dx, start.Y + t * dy);
        return Distance(point, projection);
    }

    /// <summary>
    /// Read only by OnBeforeRender to decide whether anchors are shown.
    /// </summary>
    public override void OnHoverChanged(bool hovered)
    {
        isHovered = hovered;
    }

}
