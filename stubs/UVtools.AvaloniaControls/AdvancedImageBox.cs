// Stand-in for the UVtools.AvaloniaControls package, which no registry here serves.
// Written from the calls the PritaRio project makes (ActionBar*.cs, AnnotationLayer.cs,
// AdvancedImageBoxOffsetBehavior.cs, ImageComparer2.cs and the drawing tools); not the package's own source.

using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace UVtools.AvaloniaControls;

/// <summary>
/// Shows a bitmap that can be zoomed (mouse wheel, around the pointer) and panned (mouse drag, arrow keys,
/// scroll bars).
/// </summary>
/// <remarks>
/// Coordinates used by the callers:
/// <list type="bullet">
/// <item><see cref="ImageViewPort"/> is the part of the control (in control coordinates) where image pixels are drawn.
/// When the zoomed image is smaller than the content area it is centred; otherwise it fills the content area.</item>
/// <item><see cref="Offset"/> is the scroll position in zoomed image units (control units), from 0 to the zoomed image
/// size minus the content size.</item>
/// <item>Image pixel (x, y) is drawn at <c>ImageViewPort.X + x * ZoomFactor - Offset.X</c> (likewise for y).</item>
/// </list>
/// The content area is the control minus the scroll bars, which sit on the right and bottom edges, so the content
/// area always starts at (0, 0) of the control.
/// <para>
/// <see cref="PropertyChanged"/> is the <see cref="INotifyPropertyChanged"/> event (the callers subscribe with
/// <see cref="PropertyChangedEventArgs"/> handlers). It is raised with the name of every Avalonia property that
/// changes (e.g. "Bounds", "Image", "Zoom") and additionally for the computed values "ZoomFactor", "Offset",
/// "OffsetX", "OffsetY", "ImageViewPort" and "PointerPosition".
/// </para>
/// </remarks>
public partial class AdvancedImageBox : TemplatedControl, INotifyPropertyChanged
{
    #region Constants

    private const string VerticalScrollBarPartName = "PART_VerticalScrollBar";
    private const string HorizontalScrollBarPartName = "PART_HorizontalScrollBar";

    private const int MinZoom = 1;
    private const int MaxZoom = 5000;

    /// <summary>Side of one checkerboard cell, in control units.</summary>
    private const double GridCellSize = 8;

    /// <summary>Zoom levels (percent) the wheel steps through.</summary>
    private static readonly int[] ZoomLevels =
    [
        1, 2, 3, 5, 7, 10, 15, 20, 25, 30, 40, 50, 70, 100, 150, 200, 300, 400, 500, 600, 700, 800,
        1000, 1200, 1500, 1800, 2100, 2400, 2800, 3200, 3600, 4000, 5000
    ];

    #endregion

    #region Avalonia properties

    /// <summary>Defines the <see cref="Image"/> property.</summary>
    public static readonly StyledProperty<Bitmap?> ImageProperty =
        AvaloniaProperty.Register<AdvancedImageBox, Bitmap?>(nameof(Image));

    /// <summary>Defines the <see cref="Zoom"/> property (percent, 100 = one image pixel per control unit).</summary>
    public static readonly StyledProperty<int> ZoomProperty =
        AvaloniaProperty.Register<AdvancedImageBox, int>(nameof(Zoom), 100,
            defaultBindingMode: BindingMode.TwoWay,
            coerce: (_, value) => Math.Clamp(value, MinZoom, MaxZoom));

    /// <summary>Defines the <see cref="GridColor"/> property: the first colour of the checkerboard background.</summary>
    public static readonly StyledProperty<ISolidColorBrush?> GridColorProperty =
        AvaloniaProperty.Register<AdvancedImageBox, ISolidColorBrush?>(nameof(GridColor), Brushes.Gainsboro);

    /// <summary>Defines the <see cref="GridColorAlternate"/> property: the second colour of the checkerboard background.</summary>
    public static readonly StyledProperty<ISolidColorBrush?> GridColorAlternateProperty =
        AvaloniaProperty.Register<AdvancedImageBox, ISolidColorBrush?>(nameof(GridColorAlternate), Brushes.White);

    #endregion

    #region Fields

    private ScrollBar? _verticalScrollBar;
    private ScrollBar? _horizontalScrollBar;
    private double _verticalScrollBarThickness;
    private double _horizontalScrollBarThickness;
    private bool _syncingScrollBars;

