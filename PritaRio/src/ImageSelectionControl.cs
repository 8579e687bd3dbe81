/*
 * Displays an image scaled and centered by Stretch and StretchDirection, and lets the user drag a
 * rectangle over it with the pointer. The pointer handlers record the drag's start and end points
 * in control coordinates and redraw the live rectangle. On release they commit it to SelectedRect.
 * Any change to the selection, source, stretch settings or bounds recomputes PixelRect. PixelRect
 * maps SelectedRect back into the image's own pixel grid, using the same scale and centering math
 * that Render uses to draw. ClearSelection, called directly or through ClearSelectionCommand,
 * resets the selection and the pixel rectangle together.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System.Windows.Input;

internal sealed class ImageSelectionControl : Control
{
    /// <summary>
    /// Image that is drawn and measured; when it is null the control measures to zero size and
    /// PixelRect stays null.
    /// </summary>
    public static readonly StyledProperty<IImage?> SourceProperty =
        AvaloniaProperty.Register<ImageSelectionControl, IImage?>(EmbeddedStrings.Lookup(-628546257));

    /// <summary>
    /// Committed selection in control coordinates, not image pixels; resizing the control leaves it
    /// as is, while PixelRect is recomputed against the new layout.
    /// </summary>
    public static readonly StyledProperty<Rect?> SelectedRectProperty =
        AvaloniaProperty.Register<ImageSelectionControl, Rect?>(EmbeddedStrings.Lookup(-628549695));

    /// <summary>
    /// Integer-rounded image-pixel version of SelectedRect, or null when there is no selection or
    /// no source; its setter is private, so it is output only.
    /// </summary>
    public static readonly DirectProperty<ImageSelectionControl, Rect?> PixelRectProperty =
        AvaloniaProperty.RegisterDirect<ImageSelectionControl, Rect?>(
            EmbeddedStrings.Lookup(-628549636),
            control => control.PixelRect,
            (control, value) => control.PixelRect = value);

    /// <summary>
    /// Default fills are translucent with a more opaque border, and the committed selection's fill
    /// is fainter than the live drag's fill.
    /// </summary>
    public static readonly StyledProperty<IBrush?> DragRectangleBrushProperty =
        AvaloniaProperty.Register<ImageSelectionControl, IBrush?>(
            EmbeddedStrings.Lookup(-628549652),
            new SolidColorBrush(Color.FromArgb(60, 0, 120, 215)));

    public static readonly StyledProperty<IBrush?> DragRectangleBorderBrushProperty =
        AvaloniaProperty.Register<ImageSelectionControl, IBrush?>(
            EmbeddedStrings.Lookup(-628549883),
            new SolidColorBrush(Color.FromArgb(200, 0, 120, 215)));

    public static readonly StyledProperty<IBrush?> SelectionRectangleBrushProperty =
        AvaloniaProperty.Register<ImageSelectionControl, IBrush?>(
            EmbeddedStrings.Lookup(-628549852),
            new SolidColorBrush(Color.FromArgb(40, 0, 120, 215)));

    public static readonly StyledProperty<IBrush?> SelectionRectangleBorderBrushProperty =
        AvaloniaProperty.Register<ImageSelectionControl, IBrush?>(
            EmbeddedStrings.Lookup(-628549818),
            new SolidColorBrush(Color.FromArgb(200, 0, 120, 215)));

    // Control how / in which direction the bitmap is stretched.
    public static readonly StyledProperty<Stretch> StretchProperty =
        AvaloniaProperty.Register<ImageSelectionControl, Stretch>(
            EmbeddedStrings.Lookup(-628549790), Stretch.Uniform);

    /// <summary>
    /// UpOnly and DownOnly limit whatever scale Stretch picks; see ClampToDirection.
    /// </summary>
    public static readonly StyledProperty<StretchDirection> StretchDirectionProperty =
        AvaloniaProperty.Register<ImageSelectionControl, StretchDirection>(
            EmbeddedStrings.Lookup(-628529004), StretchDirection.Both);

    /// <summary>
    /// Backing field for PixelRect; it is written only through SetAndRaise so that bindings are
    /// notified of changes.
    /// </summary>
    private Rect? pixelRect;
    private readonly ICommand clearSelectionCommand;
    /// <summary>
    /// True from pointer press to release; while it is set, Render draws the live drag rectangle
    /// instead of SelectedRect.
    /// </summary>
    private bool isDragging;
    /// <summary>
    /// Drag corners in control coordinates, in either order; CreateRect normalizes them.
    /// </summary>
    private Point dragStart;
    private Point dragEnd;

    static ImageSelectionControl()
    {
        // Every input to the pixel mapping has a handler here, so PixelRect follows the selection,
        // the image, the stretch settings and the control's size.
        SelectedRectProperty.Changed.AddClassHandler<ImageSelectionControl>((control, args) => control.UpdatePixelRect());
        SourceProperty.Changed.AddClassHandler<ImageSelectionControl>((control, args) => control.UpdatePixelRect());
        StretchProperty.Changed.AddClassHandler<ImageSelectionControl>((control, args) => control.UpdatePixelRect());
        StretchDirectionProperty.Changed.AddClassHandler<ImageSelectionControl>((control, args) => control.UpdatePixelRect());
        BoundsProperty.Changed.AddClassHandler<ImageSelectionControl>((control, args) => control.OnBoundsChanged(control.Bounds));
    }

    public ImageSelectionControl()
    {
        // Wraps ClearSelection in a command so a view can bind to it.
        clearSelectionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(ExecuteClearSelection);
        PointerPressed += HandlePointerPressed;
        PointerMoved += HandlePointerMoved;
        PointerReleased += HandlePointerReleased;
    }

    public IImage? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public Rect? SelectedRect
    {
        get => GetValue(SelectedRectProperty);
        set => SetValue(SelectedRectProperty, value);
    }

    public Rect? PixelRect
    {
        get => pixelRect;
        private set => SetAndRaise(PixelRectProperty, ref pixelRect, value);
    }

    public IBrush? DragRectangleBrush
    {
        get => GetValue(DragRectangleBrushProperty);
        set => SetValue(DragRectangleBrushProperty, value);
    }

    public IBrush? DragRectangleBorderBrush
    {
        get => GetValue(DragRectangleBorderBrushProperty);
        set => SetValue(DragRectangleBorderBrushProperty, value);
    }

    public IBrush? SelectionRectangleBrush
    {
        get => GetValue(SelectionRectangleBrushProperty);
        set => SetValue(SelectionRectangleBrushProperty, value);
    }

    public IBrush? SelectionRectangleBorderBrush
    {
        get => GetValue(SelectionRectangleBorderBrushProperty);
        set => SetValue(SelectionRectangleBorderBrushProperty, value);
    }

    public Stretch Stretch
    {
        get => GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    public StretchDirection StretchDirection
    {
        get => GetValue(StretchDirectionProperty);
        set => SetValue(StretchDirectionProperty, value);
    }

    public ICommand ClearSelectionCommand
    {
        get => clearSelectionCommand;
    }

    // Clears the current selection.
    public void ClearSelection()
    {
        SelectedRect = null;
        // Resetting the flag also stops any drag in progress, so that Render draws nothing and a
        // later release is ignored.
        isDragging = false;
        InvalidateVisual();
        UpdatePixelRect();
    }

    // ---- Input handling -------------------------------------------------
    private void HandlePointerPressed(
        object? sender,
        PointerPressedEventArgs e)
    {
        // Each press starts a new drag; the previous SelectedRect stays set until release but is
        // not drawn meanwhile.
        Point position = e.GetPosition(this);
        dragStart = position;
        dragEnd = position;
        isDragging = true;
        // Capturing the pointer means moves and the release outside the control still reach this
        // control, so positions may lie beyond the bounds; UpdatePixelRect clamps them later.
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    private void HandlePointerMoved(
        object? sender,
        PointerEventArgs e)
    {
        // Plain hover moves without a press are ignored.
        if (!isDragging)
        {
            return;
        }

        dragEnd = e.GetPosition(this);
        InvalidateVisual();
    }

    private void HandlePointerReleased(
        object? sender,
        PointerReleasedEventArgs e)
    {
        // A release with no drag active, for example after ClearSelection, changes nothing.
        if (!isDragging)
        {
            return;
        }

        isDragging = false;
        e.Pointer.Capture(null);

        Rect rect = CreateRect(dragStart, dragEnd);
        // A click without movement, or a purely horizontal or vertical drag, has zero width or
        // height and clears the selection instead of storing an empty rectangle.
        SelectedRect = (rect.Width > 0 && rect.Height > 0) ? rect : null;
        InvalidateVisual();
        UpdatePixelRect();
    }

    /// <summary>
    /// Turns two corners into a rectangle with non-negative size; for example, (50,80) and (10,20)
    /// give x 10, y 20, width 40, height 60.
    /// </summary>
    private static Rect CreateRect(
        Point first,
        Point second)
    {
        double x = Math.Min(first.X, second.X);
        double y = Math.Min(first.Y, second.Y);
        double width = Math.Abs(first.X - second.X);
        double height = Math.Abs(first.Y - second.Y);
        return new Rect(x, y, width, height);
    }

    // Converts SelectedRect (in control coordinates) into bitmap pixel
    // coordinates and writes the result to PixelRect. Called whenever the
    // selection, the source bitmap, or the stretch geometry changes.
    private void UpdatePixelRect()
    {
        if (SelectedRect is not Rect selection)
        {
            PixelRect = null;
            return;
        }

        IImage? image = Source;
        if (image is null)
        {
            PixelRect = null;
            return;
        }

        // Repeats Render's scale and centering math so the pixel rectangle matches what is on
        // screen.
        Size bounds = Bounds.Size;
        Size imageSize = image.Size;
        double scaleX = bounds.Width / imageSize.Width;
        double scaleY = bounds.Height / imageSize.Height;
        double scale = Stretch switch
        {
            Stretch.None => 1.0,
            Stretch.Fill => scaleX,
            Stretch.Uniform => Math.Min(scaleX, scaleY),
            Stretch.UniformToFill => Math.Max(scaleX, scaleY),
            _ => 1.0
        };
        scale = ClampToDirection(scale);
        // Only Fill scales the two axes separately; for every other mode the vertical scale equals
        // the horizontal one.
        double scaleV = Stretch == Stretch.Fill ? ClampToDirection(scaleY) : scale;
        double scaledWidth = imageSize.Width * scale;
        double scaledHeight = imageSize.Height * scaleV;
        double offsetX = (bounds.Width - scaledWidth) / 2.0;
        double offsetY = (bounds.Height - scaledHeight) / 2.0;

        // Removes the centering offset and divides by the scale. For example, bounds 400x300 and
        // image 800x400 under Uniform give scale 0.5 and offsetY 50, so selection (100,75,200,100)
        // maps to (200,50,400,200).
        double x = (selection.X - offsetX) / scale;
        double y = (selection.Y - offsetY) / scaleV;
        double width = selection.Width / scale;
        double height = selection.Height / scaleV;

        // x and y are clamped first, so the width and height limits use the clamped origin and the
        // result ends at or before the image's right and bottom edges.
        x = Math.Clamp(x, 0, imageSize.Width);
        y = Math.Clamp(y, 0, imageSize.Height);
        width = Math.Clamp(width, 0, imageSize.Width - x);
        height = Math.Clamp(height, 0, imageSize.Height - y);

        // Each component is rounded on its own to whole pixels; the Rect still stores doubles.
        PixelRect = new Rect(
            (int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(width), (int)Math.Round(height));
    }

    // ---- Layout / Render ------------------------------------------------
    //
    // Returns the stretched bitmap size (zero when no source).
    protected override Size MeasureOverride(
        Size availableSize)
    {
        if (Source is not IImage image)
        {
            return new Size(0, 0);
        }

        Size imageSize = image.Size;
        // MaxWidth and MaxHeight also apply. An unconstrained direction falls back to the image's
        // natural size: with infinite width, height 200 and an 800x400 image, Uniform gives scale
        // 0.5 and a size of 400x200.
        double maxWidth = Math.Min(availableSize.Width, MaxWidth);
        double maxHeight = Math.Min(availableSize.Height, MaxHeight);
        if (double.IsInfinity(maxWidth))
        {
            maxWidth = imageSize.Width;
        }

        if (double.IsInfinity(maxHeight))
        {
            maxHeight = imageSize.Height;
        }

        // Natural size, cut down to the available space.
        if (Stretch == Stretch.None)
        {
            return new Size(Math.Min(imageSize.Width, maxWidth), Math.Min(imageSize.Height, maxHeight));
        }

        double scaleX = maxWidth / imageSize.Width;
        double scaleY = maxHeight / imageSize.Height;
        double scale = Stretch switch
        {
            Stretch.Fill => scaleX,
            Stretch.Uniform => Math.Min(scaleX, scaleY),
            Stretch.UniformToFill => Math.Max(scaleX, scaleY),
            _ => 1.0
        };
        scale = ClampToDirection(scale);

        double width = imageSize.Width * scale;
        double height = imageSize.Height * (Stretch == Stretch.Fill ? ClampToDirection(scaleY) : scale);

        return new Size(width, height);
    }

    /// <summary>
    /// Takes all the space it is offered; Render then centers the scaled image inside it.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        return finalSize;
    }

    public override void Render(
        DrawingContext context)
    {
        base.Render(context);

        IImage? image = Source;
        if (image is not null)
        {
            Size imageSize = image.Size;
            Rect bounds = Bounds;
            Size boundsSize = bounds.Size;
            double scaleX = boundsSize.Width / imageSize.Width;
            double scaleY = boundsSize.Height / imageSize.Height;
            double scale = Stretch switch
            {
                Stretch.None => 1.0,
                Stretch.Fill => scaleX,
                Stretch.Uniform => Math.Min(scaleX, scaleY),
                Stretch.UniformToFill => Math.Max(scaleX, scaleY),
                _ => 1.0
            };
            scale = ClampToDirection(scale);

            Size scaledSize = new(imageSize.Width * scale,
                imageSize.Height * (Stretch == Stretch.Fill ? ClampToDirection(scaleY) : scale));
            // The offsets go negative when the scaled image is larger than the bounds
            // (UniformToFill, or UpOnly on a small control), so the image extends past the edges
            // evenly.
            double offsetX = (boundsSize.Width - scaledSize.Width) / 2.0;
            double offsetY = (boundsSize.Height - scaledSize.Height) / 2.0;
            context.DrawImage(image, new Rect(new Point(offsetX, offsetY), scaledSize));
        }

        // While a drag is active its rectangle replaces the committed selection; both use a 2-unit
        // border.
        if (isDragging)
        {
            Rect dragRect = CreateRect(dragStart, dragEnd);
            context.FillRectangle(DragRectangleBrush!, dragRect, 0f);
            context.DrawRectangle(
                new Pen(DragRectangleBorderBrush, 2.0), dragRect);
        }
        else if (SelectedRect is Rect selection)
        {
            context.FillRectangle(SelectionRectangleBrush!, selection, 0f);
            context.DrawRectangle(
                new Pen(SelectionRectangleBorderBrush, 2.0), selection);
        }
    }

    private void ExecuteClearSelection()
    {
        ClearSelection();
    }

    /// <summary>
    /// UpOnly never shrinks below natural size and DownOnly never enlarges above it; for example,
    /// UpOnly turns 0.5 into 1.0, while Both returns the scale unchanged.
    /// </summary>
    private double ClampToDirection(double scale)
    {
        return StretchDirection switch
        {
            StretchDirection.UpOnly when scale < 1.0 => 1.0,
            StretchDirection.DownOnly when scale > 1.0 => 1.0,
            _ => scale
        };
    }

    private void OnBoundsChanged(Rect bounds)
    {
        // A new size changes the scale and centering, so the same SelectedRect now covers
        // different image pixels.
        UpdatePixelRect();
    }
}
