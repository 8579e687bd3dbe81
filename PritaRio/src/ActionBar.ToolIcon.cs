using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media.Immutable;
using Material.Icons.Avalonia;

#pragma warning disable 1591

internal sealed partial class ActionBar : UserControl
{
    private sealed partial class ActionBarFactory
    {
        public static object BuildIcon(IServiceProvider serviceProvider)
        {
            MarkupContext.ServiceProviderContext<ActionBar> context = ResolveRootContext(serviceProvider);
            MaterialIcon icon = new MaterialIcon();
            context.IntermediateRootValue = icon;
            ((ISupportInitialize)icon).BeginInit();
            context.PushParent(icon);

            icon.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);

            StaticResourceExtension heightResource = new StaticResourceExtension((object)EmbeddedStrings.Lookup(-628555241));
            context.TargetPropertyValue = Layoutable.HeightProperty;
            object height = heightResource.ProvideValue(context);
            context.TargetPropertyValue = null;
            BindingHelpers.AssignHeight(icon, BindingPriority.Template, height);

            CompiledBindingExtension kindBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(PropertyInfoCache.IconKindInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.TargetPropertyValue = MaterialIcon.KindProperty;
            CompiledBinding kind = kindBinding.ProvideValue(context);
            context.TargetPropertyValue = null;
            icon.Bind(MaterialIcon.KindProperty, kind);

            icon.SetValue(TemplatedControl.PaddingProperty, new Thickness(0.0, 0.0, 0.0, 0.0), BindingPriority.Template);

            StaticResourceExtension widthResource = new StaticResourceExtension((object)EmbeddedStrings.Lookup(-628555241));
            context.TargetPropertyValue = Layoutable.WidthProperty;
            object width = widthResource.ProvideValue(context);
            context.TargetPropertyValue = null;
            BindingHelpers.AssignWidth(icon, BindingPriority.Template, width);

            context.PopParent();
            ((ISupportInitialize)icon).EndInit();
            return icon;
        }
    }
}