    /// <summary>Size the control was last arranged to.</summary>
    private Size _controlSize;
    private ViewState _state;
    private Vector _offset;
    private Point _pointerPosition;

    /// <summary>Control point to keep fixed while the next zoom change is applied (set by the wheel).</summary>
    private Point? _zoomAnchor;
    private bool _zoomToFitPending;

    private bool _isPanning;
    private Point _panStartPointer;
    private Vector _panStartOffset;
    private Cursor? _panCursor;
    private double _wheelRemainder;

    private StreamGeometry? _checkerGeometry;
    private Size _checkerGeometrySize;

    #endregion

    #region Constructor

    static AdvancedImageBox()
    {
        FocusableProperty.OverrideDefaultValue<AdvancedImageBox>(true);
        ClipToBoundsProperty.OverrideDefaultValue<AdvancedImageBox>(true);
        AffectsRender<AdvancedImageBox>(GridColorProperty, GridColorAlternateProperty);
    }

    public AdvancedImageBox()
    {
        Template = new FuncControlTemplate<AdvancedImageBox>(BuildTemplate);
    }

    #endregion

    #region INotifyPropertyChanged

    /// <summary>
    /// Raised with the name of each property that changes (Avalonia properties and the computed ones, see the class remarks).
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    private void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    #endregion

    #region Public properties

    /// <summary>The bitmap to show.</summary>
    public Bitmap? Image
    {
        get => GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }

    /// <summary>Zoom in percent (100 = actual size).</summary>
    public int Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    /// <summary>Zoom as a scale factor: <see cref="Zoom"/> / 100.</summary>
    public double ZoomFactor => Zoom / 100.0;

    /// <summary>First checkerboard colour, drawn behind the image.</summary>
    public ISolidColorBrush? GridColor
    {
        get => GetValue(GridColorProperty);
        set => SetValue(GridColorProperty, value);
    }

    /// <summary>Second checkerboard colour, drawn behind the image.</summary>
    public ISolidColorBrush? GridColorAlternate
    {
        get => GetValue(GridColorAlternateProperty);
        set => SetValue(GridColorAlternateProperty, value);
    }

    /// <summary>
    /// Scroll position in zoomed image units. Values outside 0 … (zoomed image size − content size) are clamped.
    /// </summary>
    public Vector Offset
    {
        get => _offset;
        set => SetOffset(value);
    }

    /// <summary>Horizontal part of <see cref="Offset"/> (change notified as "OffsetX").</summary>
    public double OffsetX => _offset.X;

    /// <summary>Vertical part of <see cref="Offset"/> (change notified as "OffsetY").</summary>
    public double OffsetY => _offset.Y;

    /// <summary>The rectangle of the control, in control coordinates, covered by image pixels.</summary>
    public Rect ImageViewPort => _state.ViewPort;

    /// <summary>
    /// Last known pointer position over the control, in control coordinates (the callers convert it to image pixels with
    /// <see cref="ImageViewPort"/>, <see cref="Offset"/> and <see cref="ZoomFactor"/>).
    /// </summary>
    public Point PointerPosition => _pointerPosition;

    /// <summary>When true, dragging with one of <see cref="PanWithMouseButtons"/> pans the image.</summary>
    public bool AutoPan { get; set; } = true;

    /// <summary>When true, the (unmodified) arrow keys pan the image by a tenth of the view.</summary>
    public bool PanWithArrows { get; set; } = true;

    /// <summary>The mouse buttons that pan when dragged.</summary>
    public MouseButtons PanWithMouseButtons { get; set; } = MouseButtons.MiddleButton;

    /// <summary>How the mouse wheel zooms.</summary>
    public MouseWheelZoomBehaviours ZoomWithMouseWheelBehaviour { get; set; } = MouseWheelZoomBehaviours.ZoomLevelsAltNative;

    #endregion

    #region Public methods

    /// <summary>Returns <see cref="ImageViewPort"/>.</summary>
    public Rect GetImageViewPort() => _state.ViewPort;

