using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SukiUI.Extensions;

internal sealed class CircleTool : ElementVisualBase, IInputHandler {
    private bool _isHovered;

    private Point anchorStartCenter;
    private int anchorStartRadius;
    private Point anchorStartMousePos;

    // Anchor dragging state
    private DragHandle dragMode = DragHandle.None;

    public CircleTool(AnnotationLayer overlay, CircleAnnotation state) : base(overlay, state) { }

    /// <summary>
    /// Throws InvalidCastException if the model is not a CircleAnnotation.
    /// </summary>
    private CircleAnnotation CircleState => (CircleAnnotation)GetModel();

    /// <summary>
    /// Clears the center and radius, so GetPoints yields nothing until the next press.
    /// </summary>
    public void ResetInput() {
        CircleState.DrawingPhase = DrawingPhase.Idle;
        CircleState.Center = default;
        CircleState.Radius = 0;
    }

    public override void OnPointerPressed(PointerPressedEventArgs e) {
        if (CircleState.DrawingPhase == DrawingPhase.Idle) {
            Point position = ToImagePoint(e.GetPosition(Host));
            // The center is floored to whole image pixels, e.g. (10.7, 3.2) becomes (10, 3).
            Point imagePos = PointMath.FloorPoint(Host.ToCenteredImagePoint(position));

            CircleState.Center = imagePos;
            CircleState.Radius = 0;
            // A press only starts a circle while idle; later presses are ignored until ResetInput.
            CircleState.DrawingPhase = DrawingPhase.Radius;
            GetModel().IsSelected = true;
        }
    }

    public override void OnPointerMoved(PointerEventArgs e) {
        if (CircleState.DrawingPhase != DrawingPhase.Radius) {
            return;
        }

        Point currentPos = ToImagePoint(e.GetPosition(Host));

        // The radius is the distance from the center to the pointer, rounded to an integer, e.g. a
        // 3-4 offset gives 5.
        CircleState.Radius = (int)Math.Round(Distance(CircleState.Center, currentPos));
    }

    public override void OnPointerReleased(PointerReleasedEventArgs e) {
        if (GetDrawingPhase() != DrawingPhase.Radius) {
            return;
        }

        Point currentPos = ToImagePoint(e.GetPosition(Host));

        // Release fixes the final radius and ends drawing; a release without a move still gets a
        // radius from the pointer position.
        CircleState.Radius = (int)Math.Round(Distance(CircleState.Center, currentPos));
        CircleState.DrawingPhase = DrawingPhase.Finished;
    }

    /// <summary>
    /// A press and release at the same spot leaves radius 0, which does not count as a shape.
    /// </summary>
    public override bool HasSignificantExtent() => CircleState.Radius >= 1;

    public override void DrawContent(DrawingContext ctx) {
        Host.DrawPointMarker(ctx, CircleState.Center, CircleState.Radius,
                             new SolidColorBrush(CircleState.StrokeColor), CircleState.StrokeThickness);
    }

    public override void OnBeforeRender(DrawingContext ctx) {
        // Anchors are drawn only while selected, interactive or hovered.
        if (!GetModel().IsSelected && !IsInteractive() && !_isHovered) {
            return;
        }

        RenderCircleAnchors(ctx);
    }

    public override void Render(DrawingContext ctx) {
        // The preview stroke is a half-way blend of stroke and anchor color at 80% opacity.
        var previewStroke = new SolidColorBrush(ColorExtensions2.Blend(CircleState.StrokeColor, CircleState.AnchorColor, 0.5).WithAlpha(0.8), 1.0);
        Host.DrawPointMarker(ctx, CircleState.Center, CircleState.Radius, previewStroke,
                             CircleState.StrokeThickness);
    }

    public override void OnAfterRender(DrawingContext ctx) {
        if (!GetModel().IsSelected) {
            return;
        }

        // The thickness is two more than the stroke, so the highlight shows around the normal
        // outline.
        Host.DrawPointMarker(ctx, CircleState.Center, CircleState.Radius,
                             new SolidColorBrush(CircleState.AnchorColor),
                             CircleState.StrokeThickness + 2);
    }

    /// <summary>
    /// Renders two anchor points: center anchor and radius anchor on the border.
    /// Anchors are in image coordinates and positioned on screen via ToLocalPoint.
    /// </summary>
    private void RenderCircleAnchors(DrawingContext ctx) {
        // Center anchor
        RenderAnchorPoint(ctx, CircleState.Center);

        // Radius anchor on the right border of the circle
        Point radiusAnchor = new(CircleState.Center.X + CircleState.Radius, CircleState.Center.Y);
        RenderAnchorPoint(ctx, radiusAnchor);
    }

    private void RenderAnchorPoint(DrawingContext ctx, Point imagePos) {
        Point screenPos = ToLocalPoint(imagePos);
        double overlayZoomFactor = Host.ImageBox?.ZoomFactor ?? 1.0;
        // The handle size scales with zoom; with no image box, a zoom of 1 is used.
        double handleRadius = AnnotationLayer.HitTolerance * overlayZoomFactor;

        ctx.DrawEllipse(new SolidColorBrush(CircleState.AnchorColor), null, screenPos, handleRadius, handleRadius);
    }

    /// <summary>
    /// Gets image coordinates for each anchor: Center and Radius.
    /// </summary>
    public override System.Collections.Generic.IEnumerable<Point> GetPoints() {
        // A center at the origin counts as unset, so a circle placed exactly at (0, 0) reports no
        // anchors.
        if (CircleState.Center != default) {
            yield return CircleState.Center;
        }

        if (CircleState.Center != default && CircleState.Radius > 0) {
            yield return new Point(CircleState.Center.X + CircleState.Radius, CircleState.Center.Y);
        }
    }

