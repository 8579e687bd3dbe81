/*
 * Lets the user draw a straight line annotation on an image and then edit it: press, move and
 * release create the segment, and later drags move one endpoint or the whole line. State lives in
 * the LineAnnotation2 model, whose DrawingPhase goes from None to Drawing to Done; ResetInput
 * returns it to None. OnDragging relies on OnDragStarted having stored the original endpoints and
 * chosen a handle first. Rendering draws the segment, a highlight when selected, circular handles
 * and a hover label.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SukiUI.Controls;
using SukiUI.Extensions;

internal sealed class LineDrawingTool : ElementVisualBase, IInputHandler
{
  /// <summary>
  /// Set by OnHoverChanged; keeps handles visible while hovered even when the line is neither
  /// selected nor interactive.
  /// </summary>
  private bool _isHoveringCanvas;
  /// <summary>
  /// Captured by OnDragStarted; OnDragging offsets from these stored values rather than the live
  /// ones, so every step is measured from the drag's start.
  /// </summary>
  private Point _originalStart;
  private Point _originalEnd;
  private Point _dragStartCursor;
  private DragHandle _dragMode;
    
  public LineDrawingTool(AnnotationLayer view, LineAnnotation2 annotation) : base(view, annotation)
  {
    
  }

  private LineAnnotation2 LineAnnotation => (LineAnnotation2)GetModel();
  
  
  /// <summary>
  /// Phase None lets the next press start a fresh line; both endpoints go back to (0,0).
  /// </summary>
  public void ResetInput()
  {
    LineAnnotation.DrawingPhase = DrawingPhase.None;
    LineAnnotation.StartPoint = default;
    LineAnnotation.EndPoint = default;
  }
  
  public override void OnPointerPressed(PointerPressedEventArgs e)
  {
    // Only a press in phase None starts a line. Start and end begin equal, so the segment has zero
    // length until the pointer moves.
    if (LineAnnotation.DrawingPhase is DrawingPhase.None)
    {
      Point startPos = ToImagePoint(e.GetPosition(Host));
      var pixelPoint = PointMath.FloorPoint(Host.ToCenteredImagePoint(startPos));
      LineAnnotation.StartPoint = pixelPoint;
      LineAnnotation.EndPoint = pixelPoint;
      LineAnnotation.DrawingPhase = DrawingPhase.Drawing;
      GetModel().IsSelected = true;
    }
  }

  public override void OnPointerMoved(PointerEventArgs e)
  {
    if (LineAnnotation.DrawingPhase != DrawingPhase.Drawing)
      return;

    Point cursorPos = ToImagePoint(e.GetPosition(Host));
    // Floored to whole pixels, so (12.7, 3.2) becomes (12, 3).
    LineAnnotation.EndPoint = PointMath.FloorPoint(cursorPos);
  }

  public override void OnPointerReleased(PointerReleasedEventArgs e)
  {
    if (LineAnnotation.DrawingPhase != DrawingPhase.Drawing)
      return;

    Point endPos = ToImagePoint(e.GetPosition(Host));
    LineAnnotation.EndPoint = PointMath.FloorPoint(endPos);
    // Done stops further presses and moves from changing the line.
    LineAnnotation.DrawingPhase = DrawingPhase.Done;
  }

  /// <summary>
  /// A click without movement leaves start equal to end, so this is false.
  /// </summary>
  public override bool HasSignificantExtent() => LineAnnotation.StartPoint != LineAnnotation.EndPoint;

  
  public override void DrawContent(DrawingContext context)
  {
    Host.DrawSegment(context, LineAnnotation.StartPoint, LineAnnotation.EndPoint, 
                    new SolidColorBrush(LineAnnotation.StrokeColor), LineAnnotation.StrokeThickness);
  }

  public override void OnBeforeRender(DrawingContext context)
  {
    // Handles appear when the line is selected, interactive or hovered.
    if (!GetModel().IsSelected && !IsInteractive() && !_isHoveringCanvas) return;
    RenderAllHandles(context);
  }

  public override void Render(DrawingContext context)
  {
    // Preview colour lies halfway between the stroke and anchor colours, at 0.8 alpha.
    var brush = new SolidColorBrush(ColorExtensions.WithAlpha(ColorExtensions2.Blend(LineAnnotation.StrokeColor, LineAnnotation.AnchorColor, 0.5), 0.8));
    Host.DrawSegment(context, LineAnnotation.StartPoint, LineAnnotation.EndPoint, brush, LineAnnotation.StrokeThickness);
  }

  public override void OnAfterRender(DrawingContext context)
  {
    if (!GetModel().IsSelected)
      return;
    
    // A selected line gets an anchor-coloured stroke 2 units wider than its normal one.
    Host.DrawSegment(context, LineAnnotation.StartPoint, LineAnnotation.EndPoint, 
                    new SolidColorBrush(LineAnnotation.AnchorColor), LineAnnotation.StrokeThickness + 2);
  }

  private void RenderAllHandles(DrawingContext context)
  {
    foreach (var handle in GetPoints())
    {
      RenderHandle(context, handle);
    }

    var middlePoint = GetExtraPoint();
    if (middlePoint != null)
    {
      RenderHandle(context, middlePoint.Value);
    }
  }

  private void RenderHandle(DrawingContext context, Point point)
  {
    Point screenPoint = ToLocalPoint(point);

    // The radius grows with zoom: at zoom 2 it is twice HitTolerance; with no image box the zoom
    // counts as 1.
    double scale = Host.ImageBox?.ZoomFactor ?? 1;
    double adjustedRadius = AnnotationLayer.HitTolerance * scale;

    context.DrawEllipse(new SolidColorBrush(LineAnnotation.AnchorColor), null, 
                       screenPoint, adjustedRadius, adjustedRadius);
  }

  public override IEnumerable<Point> GetPoints()
  {
    yield return LineAnnotation.StartPoint;
    yield return LineAnnotation.EndPoint;
  }

  /// <summary>
  /// Midpoint of the segment, e.g. (0,0) and (3,5) give (1.5,2.5); a value is returned in every
  /// case.
  /// </summary>
  public override Point? GetExtraPoint()
  {
    return new Point(
      (LineAnnotation.StartPoint.X + LineAnnotation.EndPoint.X) / 2,
      (LineAnnotation.StartPoint.Y + LineAnnotation.EndPoint.Y) / 2);
  }

  public override void OnDragStarted(Point hitPoint)
  {
    _originalStart = LineAnnotation.StartPoint;
    _originalEnd = LineAnnotation.EndPoint;
    _dragStartCursor = hitPoint;

    // Determine drag mode based on what was hit
    Point left = LineAnnotation.StartPoint;
    Point right = LineAnnotation.EndPoint;
    Point? middlePoint = GetExtraPoint();

    // The middle handle is tested first, so where handles overlap, as on a very short line, the
    // hit moves the whole line.
    if (middlePoint.HasValue)
    {
      const double handleThreshold = 5;
      double distToMiddle = Distance(hitPoint, middlePoint.Value);

      if (distToMiddle < handleThreshold)
      {
        _dragMode = DragHandle.DragMiddlePoint;
        return;
      }
    }


    const double threshold = 5;

    // Distance must be strictly under 5, and start wins over end when both are close. A hit far
    // from every handle leaves mode None, so the drag changes nothing.
    if (Distance(hitPoint, left) < threshold)
    {
      _dragMode = DragHandle.DragLeft;
    }
    else if (Distance(hitPoint, right) < threshold)
    {
      _dragMode = DragHandle.DragRight;
    }
    else
    {
      _dragMode = DragHandle.None;
    }
  }

  public override void OnDragging(Point startPoint, Point currentPoint)
  {
    Point cursorPos = PointMath.FloorPoint(currentPoint);
    switch (_dragMode)
    {
      case DragHandle.DragMiddlePoint:
        // The start moves by the cursor delta and is snapped; the end then gets the shift actually
        // applied to the start, keeping length and direction. E.g. start (10,10), end (20,15),
        // delta (3,2): if centring leaves (13,12) as is, the end becomes (23,17).
        Point dragDelta = cursorPos - _dragStartCursor;
        Point newP1 = _originalStart + dragDelta;
        newP1 = PointMath.FloorPoint(Host.ToCenteredImagePoint(newP1));
        Point adjustment = newP1 - _originalStart;
        LineAnnotation.StartPoint = newP1;
        LineAnnotation.EndPoint = PointMath.FloorPoint(_originalEnd+adjustment);
        break;

      case DragHandle.DragLeft:
        Point adjustedLeft = PointMath.FloorPoint(Host.ToCenteredImagePoint(cursorPos));
        LineAnnotation.StartPoint = adjustedLeft;
        // The other end is restored from its stored original on each step, so only the dragged end
        // moves.
        LineAnnotation.EndPoint = PointMath.FloorPoint(_originalEnd);
        break;

      case DragHandle.DragRight:
        Point adjustedRight = PointMath.FloorPoint(Host.ToCenteredImagePoint(cursorPos));
        LineAnnotation.EndPoint = adjustedRight;
        LineAnnotation.StartPoint = PointMath.FloorPoint(_originalStart);
        break;
    }
  }

  public override void OnDragCompleted(Point startPoint, Point endPoint)
  {
    _dragMode = DragHandle.None;
  }

  public override void OnRenderAt(DrawingContext context, Point cursorCanvasPosition)
  {
    Point p1 = LineAnnotation.StartPoint;
    Point p2 = LineAnnotation.EndPoint;

    // Each resource string serves both as the tag for the hovered handle and as the format for its
    // label.
    var candidatePoints = new List<(Point point, string type)> { (p1, Lang.Resources.Annotation_StartPoint), (p2, Lang.Resources.Annotation_EndPoint) };
    var midpoint = GetExtraPoint();
    if (midpoint != null)
      candidatePoints.Add((midpoint.Value, Lang.Resources.Annotation_Midpoint));

    double minDistance = double.MaxValue;
    string? hoveredType = null;
    Point hoveredPoint = default;

    foreach (var (point, type) in candidatePoints)
    {
      double distance = Distance(cursorCanvasPosition, point);
      // The strict comparison keeps the first of equally close candidates, in the order start,
      // end, midpoint.
      if (distance >= minDistance)
        continue;
      
      minDistance = distance;
      hoveredType = type;
      hoveredPoint = point;
    }

    // No label unless the nearest handle is within 5; exactly 5 still shows one.
    if (minDistance > 5)
      return;

    var builder = new List<string>();

    if (hoveredType == Lang.Resources.Annotation_StartPoint)
    {
      builder.Add(LocalizationManager.GetDefaultInstance().Format(Lang.Resources.Annotation_StartPoint, 
        new object[] { 1, p1.X, p1.Y }));
    }
    else if (hoveredType == Lang.Resources.Annotation_EndPoint)
    {
      builder.Add(LocalizationManager.GetDefaultInstance().Format(Lang.Resources.Annotation_EndPoint, 
        new object[] { 2, p2.X, p2.Y }));
    }
    else if (hoveredType == Lang.Resources.Annotation_Midpoint)
    {
      builder.Add(LocalizationManager.GetDefaultInstance().Format(Lang.Resources.Annotation_Midpoint,
        new object[] { hoveredPoint.X, hoveredPoint.Y }));
      // The midpoint label also reports the full segment length.
      builder.Add(LocalizationManager.GetDefaultInstance().Format(Lang.Resources.Annotation_Distance,
        new object[] { PointMath.DistanceBetween(p1, p2) }));
    }

    DrawLabel(context, builder, cursorCanvasPosition);
  }

  public override bool HitTest(Point hitPoint)
  {
    // Endpoints are converted to local coordinates to match hitPoint; anything within 4 of the
    // segment, inclusive, counts as a hit.
    Point line1 = ToLocalPoint(LineAnnotation.StartPoint);
    Point line2 = ToLocalPoint(LineAnnotation.EndPoint);
    
    var distance = GetDistanceFromPointToLine(hitPoint, line1, line2);
    return distance <= 4;
  }


  /// <summary>
  /// Measures to the segment, not the infinite line, since t is clamped to [0,1]. For (0,0)-(10,0),
  /// point (5,3) gives t 0.5 and distance 3; point (15,3) gives t 1.5, clamped to 1, so distance is
  /// from (10,0), about 5.83.
  /// </summary>
  private static double GetDistanceFromPointToLine(Point point, Point segmentStart, Point segmentEnd)
  {
    Point lineVector = segmentEnd- segmentStart;
    Point pointVector = point - segmentStart;
    
    double lengthSquared = lineVector.X * lineVector.X + lineVector.Y * lineVector.Y;
    
    // A zero-length segment would divide by zero, so the distance to its single point is used.
    if (lengthSquared == 0)
      return Distance(point, segmentStart);

    double t = (pointVector.X * lineVector.X + pointVector.Y * lineVector.Y) / lengthSquared;
    t = Math.Clamp(t, 0, 1);
    
    Point projection = new(segmentStart.X + lineVector.X * t, segmentStart.Y + lineVector.Y * t);
    return Distance(point, projection);
  }

  public override void OnHoverChanged(bool value)
  {
    _isHoveringCanvas = value;
  }

  private enum DragHandle
  {
    None,
    DragLeft,
    DragRight,
    DragMiddlePoint
  }
}
