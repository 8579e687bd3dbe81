/*
 * Hosts an AdvancedImageBox and the toolbar around it: styled and direct properties carry the
 * image, zoom, offset, annotation colours and visibility flags, and the ICommand properties route
 * to click handlers. The constructor builds the visual tree, finds the image box, creates the
 * commands, attaches input handlers and then builds the tool list and picks the current tool
 * descriptor. Keyboard, pointer and text input from the image box go to AnnotationEditor while
 * ShowAnnotations is true; Escape during drawing and pointer-position updates are handled
 * regardless. Offset changes in the image box are copied into ImageBoxOffset, two document
 * references follow the document service's change events, and a flyout is toggled from
 * ActionButton.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using UVtools.AvaloniaControls;

internal sealed partial class ActionBar : UserControl
{
    /// <summary>
    /// Assigned once in the constructor; construction throws if the control is not found, so
    /// handlers can use it without a null check.
    /// </summary>
    private AdvancedImageBox imageBox;
    /// <summary>
    /// Written only through SetPrimaryAnnotations from the active-document handler, so it stays
    /// null if the document service is not registered.
    /// </summary>
    private IDocumentItem? primaryAnnotations;
    /// <summary>
    /// Same as the primary field, but fed by the default-document handler.
    /// </summary>
    private IDocumentItem? secondaryAnnotations;
    private readonly IReadOnlyList<IconMapping>? toolDescriptorCache;
    private static Action<object>? loadAction;

    /// <summary>
    /// Create a new instance <see cref="ActionBar"/>.
    /// </summary>
    public ActionBar()
    {
        // Must run first: it creates the child controls that the FindControl lookup and the event
        // wiring below depend on.
        InitializeComponent();

        // The lookup result is cast to AdvancedImageBox; a missing or differently typed control
        // throws a plain Exception and the control cannot be built.
        imageBox = this.FindControl<AdvancedImageBox>(EmbeddedStrings.Lookup(-628548636)) ?? throw new Exception();
        // Commands are created before events are wired, so bindings that read the command
        // properties get non-null values from the start.
        InitializeCommands();
        WireEvents();
#pragma warning disable CA1861
        // Built after the commands and handlers exist; each entry pairs a tool kind with its icon
        // and tooltip, and tools without their own tooltip get an empty string.
        ToolDescriptors = [
            new(AnnotationKind.Info, MaterialIconKind.InfoCircleOutline, ""),
            new(AnnotationKind.Edit, MaterialIconKind.DrawPen, Localizer.Translation.Tool_PenTooltip),
            new(AnnotationKind.Line, MaterialIconKind.VectorLine, ""),
            new(AnnotationKind.Rectangle, MaterialIconKind.VectorRectangle, ""),
            new(AnnotationKind.Circle, MaterialIconKind.CircleSlice4, ""),
            new(AnnotationKind.Angle, MaterialIconKind.AngleObtuse, ""),
            new(AnnotationKind.Polygon, MaterialIconKind.VectorPolygon, ""),
            new(AnnotationKind.Text, MaterialIconKind.Text, ""),
            new(AnnotationKind.Color, MaterialIconKind.EyedropperVariant, Localizer.Translation.Tool_ColorPickerTooltip),
            new(AnnotationKind.Delete, MaterialIconKind.Eraser, Localizer.Translation.Tool_DrawingEraserNormal),
        ];
#pragma warning restore CA1861

        // Picks the first descriptor accepted by IsCurrentToolMode; if none matches,
        // ToolDescriptor gets the default value of IconMapping.
        ToolDescriptor = ToolDescriptors.FirstOrDefault(IsCurrentToolMode);
    }

    /// <summary>
    /// Defines the <see cref="ClearImagePositionOutsideBounds"/> property, default: <value>True</value>.
    /// </summary>
    public static readonly StyledProperty<bool> ClearImagePositionOutsideBoundsProperty =
        AvaloniaProperty.Register<ActionBar, bool>(nameof(ClearImagePositionOutsideBounds), defaultBindingMode: BindingMode.OneWay, defaultValue: true);

    /// <summary>
    /// Defines the <see cref="ImageContextMenu"/> property which sets the context menu for the image box.
    /// </summary>
    public static readonly StyledProperty<ContextMenu?> ImageContextMenuProperty =
        AvaloniaProperty.Register<ActionBar, ContextMenu?>(nameof(ImageContextMenu), defaultBindingMode: BindingMode.OneWay, defaultValue: null);

    /// <summary>
    /// Defines the <see cref="ImagePosition"/> property.
    /// </summary>
    public static readonly StyledProperty<Point?> ImagePositionProperty =
        AvaloniaProperty.Register<ActionBar, Point?>(nameof(ImagePosition), defaultBindingMode: BindingMode.OneWay, defaultValue: null);

    /// <summary>
    /// Defines the <see cref="ImageSource"/> property which sets or retrieves the image source in Bitmap format.
    /// </summary>
    public static readonly StyledProperty<Bitmap?> ImageSourceProperty =
        AvaloniaProperty.Register<ActionBar, Bitmap?>(nameof(ImageSource), defaultBindingMode: BindingMode.OneWay, defaultValue: null);

    /// <summary>
    /// Defines the <see cref="ImageBoxOffset"/> property which sets or retrieves the image box offset when panning.
    /// </summary>
    public static readonly StyledProperty<Vector> ImageBoxOffsetProperty =
        AvaloniaProperty.Register<ActionBar, Vector>(nameof(ImageBoxOffset), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Defines the <see cref="ImageBoxZoom"/> property which sets or retrieves the image box zoom level.
    /// </summary>
    public static readonly StyledProperty<int> ImageBoxZoomProperty =
        AvaloniaProperty.Register<ActionBar, int>(nameof(ImageBoxZoom), defaultBindingMode: BindingMode.TwoWay, defaultValue: 100);

    /// <summary>
    /// Defines the <see cref="Annotations"/> property which sets the collection of annotations to display.
    /// </summary>
    public static readonly DirectProperty<ActionBar, IList<IAnnotation>> AnnotationsProperty = AvaloniaProperty.RegisterDirect<ActionBar, IList<IAnnotation>>(
        nameof(Annotations),
        o => o.Annotations,
        (o, v) => o.Annotations = v,
        defaultBindingMode: BindingMode.OneWay,
        enableDataValidation: false);
    /// <summary>
    /// Backing field for the Annotations direct property; it starts as an empty list, so readers
    /// before any binding get an empty collection rather than null.
    /// </summary>
    private IList<IAnnotation> annotationList = [];

    /// <summary>
    /// Defines the <see cref="AnnotationAnchorColor"/> property which sets the color of the annotated points anchor.
    /// </summary>
    public static readonly StyledProperty<Color> AnnotationAnchorColorProperty =
        AvaloniaProperty.Register<ActionBar, Color>(nameof(AnnotationAnchorColor), defaultBindingMode: BindingMode.OneWay, defaultValue: AnnotationLayer.SelectionFillColor);

    /// <summary>
    /// Defines the <see cref="AnnotationDrawingAnchorColor"/> property.
    /// </summary>
    public static readonly StyledProperty<Color?> AnnotationDrawingAnchorColorProperty =
        AvaloniaProperty.Register<ActionBar, Color?>(nameof(AnnotationDrawingAnchorColor), defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="AnnotationDrawingStrokeColor"/> property.
    /// </summary>
    public static readonly StyledProperty<Color?> AnnotationDrawingStrokeColorProperty =
        AvaloniaProperty.Register<ActionBar, Color?>(nameof(AnnotationDrawingStrokeColor), defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="AnnotationStrokeColor"/> property.
    /// </summary>
    public static readonly StyledProperty<Color> AnnotationStrokeColorProperty =
        AvaloniaProperty.Register<ActionBar, Color>(nameof(AnnotationStrokeColor), defaultBindingMode: BindingMode.OneWay, defaultValue: AnnotationLayer.HoverHighlightColor);

    /// <summary>
    /// Defines the <see cref="PointerOverBrush"/> property.
    /// </summary>
    public static readonly StyledProperty<IBrush?> PointerOverBrushProperty =
        AvaloniaProperty.Register<ActionBar, IBrush?>(nameof(PointerOverBrush), defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="ShowExport"/> property which indicates whether the export options are shown or not.
    /// </summary>
    public static readonly StyledProperty<bool> ShowExportProperty =
        AvaloniaProperty.Register<ActionBar, bool>(nameof(ShowExport), defaultBindingMode: BindingMode.OneWay, defaultValue: true);

    /// <summary>
    /// Defines the <see cref="ShowAnnotations"/> property which indicates whether the annotation elements are shown or not.
    /// </summary>
    public static readonly StyledProperty<bool> ShowAnnotationsProperty =
        AvaloniaProperty.Register<ActionBar, bool>(nameof(ShowAnnotations), defaultBindingMode: BindingMode.OneWay, defaultValue: true);

    /// <summary>
    /// Defines the <see cref="ShowAnnotationToolbarButtons"/> property which indicates whether the annotation toolbar buttons are shown or not.
    /// </summary>
    public static readonly StyledProperty<bool> ShowAnnotationToolbarButtonsProperty =
        AvaloniaProperty.Register<ActionBar, bool>(nameof(ShowAnnotationToolbarButtons), defaultBindingMode: BindingMode.OneWay, defaultValue: true);

    /// <summary>
    /// Defines the <see cref="ShowPopOutImage"/> property which indicates whether the pop out option is shown or not.
    /// </summary>
    public static readonly StyledProperty<bool> ShowPopOutImageProperty =
        AvaloniaProperty.Register<ActionBar, bool>(nameof(ShowPopOutImage), defaultBindingMode: BindingMode.OneWay, defaultValue: true);

    /// <summary>
    /// Defines the <see cref="SourceKind"/> property.
    /// </summary>
    public static readonly StyledProperty<ComparisonKind?> SourceKindProperty = AvaloniaProperty.Register<ActionBar, ComparisonKind?>(
        nameof(SourceKind),
        defaultValue: null,
        defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="ToolDescriptor"/> property which controls which tool is active.
    /// </summary>
    public static readonly StyledProperty<IconMapping> ToolDescriptorProperty = AvaloniaProperty.Register<ActionBar, IconMapping>(nameof(ToolDescriptor));

    /// <summary>
    /// Defines the <see cref="ToolMode"/> property which controls which tool is active.
    /// </summary>
    public static readonly StyledProperty<AnnotationKind> ToolModeProperty = AvaloniaProperty.Register<ActionBar, AnnotationKind>(nameof(ToolMode), defaultValue: AnnotationKind.Info);

    /// <summary>
    /// Defines the <see cref="ViewPort"/> property.
    /// </summary>
    public static readonly StyledProperty<Rect> ViewPortProperty = AvaloniaProperty.Register<ActionBar, Rect>(nameof(ViewPort));

    /// <summary>
    /// Defines the <see cref="ClearAnnotationsCommand"/> property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ClearAnnotationsCommandProperty =
        AvaloniaProperty.Register<ActionBar, ICommand?>(nameof(ClearAnnotationsCommand), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="ExportCommand"/> property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ExportCommandProperty =
        AvaloniaProperty.Register<ActionBar, ICommand?>(nameof(ExportCommand), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="ExportAnnotationsCommand"/> property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ExportAnnotationsCommandProperty =
        AvaloniaProperty.Register<ActionBar, ICommand?>(nameof(ExportAnnotationsCommand), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="ImportAnnotationsCommand"/> property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ImportAnnotationsCommandProperty =
        AvaloniaProperty.Register<ActionBar, ICommand?>(nameof(ImportAnnotationsCommand), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="PopOutImageCommand"/> property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> PopOutImageCommandProperty =
        AvaloniaProperty.Register<ActionBar, ICommand?>(nameof(PopOutImageCommand), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="SelectToolCommand"/> property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> SelectToolCommandProperty =
        AvaloniaProperty.Register<ActionBar, ICommand?>(nameof(SelectToolCommand), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="ZoomTo100Command"/> property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ZoomTo100CommandProperty =
        AvaloniaProperty.Register<ActionBar, ICommand?>(nameof(ZoomTo100Command), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defines the <see cref="ZoomToFitCommand"/> property.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ZoomToFitCommandProperty =
        AvaloniaProperty.Register<ActionBar, ICommand?>(nameof(ZoomToFitCommand), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Defaults to true through its property registration.
    /// </summary>
    public bool ClearImagePositionOutsideBounds
    {
        get => GetValue(ClearImagePositionOutsideBoundsProperty);
        set => SetValue(ClearImagePositionOutsideBoundsProperty, value);
    }

    public ContextMenu? ImageContextMenu
    {
        get => GetValue(ImageContextMenuProperty);
        set => SetValue(ImageContextMenuProperty, value);
    }

    public Point? ImagePosition
    {
        get => GetValue(ImagePositionProperty);
        set => SetValue(ImagePositionProperty, value);
    }

    public Bitmap? ImageSource
    {
        get => GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    /// <summary>
    /// Registered TwoWay, so a bound source receives the offsets that HandleImageBoxPropertyChanged
    /// copies from the image box.
    /// </summary>
    public Vector ImageBoxOffset
    {
        get => GetValue(ImageBoxOffsetProperty);
        set => SetValue(ImageBoxOffsetProperty, value);
    }

    /// <summary>
    /// Registered TwoWay with a default of 100.
    /// </summary>
    public int ImageBoxZoom
    {
        get => GetValue(ImageBoxZoomProperty);
        set => SetValue(ImageBoxZoomProperty, value);
    }

    public IList<IAnnotation> Annotations
    {
        get => annotationList;
        // SetAndRaise raises the change only when the new value differs from the stored one, so
        // adding to or removing from the same list instance raises nothing.
        set => SetAndRaise(AnnotationsProperty, ref annotationList, value);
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

    public IBrush? PointerOverBrush
    {
        get => GetValue(PointerOverBrushProperty);
        set => SetValue(PointerOverBrushProperty, value);
    }

    public bool ShowExport
    {
        get => GetValue(ShowExportProperty);
        set => SetValue(ShowExportProperty, value);
    }

    public bool ShowAnnotations
    {
        get => GetValue(ShowAnnotationsProperty);
        set => SetValue(ShowAnnotationsProperty, value);
    }

    public bool ShowAnnotationToolbarButtons
    {
        get => GetValue(ShowAnnotationToolbarButtonsProperty);
        set => SetValue(ShowAnnotationToolbarButtonsProperty, value);
    }

    public bool ShowPopOutImage
    {
        get => GetValue(ShowPopOutImageProperty);
        set => SetValue(ShowPopOutImageProperty, value);
    }

    public ComparisonKind? SourceKind
    {
        get => GetValue(SourceKindProperty);
        set => SetValue(SourceKindProperty, value);
    }

    public IconMapping ToolDescriptor
    {
        get => GetValue(ToolDescriptorProperty);
        set => SetValue(ToolDescriptorProperty, value);
    }

    /// <summary>
    /// Defaults to Info, and HandleKeyDown sets it back to Info when Escape cancels a drawing.
    /// </summary>
    public AnnotationKind ToolMode
    {
        get => GetValue(ToolModeProperty);
        set => SetValue(ToolModeProperty, value);
    }

    public Rect ViewPort
    {
        get => GetValue(ViewPortProperty);
        set => SetValue(ViewPortProperty, value);
    }

    public ICommand? ClearAnnotationsCommand
    {
        get => GetValue(ClearAnnotationsCommandProperty);
        set => SetValue(ClearAnnotationsCommandProperty, value);
    }

    public ICommand? ExportCommand
    {
        get => GetValue(ExportCommandProperty);
        set => SetValue(ExportCommandProperty, value);
    }

    public ICommand? ExportAnnotationsCommand
    {
        get => GetValue(ExportAnnotationsCommandProperty);
        set => SetValue(ExportAnnotationsCommandProperty, value);
    }

    public ICommand? ImportAnnotationsCommand
    {
        get => GetValue(ImportAnnotationsCommandProperty);
        set => SetValue(ImportAnnotationsCommandProperty, value);
    }

    public ICommand? PopOutImageCommand
    {
        get => GetValue(PopOutImageCommandProperty);
        set => SetValue(PopOutImageCommandProperty, value);
    }

    public ICommand? SelectToolCommand
    {
        get => GetValue(SelectToolCommandProperty);
        set => SetValue(SelectToolCommandProperty, value);
    }

    public ICommand? ZoomTo100Command
    {
        get => GetValue(ZoomTo100CommandProperty);
        set => SetValue(ZoomTo100CommandProperty, value);
    }

    public ICommand? ZoomToFitCommand
    {
        get => GetValue(ZoomToFitCommandProperty);
        set => SetValue(ZoomToFitCommandProperty, value);
    }

    private void InitializeCommands()
    {
        // Each command calls a click handler with this control as sender and a new
        // RoutedEventArgs, so buttons and command bindings share one code path.
        ClearAnnotationsCommand = new RelayCommand(() => Clear_OnClick(this, new RoutedEventArgs()));
        ExportCommand = new RelayCommand(() => Copy_OnClick(this, new RoutedEventArgs()));
        // HasImageSource is the CanExecute check for export and import; the toolkit's RelayCommand
        // reads it when CanExecute is queried, so a bound button shows the result of the last
        // query.
        ExportAnnotationsCommand = new RelayCommand(() => Export_OnClick(this, new RoutedEventArgs()), HasImageSource);
        ImportAnnotationsCommand = new RelayCommand(() => Import_OnClick(this, new RoutedEventArgs()), HasImageSource);
        PopOutImageCommand = new RelayCommand(() => Fullscreen_OnClick(this, new RoutedEventArgs()));
        // The generic command hands its parameter to SetToolMode, so bindings must pass an
        // AnnotationKind value.
        SelectToolCommand = new RelayCommand<AnnotationKind>(SetToolMode);
        ZoomTo100Command = new RelayCommand(ResetZoom);
        ZoomToFitCommand = new RelayCommand(ZoomToFitImage);
    }

    /// <summary>
    /// Plain accessors over the two document fields; the document change handlers write through the
    /// setters.
    /// </summary>
    private IDocumentItem? GetPrimaryAnnotations()
    {
        return primaryAnnotations;
    }

    private void SetPrimaryAnnotations(IDocumentItem? item)
    {
        primaryAnnotations = item;
    }

    private IDocumentItem? GetSecondaryAnnotations()
    {
        return secondaryAnnotations;
    }

    private void SetSecondaryAnnotations(IDocumentItem? item)
    {
        secondaryAnnotations = item;
    }

    private void WireEvents()
    {
        // Handlers hang on the image box rather than on this control, so input that never passes
        // through the image box does not reach them.
        imageBox.KeyDown += HandleKeyDown;
        imageBox.LayoutUpdated += OnLayoutChanged;
        imageBox.PointerCaptureLost += HandlePointerCaptureLost;
        imageBox.PointerExited += HandlePointerExited;
        imageBox.PointerMoved += HandlePointerMoved;
        imageBox.PointerPressed += HandlePointerPressed;
        imageBox.PointerReleased += HandlePointerReleased;
        imageBox.PointerWheelChanged += HandlePointerWheel;
        imageBox.PropertyChanged += HandleImageBoxPropertyChanged;
        imageBox.TextInput += HandleTextInput;
        // Runs once during wiring, so the view-port state is filled in before any Offset change
        // arrives.
        RefreshViewPort();
        // Attached after the first refresh, so any property change made by that refresh happens
        // before this control's own change handler is listening.
        PropertyChanged += HandleAvaloniaPropertyChanged;

        // ReturnDefault makes DryIoc return null instead of throwing when the service is not
        // registered; in that case no document handlers are attached and both document fields stay
        // null.
        var documentCommands = DryIoc.Resolver.Resolve<IDocumentCommands>(ShellApplication.GetContainer(), DryIoc.IfUnresolved.ReturnDefault);
        if (documentCommands is not null)
        {
            // The active-document handler refreshes the primary source, and the default-document
            // handler refreshes the secondary one. Each handler resolves the service again rather
            // than keeping this reference.
            documentCommands.AddActiveDocumentChangedHandler(OnPrimarySourceChanged);
            documentCommands.AddDefaultDocumentChangedHandler(OnSecondarySourceChanged);
        }

        // handledEventsToo is false, so a press the button has already marked handled never
        // reaches this handler. Listening on the tunnel route only means a single click reaches
        // HandleFlyoutPointerPressed once, so the toggle it makes stays in place.
        ActionButton.AddHandler(InputElement.PointerPressedEvent, HandleFlyoutPointerPressed, RoutingStrategies.Tunnel, false);
    }

    /// <summary>
    /// The sender and arguments are ignored; the handler reads the current active document from the
    /// service. If the service cannot be resolved at that moment, the previous value is kept.
    /// </summary>
    private void OnPrimarySourceChanged(object? sender, EventArgs e)
    {
        var documentCommands = DryIoc.Resolver.Resolve<IDocumentCommands>(ShellApplication.GetContainer(), DryIoc.IfUnresolved.ReturnDefault);
        if (documentCommands is null)
        {
            return;
        }

        SetPrimaryAnnotations(documentCommands.GetActiveDocument());
    }

    /// <summary>
    /// Mirrors OnPrimarySourceChanged but reads the default document into the secondary field.
    /// </summary>
    private void OnSecondarySourceChanged(object? sender, EventArgs e)
    {
        var documentCommands = DryIoc.Resolver.Resolve<IDocumentCommands>(ShellApplication.GetContainer(), DryIoc.IfUnresolved.ReturnDefault);
        if (documentCommands is null)
        {
            return;
        }

        SetSecondaryAnnotations(documentCommands.GetDefaultDocument());
    }

    /// <summary>
    /// Escape while a drawing is in progress is handled here whatever ShowAnnotations is set to.
    /// </summary>
    private void HandleKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && AnnotationEditor.IsDrawing)
        {
            AnnotationEditor.CancelEditing();
            ToolMode = AnnotationKind.Info;
            // Marking the event handled and returning keeps the editor's own key handling from
            // also receiving this Escape.
            e.Handled = true;
            return;
        }

        // Every other key goes to the editor only when annotations are visible; with
        // ShowAnnotations false they pass through unhandled by this control.
        if (ShowAnnotations)
        {
            AnnotationEditor.HandleKeyDown(e);
        }
    }

    /// <summary>
    /// When capture is lost mid-drag, the editor gets the chance to end that interaction, but only
    /// while annotations are shown.
    /// </summary>
    private void HandlePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (ShowAnnotations)
        {
            AnnotationEditor.HandlePointerCaptureLost(e);
        }
    }

    /// <summary>
    /// Leaving the image box clears any hover highlight the editor is showing.
    /// </summary>
    private void HandlePointerExited(object? sender, PointerEventArgs e)
    {
        if (ShowAnnotations)
        {
            AnnotationEditor.ClearHover(e);
        }
    }

    private void HandlePointerMoved(object? sender, PointerEventArgs e)
    {
        // Runs on every move and before the ShowAnnotations check, so the reported image position
        // keeps updating even when annotations are hidden.
        UpdateImagePosition(null);
        if (ShowAnnotations)
        {
            AnnotationEditor.HandlePointerMoved(e);
        }
    }

    private void HandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ShowAnnotations)
        {
            AnnotationEditor.HandlePointerPressed(e);
        }
    }

    private void HandlePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (ShowAnnotations)
        {
            AnnotationEditor.HandlePointerReleased(e);
        }
    }

    private void HandlePointerWheel(object? sender, PointerWheelEventArgs e)
    {
        if (ShowAnnotations)
        {
            AnnotationEditor.HandlePointerWheel(e);
        }
    }

    /// <summary>
    /// Reacts to the image box's INotifyPropertyChanged event; only the Offset name is acted on and
    /// all other property names are ignored here.
    /// </summary>
    private void HandleImageBoxPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.Equals(e.PropertyName, nameof(AdvancedImageBox.Offset)))
        {
            // The view port is refreshed before the offset is copied, so anything reacting to the
            // ImageBoxOffset change runs after the refresh.
            RefreshViewPort();
            ImageBoxOffset = imageBox.Offset;
        }
    }

    private void HandleTextInput(object? sender, TextInputEventArgs e)
    {
        if (ShowAnnotations)
        {
            AnnotationEditor.HandleTextInput(e);
        }
    }

    /// <summary>
    /// Toggles the action flyout: a left press closes it when open and opens it when closed. Other
    /// buttons, or a resource that is missing or not a Flyout, do nothing.
    /// </summary>
    private void HandleFlyoutPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The point is taken relative to this control only to read button state; its coordinates
        // are not used.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // The flyout is looked up in this control's resources on every press instead of being
            // cached.
            if (Resources[EmbeddedStrings.Lookup(-628551234)] is Flyout flyout)
            {
                if (flyout.IsOpen)
                {
                    // The resolved flyout is passed on, so HideFlyout and ShowFlyout skip their
                    // own resource lookup.
                    HideFlyout(flyout);
                    return;
                }

                ShowFlyout(flyout);
            }
        }
    }

    /// <summary>
    /// Hides the flyout and returns true only when it was open; a null argument falls back to the
    /// resource lookup, and a missing flyout or one already closed returns false.
    /// </summary>
    private bool HideFlyout(Flyout? flyout)
    {
        flyout ??= Resources[EmbeddedStrings.Lookup(-628551234)] as Flyout;
        if (flyout is null)
        {
            return false;
        }

        if (flyout.IsOpen)
        {
            flyout.Hide();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Opens the flyout below ActionButton and returns true; a missing flyout or one already open
    /// returns false and leaves the placement alone.
    /// </summary>
    private bool ShowFlyout(Flyout? flyout)
    {
        flyout ??= Resources[EmbeddedStrings.Lookup(-628551234)] as Flyout;
        if (flyout is null)
        {
            return false;
        }

        if (!flyout.IsOpen)
        {
            // Placement values are set on every open, so changes made to the flyout elsewhere are
            // replaced each time it is shown.
            flyout.Placement = PlacementMode.Bottom;
            flyout.PlacementAnchor = PopupAnchor.TopLeft;
            flyout.PlacementGravity = PopupGravity.BottomLeft;
            flyout.HorizontalOffset = 0d;
            // A 4-pixel vertical offset leaves a small gap between the button and the flyout, with
            // no horizontal shift.
            flyout.VerticalOffset = 4d;
            flyout.ShowAt(ActionButton);
            return true;
        }

        return false;
    }
}