    /// <summary>
    /// Sets the largest zoom at which the whole image fits the control, and centres it.
    /// If the control has not been laid out yet, this happens after its first layout.
    /// </summary>
    public void ZoomToFit()
    {
        var image = Image;
        if (image is null) return;
        if (_controlSize.Width <= 0 || _controlSize.Height <= 0)
        {
            _zoomToFitPending = true;
            return;
        }

        _zoomToFitPending = false;
        var pixelSize = image.PixelSize;
        if (pixelSize.Width <= 0 || pixelSize.Height <= 0) return;

        var factor = Math.Min(_controlSize.Width / pixelSize.Width, _controlSize.Height / pixelSize.Height);
        var zoom = Math.Clamp((int)Math.Floor(factor * 100), MinZoom, MaxZoom);

        _zoomAnchor = null;
        SetCurrentValue(ZoomProperty, zoom);
        // Same zoom as before leaves no property change behind, so the state is refreshed here in any case.
        UpdateViewState();
        SetOffset(default);
    }

    #endregion

    #region Template

    private static Control BuildTemplate(AdvancedImageBox owner, INameScope scope)
    {
        var verticalScrollBar = new ScrollBar
        {
            Name = VerticalScrollBarPartName,
            Orientation = Orientation.Vertical,
            AllowAutoHide = false,
            Visibility = ScrollBarVisibility.Visible,
        };
        Grid.SetColumn(verticalScrollBar, 1);
        Grid.SetRow(verticalScrollBar, 0);
        scope.Register(VerticalScrollBarPartName, verticalScrollBar);

        var horizontalScrollBar = new ScrollBar
        {
            Name = HorizontalScrollBarPartName,
            Orientation = Orientation.Horizontal,
            AllowAutoHide = false,
            Visibility = ScrollBarVisibility.Visible,
        };
        Grid.SetColumn(horizontalScrollBar, 0);
        Grid.SetRow(horizontalScrollBar, 1);
        scope.Register(HorizontalScrollBarPartName, horizontalScrollBar);

        // Cell (0,0) is the content area; the box draws the image there itself (see Render).
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children = { verticalScrollBar, horizontalScrollBar }
        };
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        if (_verticalScrollBar is not null)
        {
            _verticalScrollBar.ValueChanged -= OnScrollBarValueChanged;
            _verticalScrollBar.SizeChanged -= OnScrollBarSizeChanged;
        }
        if (_horizontalScrollBar is not null)
        {
            _horizontalScrollBar.ValueChanged -= OnScrollBarValueChanged;
            _horizontalScrollBar.SizeChanged -= OnScrollBarSizeChanged;
        }

        _verticalScrollBar = e.NameScope.Find<ScrollBar>(VerticalScrollBarPartName);
        _horizontalScrollBar = e.NameScope.Find<ScrollBar>(HorizontalScrollBarPartName);

        if (_verticalScrollBar is not null)
        {
            _verticalScrollBar.ValueChanged += OnScrollBarValueChanged;
            _verticalScrollBar.SizeChanged += OnScrollBarSizeChanged;
        }
        if (_horizontalScrollBar is not null)
        {
            _horizontalScrollBar.ValueChanged += OnScrollBarValueChanged;
            _horizontalScrollBar.SizeChanged += OnScrollBarSizeChanged;
        }

