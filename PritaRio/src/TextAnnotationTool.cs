/*
 * Lets the user place, type, resize and move one text annotation on an AnnotationLayer, keeping
 * the text data in the TextAnnotation model and only input state in this tool. A press in the None
 * phase anchors the text and starts the Drawing phase. OnTextInput and OnKeyDown then edit content
 * and font size until Enter commits to NormalHold or Escape clears everything. A double-click in
 * NormalHold reopens editing. GetTextRect measures the text in image coordinates for outlines,
 * control points, hit testing and hover labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using SukiUI.Extensions;
using Point = Avalonia.Point;

internal sealed class TextAnnotationTool : ElementVisualBase, IInputHandler
{
    /// <summary>
    /// True while keystrokes and text input edit the model; OnKeyDown and OnTextInput ignore events
    /// otherwise. A new placement or StartEditing sets it, and Enter or ResetInput clears it.
    /// </summary>
    private bool IsDrawingText;
    private bool isHovered;
    /// <summary>
    /// Model position and image anchor captured by OnDragStarted; OnDragging measures pointer
    /// movement from the anchor and adds it to this position.
    /// </summary>
    private Point dragStart;
    private Point dragImageTranslateStart;

    private TextAnnotation TextShape => (TextAnnotation)GetModel();

    public TextAnnotationTool(AnnotationLayer canvas, TextAnnotation textTraceable) : base(canvas, textTraceable)
    {
    }

    /// <summary>
    /// Returns the tool to idle, dropping typed text and position, so the next press in the None
    /// phase starts fresh text. Escape calls this.
    /// </summary>
    public void ResetInput()
    {
        IsDrawingText = false;
        TextShape.DrawingPhase = DrawingPhase.None;
        TextShape.Content = string.Empty;
        TextShape.Position = default;
    }

    public override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        // A double-click on committed text reopens it for editing; a single click in NormalHold
        // falls through and changes nothing here.
        if (TextShape.DrawingPhase == DrawingPhase.NormalHold && e.ClickCount == 2)
        {
            StartEditing();
            e.Handled = true;
            return;
        }

        // Only an idle tool places new text; presses during Drawing leave the current text and
        // position unchanged.
        if (TextShape.DrawingPhase == DrawingPhase.None)
        {
            var pos = ToImagePoint(e.GetPosition(Host));
            var realPos = Host.ToCenteredImagePoint(pos);

            // The pointer is mapped to image space, passed through ToCenteredImagePoint and
            // floored, so the text anchor sits on whole image units.
            TextShape.Position = PointMath.FloorPoint(realPos);
            TextShape.Content = string.Empty;

            IsDrawingText = true;
            TextShape.DrawingPhase = DrawingPhase.Drawing;
        }
    }

    public override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
    }

    public override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
    }

    public void StartEditing()
    {
        IsDrawingText = true;

        TextShape.DrawingPhase = DrawingPhase.Drawing;
        // Null content is replaced so the later append and backspace, which read Content directly,
        // work on a string.
        if (TextShape.Content == null)
        {
            TextShape.Content = string.Empty;
        }
        Host.ActivateItem(this);
    }

    public override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        if (!IsDrawingText)
        {
            return;
        }

        // Shift+Up and Shift+Down step the font size by 4 and clamp it to 4..256: 254 rises to 256
        // instead of 258, and 6 drops to 4 instead of 2.
        if (e.Key == Avalonia.Input.Key.Up && (e.KeyModifiers & Avalonia.Input.KeyModifiers.Shift) == Avalonia.Input.KeyModifiers.Shift) // Shift + Up
        {
            TextShape.FontSize = Math.Min(TextShape.FontSize + 4, 256);
        }
        else if (e.Key == Avalonia.Input.Key.Down && (e.KeyModifiers & Avalonia.Input.KeyModifiers.Shift) == Avalonia.Input.KeyModifiers.Shift) // Shift + Down
        {
            TextShape.FontSize = Math.Max(TextShape.FontSize - 4, 4);
        }
        else if (e.Key == Avalonia.Input.Key.Enter) // Return
        {
            // Enter commits: input stops and the phase becomes NormalHold, where a double-click
            // can reopen editing.
            IsDrawingText = false;
            TextShape.DrawingPhase = DrawingPhase.NormalHold;
        }
        else if (e.Key == Avalonia.Input.Key.Escape) // Esc
        {
            ResetInput();
        }
        else if (e.Key == Avalonia.Input.Key.Back) // backspace
        {
            // Backspace drops the last char of the string; empty content is left as is.
            if (TextShape.Content.Length > 0)
            {
                TextShape.Content = TextShape.Content[..^1];
            }
        }
    }

    public override void OnTextInput(Avalonia.Input.TextInputEventArgs e)
    {
        if (!IsDrawingText)
        {
            return;
        }

        // Non-empty text from the event is appended, so typed characters always land at the end of
        // the content.
        if (!string.IsNullOrEmpty(e.Text))
        {
            TextShape.Content += e.Text;
        }
    }

    /// <summary>
    /// More input is needed while the content is blank or whitespace.
    /// </summary>
    public override bool NeedsMoreInput()
    {
        return string.IsNullOrWhiteSpace(TextShape.Content);
    }

    /// <summary>
    /// Mirror of NeedsMoreInput: text that is only whitespace counts as having no extent.
    /// </summary>
    public override bool HasSignificantExtent()
    {
        return !string.IsNullOrWhiteSpace(TextShape.Content);
    }

    /// <summary>
    /// Final appearance: the text at the model position in the stroke color.
    /// </summary>
    public override void DrawContent(DrawingContext context)
    {
        DrawText(context, TextShape.Position, TextShape.Content, TextShape.StrokeColor);
    }

    public override void OnBeforeRender(DrawingContext context)
    {
        // Control points are drawn before the main render only when the annotation is selected,
        // interactive or hovered.
        if (!GetModel().IsSelected && !IsInteractive() && !isHovered)
        {
            return;
        }

        DrawControlPoints(context);
    }

    /// <summary>
    /// Draws the outline and the text in a 50/50 blend of stroke and anchor colors at 0.8 alpha,
    /// then control points in the anchor color. The rectangle is measured in image coordinates and
    /// its corners are mapped with ToLocalPoint before drawing.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        var rect = GetTextRect().Item1;
        var topLeft = ToLocalPoint(rect.TopLeft);
        var bottomRight = ToLocalPoint(rect.BottomRight);
        var realRect = new Rect(topLeft, bottomRight);
        context.DrawRectangle(
            Brushes.Transparent,
            new Pen(
                new SolidColorBrush(
                    ColorExtensions2.Blend(
                        TextShape.StrokeColor,
                        TextShape.AnchorColor,
                        0.5).WithAlpha(0.8),
                1),
                1, null, PenLineCap.Flat, PenLineJoin.Miter),
            realRect);

        if (!string.IsNullOrEmpty(TextShape.Content))
        {
            DrawText(context, TextShape.Position, TextShape.Content,
                ColorExtensions2.Blend(
                    TextShape.StrokeColor,
                    TextShape.AnchorColor,
                    0.5).WithAlpha(0.8));
        }

        DrawControlPoints(context);
    }

    public override void OnAfterRender(DrawingContext context)
    {
        // A selected annotation gets a solid 1-pixel outline in the anchor color over its text
        // rectangle.
        if (!GetModel().IsSelected)
        {
            return;
        }

        var rect = GetTextRect().Item1;
        var topLeft = ToLocalPoint(rect.TopLeft);
        var bottomRight = ToLocalPoint(rect.BottomRight);
        var realRect = new Rect(topLeft, bottomRight);

        context.DrawRectangle(
            Brushes.Transparent,
            new Pen(
                new SolidColorBrush(TextShape.AnchorColor, 1),
                1,
                null,
                PenLineCap.Flat,
                PenLineJoin.Miter),
            realRect);
    }

    private void DrawText(DrawingContext context, Point point, string text, Color color)
    {
        Host.DrawLabel(context, point, text, new SolidColorBrush(color, 1), TextShape.FontSize, 1, null);
    }

    /// <summary>
    /// Five markers, the four corners and the center of the text rectangle, all in image
    /// coordinates and converted by DrawDimensionControlPoint.
    /// </summary>
    private void DrawControlPoints(DrawingContext context)
    {
        var (rect, center) = GetTextRect();
        DrawDimensionControlPoint(context, rect.TopLeft);
        DrawDimensionControlPoint(context, rect.TopRight);
        DrawDimensionControlPoint(context, rect.BottomLeft);
        DrawDimensionControlPoint(context, rect.BottomRight);

        DrawDimensionControlPoint(context, center);
    }

    private void DrawDimensionControlPoint(DrawingContext context, Point point)
    {
        var realPoint = ToLocalPoint(point);
        // The radius is HitTolerance scaled by the image box zoom, with zoom 1 when there is no
        // image box; for example a tolerance of 4 at zoom 2 gives radius 8.
        var zoom = Host.ImageBox?.ZoomFactor ?? 1;
        var radius = AnnotationLayer.HitTolerance * zoom;
        context.DrawEllipse(new SolidColorBrush(TextShape.AnchorColor, 1), null, realPoint, radius, radius);
    }

    /// <summary>
    /// Only the four corners are yielded; GetExtraPoint reports the center separately.
    /// </summary>
    public override IEnumerable<Point> GetPoints()
    {
        var rect = GetTextRect().Item1;

        yield return rect.TopLeft;
        yield return rect.TopRight;
        yield return rect.BottomLeft;
        yield return rect.BottomRight;
    }

    public override Point? GetExtraPoint()
    {
        return GetTextRect().Item2;
    }

    /// <summary>
    /// Lays out Content with the default typeface at the model font size: width is the widest line
    /// and height the sum of line heights, with the rectangle starting at Position.
    /// </summary>
    private (Rect, Point) GetTextRect()
    {
        var start = TextShape.Position;

        var textLayout = new TextLayout(
            TextShape.Content,
            Typeface.Default,
            TextShape.FontSize,
            Brushes.White
        );

        // Measure bounding box
        var width = textLayout.TextLines.Max(line => line.Width);
        var height = textLayout.TextLines.Sum(line => line.Height);

        // Minimums keep a visible box for empty or short text, and both sides are rounded up:
        // width 3.2 becomes 10, and height 14.3 at font size 12 becomes 15.
        width = Math.Max(width, 10);
        height = Math.Max(height, TextShape.FontSize);

        width = Math.Ceiling(width);
        height = Math.Ceiling(height);

        var rect = new Rect(start.X, start.Y, width, height);
        var center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

        return (rect, center);
    }

    public override void OnDragStarted(Point anchorImagePoint)
    {
        // Records where the text and the pointer anchor were when the drag began; OnDragging works
        // from these, not from deltas between moves.
        dragStart = TextShape.Position;
        dragImageTranslateStart = anchorImagePoint;
    }

    public override void OnDragging(Point startPoint, Point point)
    {
        // The pointer goes through ToCenteredImagePoint and is floored, the start anchor is
        // subtracted, and the difference is added to the start position. The sum is mapped and
        // floored again before it is stored.
        var translated = PointMath.FloorPoint(Host.ToCenteredImagePoint(point)) - dragImageTranslateStart;
        var offset = dragStart + translated;
        TextShape.Position = PointMath.FloorPoint(Host.ToCenteredImagePoint(offset));
    }

    public override void OnDragCompleted(Point startPoint, Point endPoint)
    {
    }

    public override void OnRenderAt(DrawingContext context, Point mousePosition)
    {
        // Finds which of the five control points lies nearest the mouse; strict less-than keeps
        // the earliest listed point on ties, so topLeft wins at equal distance.
        var (rect, center) = GetTextRect();

        var topLeft = rect.TopLeft;
        var topRight = rect.TopRight;
        var bottomLeft = rect.BottomLeft;
        var bottomRight = rect.BottomRight;

        var controlCandidates = new List<(Point point, string type)>
        {
            (topLeft, EmbeddedStrings.Lookup(-628550263)),
            (topRight, EmbeddedStrings.Lookup(-628550210)),
            (bottomLeft, EmbeddedStrings.Lookup(-628550233)),
            (bottomRight, EmbeddedStrings.Lookup(-628550228)),
            (center, EmbeddedStrings.Lookup(-628546827))
        };

        var minDistance = double.MaxValue;
        string? closestType = null;

        foreach (var (point, type) in controlCandidates)
        {
            var distance = Distance(mousePosition, point);
            if (distance < minDistance)
            {
                minDistance = distance;
                closestType = type;
            }
        }

        // Closer than 5px of an anchor
        if (minDistance <= 5)
        {
            // Corners list only their coordinates; the center lists the content and the center
            // coordinates.
            var controlLines = new List<string>();

            // Check which point was closest and show only that
            if (closestType == EmbeddedStrings.Lookup(-628550263))
            {
                controlLines.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628550159), new object[] { topLeft.X, topLeft.Y }));
            }
            else if (closestType == EmbeddedStrings.Lookup(-628550210))
            {
                controlLines.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628550393), new object[] { topRight.X, topRight.Y }));
            }
            else if (closestType == EmbeddedStrings.Lookup(-628550233))
            {
                controlLines.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628550358), new object[] { bottomLeft.X, bottomLeft.Y }));
            }
            else if (closestType == EmbeddedStrings.Lookup(-628550228))
            {
                controlLines.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628550273), new object[] { bottomRight.X, bottomRight.Y }));
            }
            else if (closestType == EmbeddedStrings.Lookup(-628546827))
            {
                controlLines.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628529009), new object[] { TextShape.Content }));
                controlLines.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628547021), new object[] { center.X, center.Y }));
            }

            DrawLabel(context, controlLines, mousePosition);
            return; // We're done
        }

        // When the mouse is farther than 5 units from every control point, the label shows the
        // content and the Position.
        var lines = new List<string>
        {
            LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628529009), new object[] { TextShape.Content })
        };
        lines.Add(LocalizationManager.GetDefaultInstance().Format(EmbeddedStrings.Lookup(-628528938), new object[] { TextShape.Position.X, TextShape.Position.Y }));
        DrawLabel(context, lines, mousePosition);
    }

    public override bool HitTest(Point point)
    {
        // The point is tested against the text rectangle after its corners pass through
        // ToLocalPoint, so callers pass a point in that local space.
        var rect = GetTextRect().Item1;
        var topLeft = ToLocalPoint(rect.TopLeft);
        var bottomRight = ToLocalPoint(rect.BottomRight);
        var realRect = new Rect(topLeft, bottomRight);

        return realRect.Contains(point);
    }

    public override void OnHoverChanged(bool value)
    {
        // Stored so OnBeforeRender can show control points while the pointer hovers over text that
        // is not selected.
        isHovered = value;
    }
}
