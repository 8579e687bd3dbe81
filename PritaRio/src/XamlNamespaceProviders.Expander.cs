using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

public sealed partial class XamlNamespaceProviders
{
    /// <summary>
    /// Namespace declarations of the hand-built views.
    /// </summary>
    internal static class ViewResources
    {
        public static readonly CoreXmlNamespaceProvider NamespaceInfo = new CoreXmlNamespaceProvider(
            ("", CoreXmlNamespaceProvider.AvaloniaNamespace),
            ("suki", "https://github.com/kikipoulet/SukiUI"),
            ("local", "using:"));
    }

    private sealed class ExpanderTemplates
    {
        /// <summary>
        /// The expander background: transparent, so the expander shows the surface it sits on.
        /// </summary>
        public static object BuildFirstResource(IServiceProvider serviceProvider)
        {
            return new ImmutableSolidColorBrush(Colors.Transparent);
        }

        /// <summary>
        /// The expander border brush: transparent, so the expander draws no frame.
        /// </summary>
        public static object BuildSecondResource(IServiceProvider serviceProvider)
        {
            return new ImmutableSolidColorBrush(Colors.Transparent);
        }

        /// <summary>
        /// Keeps the theme's own expander template and takes background and border from the two
        /// resources above, which are looked up dynamically so they can be replaced.
        /// </summary>
        public static object BuildExpanderTheme(IServiceProvider serviceProvider)
        {
            MarkupContext.ServiceProviderContext<ResourceDictionary> context = BrushResources.CreateResourceContext(serviceProvider);
            object baseTheme = null;
            Application.Current?.Styles.TryGetResource(typeof(Expander), null, out baseTheme);

            var theme = new ControlTheme(typeof(Expander)) { BasedOn = baseTheme as ControlTheme };
            context.PushParent(theme);
            theme.Setters.Add(CreateResourceSetter(context, TemplatedControl.BackgroundProperty, EmbeddedStrings.Lookup(-628555543)));
            theme.Setters.Add(CreateResourceSetter(context, TemplatedControl.BorderBrushProperty, EmbeddedStrings.Lookup(-628555353)));
            context.PopParent();
            return theme;
        }

        private static Setter CreateResourceSetter(MarkupContext.ServiceProviderContext<ResourceDictionary> context, AvaloniaProperty property, string key)
        {
            var setter = new Setter { Property = property };
            context.PushParent(setter);
            context.TargetPropertyValue = PropertyInfoCache.ValueInfo();
            setter.Value = new DynamicResourceExtension(key).ProvideValue(context);
            context.TargetPropertyValue = null;
            context.PopParent();
            return setter;
        }
    }
}