    /// <summary>
    /// Gets the center image coordinates.
    /// </summary>
    public override Point? GetExtraPoint() => CircleState.Center;

    /// <summary>
    /// Initiates anchor dragging at the specified position.
    /// Detects whether Center or Radius anchor is being dragged.
    /// </summary>
    public override void OnDragStarted(Point imagePos) {
        // Store the initial state for drag calculations
        anchorStartCenter = CircleState.Center;
        anchorStartRadius = CircleState.Radius;
        // Start values are captured at every drag start, so the drag deltas are measured from the
        // anchor where the drag began.
        anchorStartMousePos = imagePos;

        // Detect which anchor is being dragged
        Point centerAnchor = CircleState.Center;
        Point radiusAnchor = new(centerAnchor.X + CircleState.Radius, centerAnchor.Y);

        double distToCenter = Distance(imagePos, centerAnchor);
        double distToRadius = Distance(imagePos, radiusAnchor);

        // The center is tested first, so with a radius under 5 both anchors overlap and the center
        // wins.
        if (distToCenter < 5) {
            dragMode = DragHandle.DragCenter;
        } else if (distToRadius < 5) {
            dragMode = DragHandle.DragRadius;
        } else {
            dragMode = DragHandle.None;
        }
    }

    /// <summary>
    /// Updates the position of the dragging anchor.
    /// </summary>
    public override void OnDragging(Point originalPos, Point newImagePos) {
        Point newImageInt = PointMath.FloorPoint(newImagePos);
        switch (dragMode) {
            case DragHandle.DragCenter:
                // Move the entire circle by the delta
                Point delta = newImageInt - anchorStartMousePos;
                Point newCenter = anchorStartCenter + delta;
                Point roundedCenter = PointMath.FloorPoint(Host.ToCenteredImagePoint(newCenter));
                CircleState.Center = roundedCenter;
                break;
            case DragHandle.DragRadius: {
                // Scale the circle radius while keeping center fixed
                Point currentImagePos = PointMath.FloorPoint(Host.ToCenteredImagePoint(newImageInt));
                Point centerImagePos = PointMath.FloorPoint(CircleState.Center);
                double newRadius = Distance(centerImagePos, currentImagePos);
                CircleState.Radius = (int)Math.Round(newRadius);
                break;
            }
        }
    }

    /// <summary>
    /// Completes the anchor drag operation.
    /// </summary>
    public override void OnDragCompleted(Point originalPos, Point newPos) {
        // Clears the drag mode, so further drag events change nothing until the next hover picks
        // an anchor.
        dragMode = DragHandle.None;
    }

    /// <summary>
    /// Renders measurement readouts for the hovered anchor.
    /// Shows center coordinates and radius measurements.
    /// </summary>
    public override void OnRenderAt(DrawingContext ctx, Point anchorImagePos) {
        Point center = CircleState.Center;
        Point radiusAnchor = new(center.X + CircleState.Radius, center.Y);

        var measurements = new List<string>();
        double closestDist = double.MaxValue;
        string? closestLabel = null;

        var anchors = new List<(Point Pos, string Label)> {
                                                              (center, "Center"),
                                                              (radiusAnchor, "Radius")
                                                          };

        foreach (var (pos, label) in anchors) {
            double dist = Distance(anchorImagePos, pos);
            if (dist < closestDist) {
                closestDist = dist;
                closestLabel = label;
            }
        }

        // Beyond 5 image units from both anchors, no label is drawn.
        if (closestDist > 5) {
            return; // No anchor close enough
        }

        if (closestLabel == "Center") {
            measurements.Add(LocalizationManager.GetDefaultInstance().Format("_circle_center_px", center.X, center.Y));
            measurements.Add(LocalizationManager.GetDefaultInstance().Format("_circle_radius_px", CircleState.Radius));
            // Circumference is 2πr, e.g. radius 10 gives about 62.83; the area is πr², about
            // 314.16.
            measurements.Add(LocalizationManager.GetDefaultInstance().Format("_circle_circumference_px", 2 * Math.PI * CircleState.Radius));
            measurements.Add(LocalizationManager.GetDefaultInstance().Format("_circle_area_px", Math.PI * CircleState.Radius * CircleState.Radius));
        } else if (closestLabel == "Radius") {
            measurements.Add(LocalizationManager.GetDefaultInstance().Format("_circle_radius_px", CircleState.Radius));
        }

        DrawLabel(ctx, measurements, anchorImagePos);
    }

    /// <summary>
    /// Determines whether the given point lies on the circle's border.
    /// </summary>
    public override bool HitTest(Point mouseScreenPos) {
        // Radius in screen pixels
        double overlayZoomFactor = Host.ImageBox?.ZoomFactor ?? 1.0;
        // The radius is converted to screen units so the border tolerance stays in screen pixels.
        double radiusOnScreen = CircleState.Radius * overlayZoomFactor;

        // Distance from mouse to circle edge
        double mouseToCenterDist = Distance(mouseScreenPos, ToLocalPoint(CircleState.Center));
        double distToBorder = Math.Abs(mouseToCenterDist - radiusOnScreen);

        // This is a band 4 screen pixels wide on each side of the border; clicks inside the circle
        // away from the edge miss.
        return distToBorder <= 4;
    }

    /// <summary>
    /// Called when hover state changes.
    /// </summary>
    public override void OnHoverChanged(bool isHovered) {
        _isHovered = isHovered;
    }

    private enum DragHandle {
        None,
        DragCenter,
        DragRadius
    }
}
