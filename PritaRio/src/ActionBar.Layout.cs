/*
 * Builds the bar's visual tree in code: a grid with an auto-height, horizontally scrolling toolbar
 * row above an image area where an AdvancedImageBox sits under an annotation layer that ignores
 * hit testing. Nearly every element binds to a property of this bar through BindTo, so the bar's
 * own properties drive the image, zoom, annotations, commands and visibility of each toolbar
 * group. Deferred resources are registered before any lookup, and the named parts go into a fresh
 * name scope that is attached and completed last.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using Material.Icons;
using Material.Icons.Avalonia;
using UVtools.AvaloniaControls;

internal sealed partial class ActionBar : UserControl
{
    private const MaterialIconKind PositionIconKind = (MaterialIconKind)2234;
    private const MaterialIconKind ColorIconKind = (MaterialIconKind)2746;
    private const MaterialIconKind ZoomIconKind = (MaterialIconKind)4399;
    private const MaterialIconKind ZoomTo100IconKind = (MaterialIconKind)3036;
    private const MaterialIconKind ZoomToFitIconKind = (MaterialIconKind)3034;
    private const MaterialIconKind AnnotationIconKind = (MaterialIconKind)5966;
    private const MaterialIconKind PopOutIconKind = (MaterialIconKind)2891;
    private const MaterialIconKind ExportIconKind = (MaterialIconKind)2879;

    /// <summary>
    /// Order matters here: the converter for the color text is looked up with the same key as the
    /// first deferred resource, so the AddDeferred calls must come before it, and the name scope is
    /// set and completed only after every named part is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        var resources = (ResourceDictionary)Resources;
        // The deferred builders get this bar as their root and first parent, as compiled XAML hands
        // them its root context, so their static resources resolve from this bar upwards.
        var markupContext = CreateMarkupContext();

        resources.AddDeferred(EmbeddedStrings.Lookup(-628551178), _ => ActionBarFactory.CreateHost(markupContext));
        resources.AddDeferred(EmbeddedStrings.Lookup(-628548259), _ => ActionBarFactory.CreateTemplateHost(markupContext));
        resources.AddDeferred(EmbeddedStrings.Lookup(-628551404), _ => ActionBarFactory.CreateResources(markupContext));
        resources.AddDeferred(EmbeddedStrings.Lookup(-628547980), _ => ActionBarFactory.CreateStyles(markupContext));
        resources.AddDeferred(EmbeddedStrings.Lookup(-628551373), _ => ActionBarFactory.CreateItemContextMenu(markupContext));
        resources.AddDeferred(EmbeddedStrings.Lookup(-628551234), _ => ActionBarFactory.CreateExtraResource(markupContext));

        var borderBrushKey = EmbeddedStrings.Lookup(-628555588);
        var infoIconSize = FindStaticResource(EmbeddedStrings.Lookup(-628555051));
        var buttonIconSize = FindStaticResource(EmbeddedStrings.Lookup(-628555241));

        // Image area
        var imageBoxName = EmbeddedStrings.Lookup(-628548636);
        var imageBox = new AdvancedImageBox
        {
            Name = imageBoxName,
            AutoPan = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PanWithArrows = true,
            PanWithMouseButtons = AdvancedImageBox.MouseButtons.MiddleButton,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZoomWithMouseWheelBehaviour = AdvancedImageBox.MouseWheelZoomBehaviours.ZoomLevelsAltNative
        };
        nameScope.Register(imageBoxName, imageBox);
        imageBox.Bind(ContextMenuProperty, BindTo(ImageContextMenuProperty));
        imageBox.Bind(AdvancedImageBox.GridColorProperty, imageBox.GetResourceObservable(EmbeddedStrings.Lookup(-628555327)));
        imageBox.Bind(AdvancedImageBox.GridColorAlternateProperty, imageBox.GetResourceObservable(EmbeddedStrings.Lookup(-628555294)));
        imageBox.Bind(AdvancedImageBox.ImageProperty, BindTo(ImageSourceProperty));
        imageBox.Bind(AdvancedImageBox.ZoomProperty, BindTo(ImageBoxZoomProperty, BindingMode.TwoWay));

        var offsetBehavior = new AdvancedImageBoxOffsetBehavior();
        offsetBehavior.Bind(AdvancedImageBoxOffsetBehavior.OffsetSourceProperty, BindTo(ImageBoxOffsetProperty, BindingMode.TwoWay));
        Interaction.GetBehaviors(imageBox).Add(offsetBehavior);

        var annotationLayerName = EmbeddedStrings.Lookup(-628551204);
        var annotationLayer = new AnnotationLayer
        {
            Name = annotationLayerName,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        nameScope.Register(annotationLayerName, annotationLayer);
        annotationLayer.SetValue(AnnotationLayer.ImageBoxProperty, imageBox);
        annotationLayer.Bind(IsVisibleProperty, BindTo(ShowAnnotationsProperty));
        annotationLayer.Bind(AnnotationLayer.AnnotationsProperty, BindTo(AnnotationsProperty));
        annotationLayer.Bind(AnnotationLayer.AnnotationAnchorColorProperty, BindTo(AnnotationAnchorColorProperty));
        annotationLayer.Bind(AnnotationLayer.AnnotationDrawingAnchorColorProperty, BindTo(AnnotationDrawingAnchorColorProperty));
        annotationLayer.Bind(AnnotationLayer.AnnotationDrawingStrokeColorProperty, BindTo(AnnotationDrawingStrokeColorProperty));
        annotationLayer.Bind(AnnotationLayer.AnnotationStrokeColorProperty, BindTo(AnnotationStrokeColorProperty));
        annotationLayer.Bind(AnnotationLayer.ToolModeProperty, BindTo(ToolModeProperty, BindingMode.TwoWay));

        // Pointer position
        var positionIcon = CreateIcon(PositionIconKind, infoIconSize);
        positionIcon.VerticalAlignment = VerticalAlignment.Center;
        SetToolTip(positionIcon, -628551390);

        var positionText = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        positionText.Bind(TextBlock.TextProperty, BindTo(ImagePositionProperty));

        var positionBorder = CreateInfoBorder(borderBrushKey, 110, 0);
        positionBorder.Child = CreateInfoPanel(positionIcon, positionText);

        // Color under the pointer
        var colorIcon = CreateIcon(ColorIconKind, infoIconSize);
        colorIcon.VerticalAlignment = VerticalAlignment.Center;
        SetToolTip(colorIcon, -628551347);

        var colorSwatch = new Border
        {
            BorderThickness = new Thickness(1),
            Height = 12,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 12
        };
        colorSwatch.Bind(Border.BackgroundProperty, BindTo(PointerOverBrushProperty));
        colorSwatch.Bind(Border.BorderBrushProperty, colorSwatch.GetResourceObservable(borderBrushKey));

        var colorBinding = BindTo(PointerOverBrushProperty);
        colorBinding.Converter = FindStaticResource(EmbeddedStrings.Lookup(-628551178)) as IValueConverter;
        var colorText = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        colorText.Bind(TextBlock.TextProperty, colorBinding);

        var colorBorder = CreateInfoBorder(borderBrushKey, 140, 8);
        colorBorder.Child = CreateInfoPanel(colorIcon, colorSwatch, colorText);

        // Zoom level
        var zoomIcon = CreateIcon(ZoomIconKind, infoIconSize);
        zoomIcon.VerticalAlignment = VerticalAlignment.Center;

        var zoomText = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        zoomText.Bind(TextBlock.TextProperty, new Binding(AdvancedImageBox.ZoomProperty.Name)
        {
            Source = imageBox,
            StringFormat = EmbeddedStrings.Lookup(-628551035)
        });

        var zoomBorder = CreateInfoBorder(borderBrushKey, 80, 8);
        SetToolTip(zoomBorder, -628551319);
        zoomBorder.Child = CreateInfoPanel(zoomIcon, zoomText);

        // Zoom buttons
        var zoomSeparator = CreateSeparator(borderBrushKey);

        var zoomTo100Button = CreateToolButton(-628551032, ZoomTo100IconKind, buttonIconSize);
        zoomTo100Button.Width = 20;
        zoomTo100Button.Bind(Button.CommandProperty, BindTo(ZoomTo100CommandProperty));

        var zoomToFitButton = CreateToolButton(-628551007, ZoomToFitIconKind, buttonIconSize);
        zoomToFitButton.Width = 20;
        zoomToFitButton.Bind(Button.CommandProperty, BindTo(ZoomToFitCommandProperty));

        // Annotations
        var annotationSeparator = CreateSeparator(borderBrushKey);
        annotationSeparator.Bind(IsVisibleProperty, BindTo(ShowAnnotationToolbarButtonsProperty));

        var annotationButtonName = EmbeddedStrings.Lookup(-628551249);
        var annotationButton = CreateToolButton(-628547924, AnnotationIconKind, buttonIconSize);
        annotationButton.Name = annotationButtonName;
        nameScope.Register(annotationButtonName, annotationButton);
        annotationButton.Bind(IsVisibleProperty, BindTo(ShowAnnotationToolbarButtonsProperty));

        // Pop out
        var popOutSeparator = CreateSeparator(borderBrushKey);
        popOutSeparator.Bind(IsVisibleProperty, BindTo(ShowPopOutImageProperty));

        var popOutButton = CreateToolButton(-628550970, PopOutIconKind, buttonIconSize);
        popOutButton.Width = 20;
        popOutButton.Bind(Button.CommandProperty, BindTo(PopOutImageCommandProperty));
        popOutButton.Bind(IsVisibleProperty, BindTo(ShowPopOutImageProperty));

        // Export
        var exportSeparator = CreateSeparator(borderBrushKey);
        exportSeparator.Bind(IsVisibleProperty, BindTo(ShowExportProperty));

        var exportButton = CreateToolButton(-628550915, ExportIconKind, buttonIconSize);
        exportButton.Width = 20;
        exportButton.Bind(Button.CommandProperty, BindTo(ExportCommandProperty));
        exportButton.Bind(IsVisibleProperty, BindTo(ShowExportProperty));

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.AddRange(new Control[]
        {
            positionBorder,
            colorBorder,
            zoomBorder,
            zoomSeparator,
            zoomTo100Button,
            zoomToFitButton,
            annotationSeparator,
            annotationButton,
            popOutSeparator,
            popOutButton,
            exportSeparator,
            exportButton
        });

        var toolbarScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = toolbar
        };
        Grid.SetRow(toolbarScroll, 0);

        var imageGrid = new Grid
        {
            Children = { imageBox, annotationLayer }
        };
        Grid.SetRow(imageGrid, 1);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { toolbarScroll, imageGrid }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// No service provider, namespace list or parent list is given, so resolution rests only on the
    /// root value and the one pushed parent.
    /// </summary>
    private MarkupContext.ServiceProviderContext<ActionBar> CreateMarkupContext()
    {
        var context = new MarkupContext.ServiceProviderContext<ActionBar>(null, null, null) { RootObjectValue = this };
        context.PushParent(this);
        return context;
    }

    /// <summary>
    /// The source is this bar, not the DataContext, so each control follows the bar's own property;
    /// Default mode leaves the direction to the target property's default.
    /// </summary>
    private Binding BindTo(AvaloniaProperty property, BindingMode mode = BindingMode.Default) =>
        new(property.Name) { Mode = mode, Source = this };

    /// <summary>
    /// Searches this control's resource tree first, then the application's; gives null when neither
    /// has the key or when no application exists.
    /// </summary>
    private object? FindStaticResource(object key) =>
        this.TryFindResource(key, out var value) || Application.Current?.TryFindResource(key, out value) == true
            ? value
            : null;

    /// <summary>
    /// The border brush follows the resource key through an observable, so a theme change recolors
    /// it.
    /// </summary>
    private static Border CreateInfoBorder(string borderBrushKey, double minWidth, double marginLeft)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(marginLeft, 0, 0, 0),
            MinWidth = minWidth,
            Padding = new Thickness(6, 4, 6, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable(borderBrushKey));
        return border;
    }

    private static StackPanel CreateInfoPanel(params Control[] children)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.AddRange(children);
        return panel;
    }

    private static MaterialIcon CreateIcon(MaterialIconKind kind, object? size)
    {
        var icon = new MaterialIcon
        {
            Background = Brushes.Transparent,
            Kind = kind
        };

        // A size resource that is missing or not a double leaves the icon at its default size.
        if (size is double length)
        {
            icon.Height = length;
            icon.Width = length;
        }

        return icon;
    }

    /// <summary>
    /// The 100-unit line is squeezed by the Fill viewbox into 20 pixels of height; Fill scales each
    /// axis on its own.
    /// </summary>
    private static Viewbox CreateSeparator(string brushKey)
    {
        var line = new Line
        {
            StartPoint = new Point(4, 0),
            EndPoint = new Point(4, 100),
            HorizontalAlignment = HorizontalAlignment.Center,
            StrokeThickness = 4
        };
        line.Bind(Shape.StrokeProperty, line.GetResourceObservable(brushKey));

        return new Viewbox
        {
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(16, 0, 4, 0),
            Stretch = Stretch.Fill,
            VerticalAlignment = VerticalAlignment.Center,
            Child = line
        };
    }

    /// <summary>
    /// Every tool button gets the same two style classes, a 20-pixel height and a padding-free
    /// icon.
    /// </summary>
    private static Button CreateToolButton(int toolTipKey, MaterialIconKind kind, object? iconSize)
    {
        var button = new Button
        {
            Height = 20,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Classes.Add(EmbeddedStrings.Lookup(-628555547));
        button.Classes.Add(EmbeddedStrings.Lookup(-628541015));
        SetToolTip(button, toolTipKey);

        var icon = CreateIcon(kind, iconSize);
        icon.Padding = new Thickness(0);
        button.Content = icon;

        return button;
    }

    /// <summary>
    /// A binding result is bound so it keeps tracking its source; any other result is set once.
    /// </summary>
    private static void SetToolTip(Control control, int key)
    {
        var tip = new TargetBindingExtension(EmbeddedStrings.Lookup(key)).ProvideValue(new ToolTipTarget(control));
        if (tip is BindingBase binding)
        {
            control.Bind(ToolTip.TipProperty, binding);
        }
        else
        {
            ToolTip.SetTip(control, tip);
        }
    }

    /// <summary>
    /// Answers only requests for IProvideValueTarget, reporting the control and the tooltip
    /// property; any other service gives null.
    /// </summary>
    private sealed class ToolTipTarget(Control control) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject => control;

        public object TargetProperty => ToolTip.TipProperty;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
