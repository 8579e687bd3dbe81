/*
 * Builds the annotations flyout for the ActionBar entirely in code, placed below its target. The
 * flyout holds a header with a title, a button shown only while IsPro is false, and clear, import
 * and export buttons. Below the header come a visibility toggle, a list of tools and two colour
 * pickers. Each element is created through Build, which keeps it on the shared RootContext parent
 * stack while it is configured, so markup extensions run inside Provide resolve against the right
 * parent and target property. Bindings read either the enclosing ActionBar's own properties
 * (OwnerPath) or a LicenseViewModel held as the DataContext of an ancestor MainView3
 * (LicensePath).
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using RootContext = MarkupContext.ServiceProviderContext<ActionBar>;

internal sealed partial class ActionBar : UserControl
{
    private sealed partial class ActionBarFactory
    {
        /// <summary>
        /// Each icon kind feeds one button: the first is used by the header's pro button through
        /// MaterialIconExt, and CreateHeader passes the other three to CreateIconButton.
        /// </summary>
        private const MaterialIconKind ProFeatureIconKind = (MaterialIconKind)4333;
        private const MaterialIconKind ClearIconKind = (MaterialIconKind)1897;
        private const MaterialIconKind ImportIconKind = (MaterialIconKind)2897;
        private const MaterialIconKind ExportIconKind = (MaterialIconKind)2879;

        /// <summary>
        /// One immutable brush is shared by every icon and the tool list, since an immutable brush
        /// cannot be changed through any control that holds it.
        /// </summary>
        private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(Colors.Transparent);

        public static object CreateAnnotationsFlyout(IServiceProvider serviceProvider)
        {
            var context = ResolveRootContext(serviceProvider);
            var flyout = new Flyout { Placement = PlacementMode.Bottom };
            // The flyout goes on the parent stack before any content is built, so it sits beneath
            // every element pushed by nested Build calls; the matching pop comes only after the
            // whole content tree is assigned.
            context.PushParent(flyout);
            flyout.Content = Build(context, new Border(), border =>
            {
                // Background, border brush and box shadow come from dynamic resources, so they
                // update if those resources change after the flyout is built.
                BindResource(context, border, Border.BackgroundProperty, EmbeddedStrings.Lookup(-628548226));
                BindResource(context, border, Border.BorderBrushProperty, EmbeddedStrings.Lookup(-628547945));
                border.BorderThickness = new Thickness(1);
                border.CornerRadius = new CornerRadius(6);
                border.Padding = new Thickness(12);
                BindResource(context, border, Border.BoxShadowProperty, EmbeddedStrings.Lookup(-628547955));
                border.MinWidth = 260;
                border.Child = Build(context, new StackPanel(), panel =>
                {
                    panel.Spacing = 12;
                    panel.Children.Add(CreateHeader(context));
                    panel.Children.Add(new Separator());
                    panel.Children.Add(CreateOptions(context));
                });
            });
            context.PopParent();
            return flyout;
        }

        private static Grid CreateHeader(RootContext context) =>
            Build(context, new Grid(), grid =>
            {
                // Column 0 holds the title and column 1 the pro button; the star column 2 takes
                // the leftover width and pushes the actions panel in column 3 to the right edge.
                grid.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto");

                grid.Children.Add(Build(context, new TextBlock(), title =>
                {
                    title.Classes.Add(EmbeddedStrings.Lookup(-628547929));
                    BindingHelpers.ApplyTextBlockText(title, ProvideLocalized(context, TextBlock.TextProperty, EmbeddedStrings.Lookup(-628547924)));
                    title.FontSize = 18;
                    title.FontWeight = FontWeight.SemiBold;
                    BindResource(context, title, TextBlock.ForegroundProperty, EmbeddedStrings.Lookup(-628547901));
                    Grid.SetColumn(title, 0);
                }));

                grid.Children.Add(Build(context, new Button(), proButton =>
                {
                    proButton.Classes.Add(EmbeddedStrings.Lookup(-628547854));
                    proButton.Classes.Add(EmbeddedStrings.Lookup(-628555547));
                    proButton.Classes.Add(EmbeddedStrings.Lookup(-628541015));
                    // Unlike the other header buttons, this command comes from the
                    // LicenseViewModel and not from the ActionBar.
                    BindPath(context, proButton, Button.CommandProperty, LicensePath(PropertyInfoCache.ShowProFeatureCommandInfo()));
                    BindingHelpers.ApplyContent(proButton, Provide(context, ContentControl.ContentProperty,
                        provider => new MaterialIconExt { Kind = ProFeatureIconKind }.ProvideValue(provider)));
                    Grid.SetColumn(proButton, 1);
                    proButton.Height = 20;
                    // With negate set, the path begins with a Not step, so IsPro true gives
                    // IsVisible false and the button disappears once IsPro becomes true.
                    BindPath(context, proButton, Visual.IsVisibleProperty, LicensePath(PropertyInfoCache.IsProInfo(), negate: true));
                    proButton.Margin = new Thickness(8, 0, 0, 0);
                    BindingHelpers.ApplyToolTip(proButton, ProvideLocalized(context, ToolTip.TipProperty, EmbeddedStrings.Lookup(-628547865)));
                    proButton.Width = 20;
                }));

                grid.Children.Add(Build(context, new StackPanel(), actions =>
                {
                    DockPanel.SetDock(actions, Dock.Right);
                    Grid.SetColumn(actions, 3);
                    // The false fallback keeps these buttons disabled whenever IsPro cannot be
                    // read, instead of leaving IsEnabled at its default of true.
                    BindPath(context, actions, InputElement.IsEnabledProperty, LicensePath(PropertyInfoCache.IsProInfo()), false);
                    actions.Orientation = Orientation.Horizontal;
                    actions.Spacing = 8;
                    actions.Children.Add(CreateIconButton(context, ActionBar.ClearAnnotationsCommandProperty, EmbeddedStrings.Lookup(-628548067), ClearIconKind));
                    // The divider separates the clear button from the import and export pair.
                    actions.Children.Add(CreateDivider(context));
                    actions.Children.Add(CreateIconButton(context, ActionBar.ImportAnnotationsCommandProperty, EmbeddedStrings.Lookup(-628548164), ImportIconKind));
                    actions.Children.Add(CreateIconButton(context, ActionBar.ExportAnnotationsCommandProperty, EmbeddedStrings.Lookup(-628548532), ExportIconKind));
                }));
            });

        /// <summary>
        /// The caller's ActionBar property is bound as Command through OwnerPath, and toolTipKey is
        /// resolved as a localized tooltip, so one builder serves clear, import and export.
        /// </summary>
        private static Button CreateIconButton(RootContext context, AvaloniaProperty commandProperty, string toolTipKey, MaterialIconKind iconKind) =>
            Build(context, new Button(), button =>
            {
                button.Classes.Add(EmbeddedStrings.Lookup(-628555547));
                button.Classes.Add(EmbeddedStrings.Lookup(-628541015));
                BindPath(context, button, Button.CommandProperty, OwnerPath(commandProperty));
                button.Height = 20;
                button.Margin = new Thickness(8, 0, 0, 0);
                BindingHelpers.ApplyToolTip(button, ProvideLocalized(context, ToolTip.TipProperty, toolTipKey));
                button.VerticalAlignment = VerticalAlignment.Center;
                button.Width = 20;
                button.Content = Build(context, new MaterialIcon(), icon =>
                {
                    icon.Background = TransparentBrush;
                    // Height and width are read from the same static resource key, so the icon
                    // stays square; a static resource is looked up once and does not follow later
                    // changes.
                    BindingHelpers.ApplyHeight(icon, ProvideIconSize(context, Layoutable.HeightProperty));
                    icon.Kind = iconKind;
                    icon.Padding = new Thickness(0);
                    BindingHelpers.ApplyWidth(icon, ProvideIconSize(context, Layoutable.WidthProperty));
                });
            });

        /// <summary>
        /// The line is drawn 100 units tall and the Viewbox with Stretch.Fill scales it into the
        /// 20-pixel height, a vertical factor of 20/100 = 0.2, so the line's own coordinates only
        /// set its proportions.
        /// </summary>
        private static Viewbox CreateDivider(RootContext context) =>
            Build(context, new Viewbox(), divider =>
            {
                divider.Height = 20;
                divider.HorizontalAlignment = HorizontalAlignment.Stretch;
                divider.Margin = new Thickness(8, 0, 0, 0);
                divider.Stretch = Stretch.Fill;
                divider.VerticalAlignment = VerticalAlignment.Stretch;
                divider.Child = Build(context, new Line(), line =>
                {
                    line.EndPoint = new Point(4, 100);
                    line.HorizontalAlignment = HorizontalAlignment.Center;
                    line.StartPoint = new Point(4, 0);
                    BindResource(context, line, Shape.StrokeProperty, EmbeddedStrings.Lookup(-628555588));
                    line.StrokeThickness = 4;
                });
            });

        private static StackPanel CreateOptions(RootContext context) =>
            Build(context, new StackPanel(), options =>
            {
                // The same false fallback as the header actions applies here, so the toggle, the
                // tool list and both colour pickers are disabled together while IsPro is false or
                // cannot be read.
                BindPath(context, options, InputElement.IsEnabledProperty, LicensePath(PropertyInfoCache.IsProInfo()), false);
                options.Spacing = 18;

                options.Children.Add(Build(context, new StackPanel(), row =>
                {
                    row.Orientation = Orientation.Horizontal;
                    row.Spacing = 8;
                    row.Children.Add(CreateLabel(context, EmbeddedStrings.Lookup(-628548042)));
                    row.Children.Add(Build(context, new ToggleSwitch(), toggle =>
                        BindPath(context, toggle, ToggleButton.IsCheckedProperty, OwnerPath(ActionBar.ShowAnnotationsProperty))));
                }));

                options.Children.Add(Build(context, new ItemsControl(), tools =>
                {
                    // ToolDescriptors is read through a property-changed accessor rather than the
                    // Avalonia-property accessor that OwnerPath uses, so the list updates when
                    // ActionBar raises PropertyChanged for it.
                    BindPath(context, tools, ItemsControl.ItemsSourceProperty,
                        new CompiledBindingPathBuilder()
                            .Ancestor(typeof(ActionBar), 0)
                            .Property(PropertyInfoCache.ToolDescriptorsInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build());
                    tools.BorderThickness = new Thickness(0);
                    tools.Background = TransparentBrush;
                    // The panel and the item content are wrapped as deferred factories that
                    // receive the same context, so CreateWrapPanel and CreateButton run each time
                    // a panel or item is needed, not at this point.
                    tools.ItemsPanel = new ItemsPanelTemplate
                    {
                        Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(CreateWrapPanel, context)
                    };
                    tools.ItemTemplate = Build(context, new DataTemplate(), template =>
                    {
                        // The template applies to items of type IconMapping.
                        template.DataType = typeof(IconMapping);
                        template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(CreateButton, context);
                    });
                }));

                options.Children.Add(Build(context, new StackPanel(), colors =>
                {
                    colors.Orientation = Orientation.Horizontal;
                    colors.Spacing = 18;
                    // The stroke and anchor colours each get a labelled picker bound to their own
                    // ActionBar property.
                    colors.Children.Add(CreateColorRow(context, EmbeddedStrings.Lookup(-628548063), ActionBar.AnnotationStrokeColorProperty));
                    colors.Children.Add(CreateColorRow(context, EmbeddedStrings.Lookup(-628548006), ActionBar.AnnotationAnchorColorProperty));
                }));
            });

        /// <summary>
        /// The label key and the bound colour property are the only things that differ between the
        /// two rows.
        /// </summary>
        private static StackPanel CreateColorRow(RootContext context, string labelKey, AvaloniaProperty colorProperty) =>
            Build(context, new StackPanel(), row =>
            {
                row.Orientation = Orientation.Horizontal;
                row.Spacing = 8;
                row.Children.Add(CreateLabel(context, labelKey));
                row.Children.Add(Build(context, new ColorPicker(), picker =>
                    BindPath(context, picker, ColorView.ColorProperty, OwnerPath(colorProperty))));
            });

        private static TextBlock CreateLabel(RootContext context, string textKey) =>
            Build(context, new TextBlock(), label =>
            {
                BindingHelpers.ApplyTextBlockText(label, ProvideLocalized(context, TextBlock.TextProperty, textKey));
                label.VerticalAlignment = VerticalAlignment.Center;
            });

        /// <summary>
        /// Nested Build calls inside configure push deeper, so the stack mirrors the element tree.
        /// There is no try/finally, so an exception in configure leaves the element on the stack.
        /// </summary>
        private static T Build<T>(RootContext context, T element, Action<T> configure) where T : class
        {
            context.PushParent(element);
            configure(element);
            context.PopParent();
            return element;
        }

        /// <summary>
        /// The context acts as the service provider and reports property as the current target. The
        /// target is cleared afterwards so a later extension never sees the previous property.
        /// </summary>
        private static T Provide<T>(RootContext context, AvaloniaProperty property, Func<IServiceProvider, T> provide)
        {
            context.TargetPropertyValue = property;
            var value = provide(context);
            context.TargetPropertyValue = null;
            return value;
        }

        /// <summary>
        /// The string is a lookup key, not display text; the extension's result goes to a
        /// BindingHelpers setter rather than straight to the property.
        /// </summary>
        private static object ProvideLocalized(RootContext context, AvaloniaProperty property, string key) =>
            Provide(context, property, provider => new TargetBindingExtension(key).ProvideValue(provider));

        private static object ProvideIconSize(RootContext context, AvaloniaProperty property) =>
            Provide(context, property, provider => new StaticResourceExtension(EmbeddedStrings.Lookup(-628555241)).ProvideValue(provider));

        /// <summary>
        /// The extension's result is bound with Bind rather than assigned, so the target follows
        /// the resource rather than copying its value once.
        /// </summary>
        private static void BindResource(RootContext context, AvaloniaObject target, AvaloniaProperty property, string key) =>
            target.Bind(property, Provide(context, property, provider => new DynamicResourceExtension(key).ProvideValue(provider)));

        /// <summary>
        /// A fallback value stands while the path cannot be read, e.g. a licence path in a window
        /// with no MainView3.
        /// </summary>
        private static void BindPath(RootContext context, AvaloniaObject target, AvaloniaProperty property, CompiledBindingPath path, object? fallbackValue = null) =>
            target.Bind(property, Provide(context, property, provider => new CompiledBindingExtension(path) { FallbackValue = fallbackValue ?? AvaloniaProperty.UnsetValue }.ProvideValue(provider)));

        /// <summary>
        /// Ancestor level 0 selects the nearest ActionBar above the target, and the property is
        /// read as an Avalonia property, so changes to it flow into the binding.
        /// </summary>
        private static CompiledBindingPath OwnerPath(AvaloniaProperty property) =>
            new CompiledBindingPathBuilder()
                .Ancestor(typeof(ActionBar), 0)
                .Property(property, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Build();

        /// <summary>
        /// The steps go from the nearest MainView3 to its DataContext, cast to LicenseViewModel,
        /// then to the requested property read through property-changed notifications.
        /// </summary>
        private static CompiledBindingPath LicensePath(Avalonia.Data.Core.IPropertyInfo property, bool negate = false)
        {
            var builder = new CompiledBindingPathBuilder();
            // Not is added first but applies to the final value, so with negate an IsPro of true
            // yields false.
            if (negate)
            {
                builder = builder.Not();
            }

            return builder
                .Ancestor(typeof(MainView3), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<LicenseViewModel>()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
        }
    }
}
