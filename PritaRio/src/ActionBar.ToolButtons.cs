/*
 * Builds the tool-button template in code: a wrap panel to hold the buttons, and one button per
 * data item. Each button takes its command from the nearest ActionBar ancestor's
 * SelectToolCommand, and the item's ToolCategory as the command parameter. Its tooltip and icon
 * kind come from the item's properties through change-notifying bindings. A multi-binding of the
 * item's category and the bar's ToolMode toggles a style class through a converter resource. One
 * markup context is shared by every lookup. Its parent stack must be pushed and popped in the same
 * nesting as the elements.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Material.Icons.Avalonia;
using System;
using System.ComponentModel;

/// <inheritdoc cref="Avalonia.Controls.UserControl" />
internal sealed partial class ActionBar : UserControl
{
    private sealed partial class ActionBarFactory
    {
        /// <summary>
        /// The width is held between 220 and 350, so buttons wrap onto a new row once a row fills.
        /// </summary>
        public static object CreateWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = 350,
                MinWidth = 220,
                Orientation = Orientation.Horizontal
            };
            return panel;
        }

        public static object CreateButton(IServiceProvider serviceProvider)
        {
            // This one context serves every binding and resource lookup below.
            var context = ResolveRootContext(serviceProvider);
            var button = new Button();
            ((ISupportInitialize)button).BeginInit();
            // The button is pushed before any lookup, so the resolutions see it as the current
            // parent.
            context.PushParent(button);
            button.Margin = new Thickness(6);

            button.Bind(Button.CommandProperty,
                ProvideBinding(context, AncestorBinding(SelectToolCommandProperty), Button.CommandProperty));
            BindingHelpers.BindButtonCommandParameter(button,
                ProvideBinding(context, InpcBinding(PropertyInfoCache.ToolCategoryInfo()), Button.CommandParameterProperty));

            var toolTip = InpcBinding(PropertyInfoCache.ToolNameInfo());
            // The tooltip binding is the parent only while its converter resource resolves. It is
            // popped before the binding is provided to the button.
            context.PushParent(toolTip);
            toolTip.Converter = (IValueConverter)ProvideResource(context, EmbeddedStrings.Lookup(-628548259), PropertyInfoCache.ConverterInfo());
            context.PopParent();
            BindingHelpers.BindToolTip(button, ProvideBinding(context, toolTip, ToolTip.TipProperty));

            button.Classes.Add(EmbeddedStrings.Lookup(-628541015));

            // The converter receives the item's category and the bar's ToolMode, in that order.
            // Its result switches the class on or off.
            var selected = new MultiBinding();
            context.PushParent(selected);
            selected.Converter = (IMultiValueConverter)ProvideResource(context, EmbeddedStrings.Lookup(-628547980), PropertyInfoCache.MultiConverterInfo());
            selected.Bindings.Add(ProvideBinding(context, InpcBinding(PropertyInfoCache.ToolCategoryInfo()), PropertyInfoCache.BindingsInfo()));
            selected.Bindings.Add(ProvideBinding(context, AncestorBinding(ToolModeProperty), PropertyInfoCache.BindingsInfo()));
            context.PopParent();
            button.BindClass(EmbeddedStrings.Lookup(-628547989), selected, null);

            var icon = new MaterialIcon();
            ((ISupportInitialize)icon).BeginInit();
            // The icon is set as content before its own bindings are made. Its EndInit runs before
            // the button's, closing the nesting from the inside out.
            button.Content = icon;
            context.PushParent(icon);
            // Height and width are read from the same resource key, so the icon is square.
            BindingHelpers.ApplyHeight(icon, ProvideResource(context, EmbeddedStrings.Lookup(-628555241), Layoutable.HeightProperty));
            BindingHelpers.ApplyWidth(icon, ProvideResource(context, EmbeddedStrings.Lookup(-628555241), Layoutable.WidthProperty));
            icon.Bind(MaterialIcon.KindProperty,
                ProvideBinding(context, InpcBinding(PropertyInfoCache.IconKindInfo()), MaterialIcon.KindProperty));
            context.PopParent();
            ((ISupportInitialize)icon).EndInit();

            // This pop matches the first push, leaving the context's parent stack as it was found.
            context.PopParent();
            ((ISupportInitialize)button).EndInit();
            return button;
        }

        /// <summary>
        /// The path reads one property of the data context through an INotifyPropertyChanged
        /// accessor, so the target follows later changes.
        /// </summary>
        private static CompiledBindingExtension InpcBinding(IPropertyInfo property) =>
            new(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        /// <summary>
        /// Ancestor level 0 selects the nearest ActionBar above the target.
        /// </summary>
        private static CompiledBindingExtension AncestorBinding(AvaloniaProperty property) =>
            new(new CompiledBindingPathBuilder()
                .Ancestor(typeof(ActionBar), 0)
                .Property((IPropertyInfo)property, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Build());

        private static CompiledBinding ProvideBinding(MarkupContext.ServiceProviderContext<ActionBar> context, CompiledBindingExtension extension, object targetProperty)
        {
            // The target property is visible only during ProvideValue. It is cleared afterwards so
            // the next lookup doesn't see a stale target.
            context.TargetPropertyValue = targetProperty;
            CompiledBinding binding = extension.ProvideValue(context);
            context.TargetPropertyValue = null;
            return binding;
        }

        private static object ProvideResource(MarkupContext.ServiceProviderContext<ActionBar> context, string key, object targetProperty)
        {
            context.TargetPropertyValue = targetProperty;
            object value = new StaticResourceExtension(key).ProvideValue(context);
            context.TargetPropertyValue = null;
            return value;
        }
    }
}
