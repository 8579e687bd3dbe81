/*
 * Builds controls in code, the way markup would. BuildGrid makes a top-left grid whose width
 * follows an ancestor ImageComparer2's viewport width. The grid holds two equal columns, a thin
 * line in each, and a round grip centred over both. BrushResources makes solid brushes whose
 * colour tracks a dynamic resource, and supplies the markup context that BuildGrid also uses. Each
 * builder pushes its object as the parent, sets the target property only while a markup extension
 * provides its value, then pops the parent.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;

public sealed partial class XamlNamespaceProviders
{
    private sealed partial class GridTemplate
    {
        public static object BuildGrid(IServiceProvider serviceProvider)
        {
            // The shared context carries the namespace provider and, when the caller's service
            // provider offers one, the root resource dictionary.
            MarkupContext.ServiceProviderContext<ResourceDictionary> context = BrushResources.CreateResourceContext(serviceProvider);
            context.IntermediateRootValue = new Grid();
            // The grid is stored as the intermediate root before initialization begins, so
            // extensions resolved during the build can find it.
            object root = context.IntermediateRootValue;
            ((ISupportInitialize)root).BeginInit();
            Grid grid = (Grid)root;
            // Pushing the grid as parent lets the width binding's ancestor lookup start from it;
            // PopParent near the end undoes this.
            context.PushParent(grid);
            // Template priority is used for every value set here, so these values sit at template
            // level rather than as local values.
            grid.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
            grid.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);

            // The path finds the nearest ImageComparer2 ancestor (level 0), reads its ViewPort
            // Avalonia property, then that object's width through a change-notification accessor.
            // Replacing the viewport or changing its width both update the grid.
            CompiledBindingExtension widthBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(ImageComparer2), 0)
                .Property(ImageComparer2.ViewPortProperty, new Func<WeakReference<object>, IPropertyInfo, IPropertyAccessor>(PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor))
                .Property(PropertyInfoCache.ViewPortWidth(), new Func<WeakReference<object>, IPropertyInfo, IPropertyAccessor>(PropertyInfoAccessorFactory.CreateInpcPropertyAccessor))
                .Build());
            // The target property is set only while ProvideValue runs and cleared straight after,
            // so later extensions don't see a stale target.
            context.TargetPropertyValue = Layoutable.WidthProperty;
            CompiledBinding binding = widthBinding.ProvideValue(context);
            context.TargetPropertyValue = null;
            grid.Bind(Layoutable.WidthProperty, binding);

            // Two 1-star columns split the width evenly; a grid 400 wide gives two columns of 200.
            ColumnDefinition leftColumn = new ColumnDefinition();
            leftColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star), BindingPriority.Template);
            grid.ColumnDefinitions.Add(leftColumn);
            ColumnDefinition rightColumn = new ColumnDefinition();
            rightColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star), BindingPriority.Template);
            grid.ColumnDefinitions.Add(rightColumn);

            // The left line's 10 right margin and the right line's 10 left margin leave a 20 gap
            // at the centre. This matches the grip's width of 20, so each line stops at the
            // circle's edge.
            Border leftLine = new Border();
            ((ISupportInitialize)leftLine).BeginInit();
            grid.Children.Add(leftLine);
            leftLine.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
            leftLine.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(2294004667u), BindingPriority.Template);
            // Every piece shows the north-south resize cursor, so hovering anywhere on the grip or
            // lines looks the same.
            leftLine.SetValue(InputElement.CursorProperty, new Cursor(StandardCursorType.SizeNorthSouth), BindingPriority.Template);
            // A height of 2 with centre vertical alignment draws each border as a thin horizontal
            // rule through the middle of its row.
            leftLine.SetValue(Layoutable.HeightProperty, 2, BindingPriority.Template);
            leftLine.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            leftLine.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            leftLine.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0), BindingPriority.Template);
            ((ISupportInitialize)leftLine).EndInit();

            Border rightLine = new Border();
            ((ISupportInitialize)rightLine).BeginInit();
            grid.Children.Add(rightLine);
            rightLine.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            rightLine.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(2294004667u), BindingPriority.Template);
            rightLine.SetValue(InputElement.CursorProperty, new Cursor(StandardCursorType.SizeNorthSouth), BindingPriority.Template);
            rightLine.SetValue(Layoutable.HeightProperty, 2, BindingPriority.Template);
            rightLine.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            rightLine.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            rightLine.SetValue(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0), BindingPriority.Template);
            ((ISupportInitialize)rightLine).EndInit();

            Ellipse grip = new Ellipse();
            ((ISupportInitialize)grip).BeginInit();
            grid.Children.Add(grip);
            // Spanning both columns with centre alignment places the grip on the boundary between
            // the columns.
            grip.SetValue(Grid.ColumnSpanProperty, 2, BindingPriority.Template);
            grip.SetValue(Layoutable.WidthProperty, 20, BindingPriority.Template);
            grip.SetValue(Layoutable.HeightProperty, 20, BindingPriority.Template);
            grip.SetValue(Shape.StrokeProperty, new ImmutableSolidColorBrush(2294004667u), BindingPriority.Template);
            grip.SetValue(Shape.StrokeThicknessProperty, 1, BindingPriority.Template);
            grip.SetValue(InputElement.CursorProperty, new Cursor(StandardCursorType.SizeNorthSouth), BindingPriority.Template);
            // The fill uses a different colour value from the stroke shared by the grip and both
            // lines.
            grip.SetValue(Shape.FillProperty, new ImmutableSolidColorBrush(2298478591u), BindingPriority.Template);
            grip.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            grip.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            ((ISupportInitialize)grip).EndInit();

            // Pops the grid pushed earlier, keeping the context's parent stack balanced.
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }

    private sealed class BrushResources
    {
        /// <summary>
        /// Returns a SolidColorBrush whose Color is bound to a dynamic resource keyed by an
        /// embedded string, so the colour follows that resource when it changes.
        /// </summary>
        public static object CreateAccentBrush(IServiceProvider serviceProvider)
        {
            MarkupContext.ServiceProviderContext<ResourceDictionary> context = CreateResourceContext(serviceProvider);
            SolidColorBrush brush = new SolidColorBrush();
            context.PushParent(brush);
            DynamicResourceExtension colorResource = new DynamicResourceExtension(EmbeddedStrings.Lookup(-628551969));
            context.TargetPropertyValue = SolidColorBrush.ColorProperty;
            BindingBase binding = colorResource.ProvideValue(context);
            context.TargetPropertyValue = null;
            brush.Bind(SolidColorBrush.ColorProperty, binding);
            context.PopParent();
            return brush;
        }

        /// <summary>
        /// The context gets the core XML namespace provider and an embedded string. A null service
        /// provider, or one without an IRootObjectProvider, leaves the root unset. A root that
        /// isn't a ResourceDictionary makes the cast throw.
        /// </summary>
        public static MarkupContext.ServiceProviderContext<ResourceDictionary> CreateResourceContext(IServiceProvider serviceProvider)
        {
            MarkupContext.ServiceProviderContext<ResourceDictionary> context = new MarkupContext.ServiceProviderContext<ResourceDictionary>(serviceProvider, new object[] { CoreXmlNamespaceProvider.Instance }, EmbeddedStrings.Lookup(-628551952));
            if (serviceProvider != null)
            {
                object rootProvider = serviceProvider.GetService(typeof(IRootObjectProvider));
                if (rootProvider != null)
                {
                    rootProvider = ((IRootObjectProvider)rootProvider).RootObject;
                    context.RootObjectValue = (ResourceDictionary)rootProvider;
                }
            }

            return context;
        }

        /// <summary>
        /// Built the same way as CreateAccentBrush, but bound to a different resource key.
        /// </summary>
        public static object CreateBorderBrush(IServiceProvider serviceProvider)
        {
            MarkupContext.ServiceProviderContext<ResourceDictionary> context = CreateResourceContext(serviceProvider);
            SolidColorBrush brush = new SolidColorBrush();
            context.PushParent(brush);
            DynamicResourceExtension colorResource = new DynamicResourceExtension(EmbeddedStrings.Lookup(-628552185));
            context.TargetPropertyValue = SolidColorBrush.ColorProperty;
            BindingBase binding = colorResource.ProvideValue(context);
            context.TargetPropertyValue = null;
            brush.Bind(SolidColorBrush.ColorProperty, binding);
            context.PopParent();
            return brush;
        }
    }
}
