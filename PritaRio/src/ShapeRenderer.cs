/*
 * Draws a sequence of annotations onto an offscreen render target of the given pixel size and
 * returns the result as an ordinary Bitmap. RenderObject dispatches on each object's runtime type
 * to one drawing method per annotation type, and skips objects of any other type. Every shape is
 * only stroked, never filled, with a new pen built from its stroke color and thickness.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

internal sealed class ShapeRenderer {
    public ShapeRenderer() { }

    public Bitmap RenderToBitmap(IEnumerable<IAnnotation> objects, int width, int height) {
        var bitmap = new RenderTargetBitmap(new PixelSize(width, height));
        // Objects are painted in sequence order, so later ones cover earlier ones. The drawing
        // context is closed before the bitmap is saved.
        using (var context = bitmap.CreateDrawingContext()) foreach (var ojb in objects) RenderObject(context, ojb);

        using var stream = new System.IO.MemoryStream();
        // Encoding to a stream and decoding again yields a Bitmap that is independent of the
        // render target. Position is reset so decoding starts at byte 0.
        bitmap.Save(stream);
        stream.Position = 0;
        return new Bitmap(stream);
    }

    private void RenderObject(DrawingContext context, IAnnotation obj) {
        switch (obj) {
            case LineAnnotation2 line: RenderLine(context, line); break;
            case ConnectorAnnotation rectangle: RenderRectangle(context, rectangle); break;
            case CircleAnnotation circle: RenderCircle(context, circle); break;
            case LineAnnotation triangle: RenderTriangle(context, triangle); break;
            case ColorPointAnnotation polygon: RenderPolygon(context, polygon); break;
            case TextAnnotation text: RenderText(context, text); break;
        }
    }

    private void RenderLine(DrawingContext context, LineAnnotation2 line) {
        var pen = new Pen(new SolidColorBrush(line.StrokeColor), line.StrokeThickness);
        context.DrawLine(pen, line.StartPoint, line.EndPoint);
    }

    private void RenderRectangle(DrawingContext context, ConnectorAnnotation rectangle) {
        var p1 = rectangle.P1;
        var p2 = rectangle.P2;
        // Corners are normalized so that a drag in any direction gives a valid rectangle. For
        // example, P1 (50,10) and P2 (20,40) give (20,10)–(50,40).
        var bounds = new Rect(
            new Point(System.Math.Min(p1.X, p2.X), System.Math.Min(p1.Y, p2.Y)),
            new Point(System.Math.Max(p1.X, p2.X), System.Math.Max(p1.Y, p2.Y)));

        var pen = new Pen(new SolidColorBrush(rectangle.StrokeColor), rectangle.StrokeThickness);
        context.DrawRectangle(null, pen, bounds);
    }

    private void RenderCircle(DrawingContext context, CircleAnnotation circle) {
        var pen = new Pen(new SolidColorBrush(circle.StrokeColor), circle.StrokeThickness);
        context.DrawEllipse(null, pen, circle.Center, circle.Radius, circle.Radius);
    }

    /// <summary>
    /// Draws two rays out from Vertex and an arc of radius 30 between them to mark the angle.
    /// </summary>
    private void RenderTriangle(DrawingContext context, LineAnnotation triangle) {
        var p1 = triangle.P1;
        var vertex = triangle.Vertex;
        var p2 = triangle.P2;

        var pen = new Pen(new SolidColorBrush(triangle.StrokeColor), triangle.StrokeThickness);
        context.DrawLine(pen, vertex, p1);
        context.DrawLine(pen, vertex, p2);

        var v1 = new Vector(p1.X - vertex.X, p1.Y - vertex.Y);
        var v2 = new Vector(p2.X - vertex.X, p2.Y - vertex.Y);
        var ang1 = System.Math.Atan2(v1.Y, v1.X);
        var ang2 = System.Math.Atan2(v2.Y, v2.X);

        var angleDiff = ang2 - ang1;
        // Brings the difference into [0, 2π). For example, 170° and −170° give −340°, which
        // becomes 20°.
        if (angleDiff < 0) angleDiff += 2 * System.Math.PI;

        var radius = 30.0;

        var geometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open()) {
            var arcStart = new Point(vertex.X + radius * System.Math.Cos(ang1), vertex.Y + radius * System.Math.Sin(ang1));
            var arcEnd = new Point(vertex.X + radius * System.Math.Cos(ang2), vertex.Y + radius * System.Math.Sin(ang2));

            // Beyond 180° the large-arc flag must be set, or ArcTo would take the shorter way
            // round between the same two points.
            var largeArc = angleDiff > System.Math.PI;
            // false leaves the figure unfilled. The true passed to ArcTo makes the arc stroked.
            ctx.BeginFigure(arcStart, false);
            ctx.ArcTo(arcEnd, new Size(radius, radius), 0, largeArc, SweepDirection.Clockwise, true);
        }
        context.DrawGeometry(null, pen, geometry);
    }

    private void RenderPolygon(DrawingContext context, ColorPointAnnotation polygon) {
        // Fewer than two points draws nothing. With exactly two, the closing line redraws the
        // single segment.
        if (polygon.Points.Count < 2) return;

        var pen = new Pen(new SolidColorBrush(polygon.StrokeColor), polygon.StrokeThickness);

        for (var i = 0; i < polygon.Points.Count - 1; i++) context.DrawLine(pen, polygon.Points[i], polygon.Points[i + 1]);
        // Joins the last point back to the first to close the outline.
        context.DrawLine(pen, polygon.Points[polygon.Points.Count - 1], polygon.Points[0]);
    }

    private void RenderText(DrawingContext context, TextAnnotation text) {
        // Blank or whitespace-only text is skipped entirely.
        if (string.IsNullOrWhiteSpace(text.Content)) return;

        var formattedText = new Avalonia.Media.TextFormatting.TextLayout(
            text.Content,
            Typeface.Default,
            text.FontSize,
            new SolidColorBrush(text.StrokeColor), Avalonia.Media.TextAlignment.Left, Avalonia.Media.TextWrapping.NoWrap,
            null, null,
            Avalonia.Media.FlowDirection.LeftToRight,
            double.PositiveInfinity,
            double.PositiveInfinity);

        // No wrapping and an unlimited size keep the text on one line and uncut. Position marks
        // the layout's top-left corner.
        formattedText.Draw(context, text.Position);
    }
}
