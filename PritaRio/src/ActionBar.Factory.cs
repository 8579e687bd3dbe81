using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

internal sealed partial class ActionBar : UserControl
{
    /// <summary>
    /// Builders for the bar's deferred resources; each runs on the first lookup of its key.
    /// </summary>
    private sealed partial class ActionBarFactory
    {
        /// <summary>
        /// The root object is taken from the service provider when one is available and is cast to
        /// ActionBar; the context's parents continue with the provider's parents.
        /// </summary>
        public static MarkupContext.ServiceProviderContext<ActionBar> ResolveRootContext(IServiceProvider serviceProvider)
        {
            var context = new MarkupContext.ServiceProviderContext<ActionBar>(serviceProvider, new object[] { CoreXmlNamespaceProvider.Instance }, null);
            if (serviceProvider?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider rootProvider)
            {
                context.RootObjectValue = (ActionBar)rootProvider.RootObject;
            }

            return context;
        }

        /// <summary>
        /// Converts the brush under the pointer into its hex text.
        /// </summary>
        public static object CreateHost(IServiceProvider serviceProvider)
        {
            return new ColorToHexConverter();
        }

        /// <summary>
        /// Converts a tool's name into its localized tooltip text.
        /// </summary>
        public static object CreateTemplateHost(IServiceProvider serviceProvider)
        {
            return new TemplateResources();
        }

        /// <summary>
        /// The item template for tool descriptors: the tool's icon, built anew for each item.
        /// </summary>
        public static object CreateResources(IServiceProvider serviceProvider)
        {
            var context = ResolveRootContext(serviceProvider);
            return new DataTemplate
            {
                DataType = typeof(IconMapping),
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(BuildIcon, context)
            };
        }

        /// <summary>
        /// True when a tool's category equals the bar's tool mode; marks the selected tool button.
        /// </summary>
        public static object CreateStyles(IServiceProvider serviceProvider)
        {
            return new EqualityMultiValueConverter();
        }

        /// <summary>
        /// The context menu listing the tools, built by the bar that owns the resources.
        /// </summary>
        public static object CreateItemContextMenu(IServiceProvider serviceProvider)
        {
            return ResolveRootContext(serviceProvider).RootObjectValue.CreateToolContextMenu();
        }

        /// <summary>
        /// The annotations flyout opened from the annotations button.
        /// </summary>
        public static object CreateExtraResource(IServiceProvider serviceProvider)
        {
            return CreateAnnotationsFlyout(serviceProvider);
        }
    }
}