        base.OnApplyTemplate(e);
        UpdateViewState();
    }

    private void OnScrollBarValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncingScrollBars) return;
        if (ReferenceEquals(sender, _horizontalScrollBar))
            SetOffset(new Vector(e.NewValue, _offset.Y));
        else if (ReferenceEquals(sender, _verticalScrollBar))
            SetOffset(new Vector(_offset.X, e.NewValue));
    }

    /// <summary>
    /// Picks up the scroll bars' thickness once they are laid out, in case it was not known when the content area
    /// was last worked out.
    /// </summary>
    private void OnScrollBarSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        bool changed = false;
        if (ReferenceEquals(sender, _verticalScrollBar) && e.NewSize.Width > 0 && e.NewSize.Width != _verticalScrollBarThickness)
        {
            _verticalScrollBarThickness = e.NewSize.Width;
            changed = true;
        }
        else if (ReferenceEquals(sender, _horizontalScrollBar) && e.NewSize.Height > 0 && e.NewSize.Height != _horizontalScrollBarThickness)
        {
            _horizontalScrollBarThickness = e.NewSize.Height;
            changed = true;
        }

        if (changed) InvalidateArrange();
    }

    #endregion

    #region Layout and view state

    /// <summary>Everything derived from control size, image size and zoom.</summary>
    private readonly record struct ViewState(
        Size ContentSize,
        bool ShowHorizontalScrollBar,
        bool ShowVerticalScrollBar,
        Rect ViewPort,
        Vector MaxOffset);

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = base.MeasureOverride(availableSize);

        // The scroll bars' thickness is remembered while they are visible, so the content area can be worked out
        // while they are hidden too.
        if (_verticalScrollBar is { IsVisible: true } v && v.DesiredSize.Width > 0)
            _verticalScrollBarThickness = v.DesiredSize.Width;
        if (_horizontalScrollBar is { IsVisible: true } h && h.DesiredSize.Height > 0)
            _horizontalScrollBarThickness = h.DesiredSize.Height;

        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _controlSize = finalSize;
        if (_zoomToFitPending)
            ZoomToFit();
        UpdateViewState();
        return base.ArrangeOverride(finalSize);
    }

    /// <summary>Works out the content area, scroll bar visibility, image viewport and scroll range.</summary>
    private ViewState ComputeViewState(double zoomFactor)
    {
        var full = _controlSize;
        var image = Image;
        if (image is null || image.PixelSize.Width <= 0 || image.PixelSize.Height <= 0)
            return new ViewState(full, false, false, default, default);

        double imageWidth = image.PixelSize.Width * zoomFactor;
        double imageHeight = image.PixelSize.Height * zoomFactor;
        double barWidth = _verticalScrollBarThickness;
        double barHeight = _horizontalScrollBarThickness;

        // The decision depends only on the full control size, so it is stable from one layout pass to the next.
        bool showH = imageWidth > full.Width;
        bool showV = imageHeight > full.Height;
        if (showV && !showH) showH = imageWidth > full.Width - barWidth;
        if (showH && !showV) showV = imageHeight > full.Height - barHeight;

        double contentWidth = Math.Max(0, full.Width - (showV ? barWidth : 0));
        double contentHeight = Math.Max(0, full.Height - (showH ? barHeight : 0));

        double viewWidth = Math.Min(imageWidth, contentWidth);
        double viewHeight = Math.Min(imageHeight, contentHeight);
        double viewX = imageWidth < contentWidth ? Math.Floor((contentWidth - imageWidth) / 2) : 0;
        double viewY = imageHeight < contentHeight ? Math.Floor((contentHeight - imageHeight) / 2) : 0;

        return new ViewState(
            new Size(contentWidth, contentHeight),
            showH,
            showV,
            new Rect(viewX, viewY, viewWidth, viewHeight),
            new Vector(Math.Max(0, imageWidth - contentWidth), Math.Max(0, imageHeight - contentHeight)));
    }

    /// <summary>Recomputes the view state for the current zoom, re-clamps the offset and updates the scroll bars.</summary>
    private void UpdateViewState() => ApplyViewState(ComputeViewState(ZoomFactor), _offset);

    private void ApplyViewState(ViewState state, Vector requestedOffset)
    {
        var oldViewPort = _state.ViewPort;
        _state = state;
        var offsetChanged = StoreOffset(requestedOffset);

        SyncScrollBars();

        if (oldViewPort != state.ViewPort)
            RaisePropertyChanged(nameof(ImageViewPort));
        if (offsetChanged)
            RaiseOffsetChanged();

        InvalidateVisual();
    }

    /// <summary>Clamps and stores the offset; returns whether it changed.</summary>
    private bool StoreOffset(Vector value)
    {
        var max = _state.MaxOffset;
        var clamped = new Vector(
            double.IsFinite(value.X) ? Math.Clamp(value.X, 0, max.X) : 0,
            double.IsFinite(value.Y) ? Math.Clamp(value.Y, 0, max.Y) : 0);
        if (clamped == _offset) return false;
        _offset = clamped;
        return true;
    }

    private void SetOffset(Vector value)
    {
        if (!StoreOffset(value)) return;
        SyncScrollBars();
        RaiseOffsetChanged();
        InvalidateVisual();
    }

    private void RaiseOffsetChanged()
    {
        RaisePropertyChanged(nameof(Offset));
        RaisePropertyChanged(nameof(OffsetX));
        RaisePropertyChanged(nameof(OffsetY));
    }

    private void SyncScrollBars()
    {
        _syncingScrollBars = true;
        try
        {
            var state = _state;
            if (_horizontalScrollBar is { } h)
            {
                h.Visibility = state.ShowHorizontalScrollBar ? ScrollBarVisibility.Visible : ScrollBarVisibility.Hidden;
                h.Minimum = 0;
                h.Maximum = state.MaxOffset.X;
                h.ViewportSize = state.ContentSize.Width;
                h.SmallChange = Math.Max(1, state.ContentSize.Width / 20);
                h.LargeChange = Math.Max(1, state.ContentSize.Width);
                h.Value = _offset.X;
            }

            if (_verticalScrollBar is { } v)
            {
                v.Visibility = state.ShowVerticalScrollBar ? ScrollBarVisibility.Visible : ScrollBarVisibility.Hidden;
                v.Minimum = 0;
                v.Maximum = state.MaxOffset.Y;
                v.ViewportSize = state.ContentSize.Height;
                v.SmallChange = Math.Max(1, state.ContentSize.Height / 20);
                v.LargeChange = Math.Max(1, state.ContentSize.Height);
                v.Value = _offset.Y;
            }
        }
        finally
        {
            _syncingScrollBars = false;
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ZoomProperty)
        {
            OnZoomChanged(change.GetOldValue<int>() / 100.0, change.GetNewValue<int>() / 100.0);
        }
        else if (change.Property == ImageProperty)
        {
            if (_isPanning) StopPanning(null);
            UpdateViewState();
            if (_zoomToFitPending) ZoomToFit();
        }

        RaisePropertyChanged(change.Property.Name);
        if (change.Property == ZoomProperty)
            RaisePropertyChanged(nameof(ZoomFactor));
    }

    /// <summary>
    /// Keeps the image point under the anchor (the pointer for wheel zoom, otherwise the centre of the content area)
    /// at the same place on screen.
    /// </summary>
    private void OnZoomChanged(double oldFactor, double newFactor)
    {
        var oldState = _state;
        var anchor = _zoomAnchor ?? new Point(oldState.ContentSize.Width / 2, oldState.ContentSize.Height / 2);
        _zoomAnchor = null;

        var newState = ComputeViewState(newFactor);
        if (Image is null || oldFactor <= 0)
        {
            ApplyViewState(newState, _offset);
            return;
        }

        // Image position (in pixels) under the anchor before the change ...
        double imageX = (anchor.X - oldState.ViewPort.X + _offset.X) / oldFactor;
        double imageY = (anchor.Y - oldState.ViewPort.Y + _offset.Y) / oldFactor;
        // ... and the offset that puts it back under the anchor after the change.
        var offset = new Vector(
            newState.ViewPort.X + imageX * newFactor - anchor.X,
            newState.ViewPort.Y + imageY * newFactor - anchor.Y);

        ApplyViewState(newState, offset);
    }

    #endregion

    #region Rendering

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // A transparent fill makes the whole control hit-testable, so pointer input reaches it everywhere.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

        var state = _state;
        var content = new Rect(state.ContentSize);
        if (content.Width <= 0 || content.Height <= 0) return;

        using (context.PushClip(content))
        {
            DrawCheckerboard(context, content);

            var image = Image;
            if (image is null || state.ViewPort.Width <= 0 || state.ViewPort.Height <= 0) return;

            var zoomFactor = ZoomFactor;
            var destination = new Rect(
                state.ViewPort.X - _offset.X,
                state.ViewPort.Y - _offset.Y,
                image.PixelSize.Width * zoomFactor,
                image.PixelSize.Height * zoomFactor);

            // Enlarged pixels are shown as sharp squares; reduced images are smoothed.
            var interpolation = zoomFactor >= 1 ? BitmapInterpolationMode.None : BitmapInterpolationMode.HighQuality;
            using (context.PushClip(state.ViewPort))
            using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = interpolation }))
            {
                context.DrawImage(image, destination);
            }
        }
    }

    private void DrawCheckerboard(DrawingContext context, Rect content)
    {
        if (GridColor is { } gridColor)
            context.FillRectangle(gridColor, content);

        if (GridColorAlternate is not { } alternate) return;

        if (_checkerGeometry is null || _checkerGeometrySize != content.Size)
        {
            _checkerGeometry = BuildCheckerGeometry(content.Size);
            _checkerGeometrySize = content.Size;
        }

        context.DrawGeometry(alternate, null, _checkerGeometry);
    }

    private static StreamGeometry BuildCheckerGeometry(Size size)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        int columns = (int)Math.Ceiling(size.Width / GridCellSize);
        int rows = (int)Math.Ceiling(size.Height / GridCellSize);
        for (int row = 0; row < rows; row++)
        {
            for (int column = (row + 1) % 2; column < columns; column += 2)
            {
                double x = column * GridCellSize;
                double y = row * GridCellSize;
                ctx.BeginFigure(new Point(x, y), true);
                ctx.LineTo(new Point(x + GridCellSize, y));
                ctx.LineTo(new Point(x + GridCellSize, y + GridCellSize));
                ctx.LineTo(new Point(x, y + GridCellSize));
                ctx.EndFigure(true);
            }
        }

        return geometry;
    }

    #endregion

    #region Input

    private void UpdatePointerPosition(PointerEventArgs e)
    {
        var position = e.GetPosition(this);
        if (position == _pointerPosition) return;
        _pointerPosition = position;
        RaisePropertyChanged(nameof(PointerPosition));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        UpdatePointerPosition(e);
        Focus();

        if (_isPanning || !AutoPan || Image is null) return;

        var point = e.GetCurrentPoint(this);
        if (point.Properties.PointerUpdateKind != PointerUpdateKind.MiddleButtonPressed
            || !PanWithMouseButtons.HasFlag(MouseButtons.MiddleButton)) return;

        _isPanning = true;
        _panStartPointer = point.Position;
        _panStartOffset = _offset;
        _panCursor ??= new Cursor(StandardCursorType.SizeAll);
        Cursor = _panCursor;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        UpdatePointerPosition(e);

        if (!_isPanning) return;
        var delta = _panStartPointer - e.GetPosition(this);
        SetOffset(_panStartOffset + delta);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        UpdatePointerPosition(e);

        if (!_isPanning || e.InitialPressMouseButton != MouseButton.Middle) return;

        StopPanning(e.Pointer);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_isPanning) StopPanning(null);
    }

    private void StopPanning(IPointer? pointer)
    {
        _isPanning = false;
        ClearValue(CursorProperty);
        if (pointer is not null && ReferenceEquals(pointer.Captured, this))
            pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        UpdatePointerPosition(e);
        if (Image is null) return;

        double delta = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
        if (delta == 0) return;

        e.Handled = true;
        int zoom = Zoom;
        int newZoom;
        if (ZoomWithMouseWheelBehaviour == MouseWheelZoomBehaviours.ZoomLevelsAltNative && e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            _wheelRemainder = 0;
            newZoom = NativeZoom(zoom, delta);
        }
        else
        {
            // Fractional deltas (touchpads) are collected until they make up a whole notch.
            _wheelRemainder += delta;
            int steps = (int)Math.Truncate(_wheelRemainder);
            if (steps == 0) return;
            _wheelRemainder -= steps;
            newZoom = SteppedZoom(zoom, steps);
        }

        newZoom = Math.Clamp(newZoom, MinZoom, MaxZoom);
        if (newZoom == zoom) return;

        _zoomAnchor = e.GetPosition(this);
        SetCurrentValue(ZoomProperty, newZoom);
        _zoomAnchor = null;
    }

    /// <summary>Continuous zoom: about 10 % per wheel notch, at least one percent.</summary>
    private static int NativeZoom(int zoom, double delta)
    {
        int next = (int)Math.Round(zoom * Math.Pow(1.1, delta));
        if (next == zoom) next += Math.Sign(delta);
        return next;
    }

    /// <summary>Moves one entry of <see cref="ZoomLevels"/> per wheel notch (positive = zoom in).</summary>
    private static int SteppedZoom(int zoom, int notches)
    {
        for (int i = 0; i < Math.Abs(notches); i++)
        {
            if (notches > 0)
            {
                int index = Array.FindIndex(ZoomLevels, level => level > zoom);
                zoom = index >= 0 ? ZoomLevels[index] : MaxZoom;
            }
            else
            {
                int index = Array.FindLastIndex(ZoomLevels, level => level < zoom);
                zoom = index >= 0 ? ZoomLevels[index] : MinZoom;
            }
        }

        return zoom;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || !PanWithArrows || Image is null) return;

        // Only unmodified arrows pan; modified ones (e.g. Shift+Up/Down used by the text tool) are left to other handlers.
        if (e.KeyModifiers != KeyModifiers.None) return;

        var content = _state.ContentSize;
        double stepX = Math.Max(1, content.Width / 10);
        double stepY = Math.Max(1, content.Height / 10);

        Vector? delta = e.Key switch
        {
            Key.Left => new Vector(-stepX, 0),
            Key.Right => new Vector(stepX, 0),
            Key.Up => new Vector(0, -stepY),
            Key.Down => new Vector(0, stepY),
            _ => null
        };
        if (delta is not { } move) return;

        SetOffset(_offset + move);
        e.Handled = true;
    }

    #endregion
}
