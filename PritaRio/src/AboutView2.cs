/*
 * Builds the about panel entirely in code: a two-column grid holding a logo on the left and, on
 * the right, a stack of texts, two hyperlink buttons and a card with license details. All data
 * comes from compiled bindings resolved against whatever DataContext the host assigns, and the two
 * link commands come from it too. One shared context keeps a parent stack that must match the tree
 * depth. Its TargetPropertyValue is set only while a markup extension produces its value. The
 * helpers at the bottom wrap that set-provide-clear sequence so every binding and resource is
 * created the same way.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using SukiUI.Controls;
using ViewContext = MarkupContext.ServiceProviderContext<AboutView2>;

/// <summary>
/// Has no fields; calling the constructor builds the whole visual tree.
/// </summary>
internal sealed class AboutView2 : UserControl
{
    public AboutView2()
    {
        InitializeComponent(true);
    }

    /// <summary>
    /// Passing false leaves the control empty, and the root service provider has no parent
    /// provider.
    /// </summary>
    public void InitializeComponent(bool loadXaml)
    {
        if (loadXaml)
        {
            BuildLayout(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null));
        }
    }

    private void BuildLayout(IServiceProvider parentProvider)
    {
        // The bitmap converter and markup extensions below resolve through this context, so it
        // must exist before any element is created.
        var context = new ViewContext(parentProvider, new object[] { XamlNamespaceProviders.ViewResources.NamespaceInfo }, EmbeddedStrings.Lookup(-628529189));
        context.RootObjectValue = this;
        context.IntermediateRootValue = this;
        // Each BeginInit here is closed by a matching EndInit only after that element's children
        // are finished, so the whole subtree is configured before initialization completes.
        BeginInit();
        // PushParent and PopParent form a stack that mirrors nesting depth; an unbalanced pair
        // would make later extensions see the wrong parent element.
        context.PushParent(this);
        MinWidth = 400d;

        var grid = new Grid();
        grid.BeginInit();
        Content = grid;
        context.PushParent(grid);
        // The Auto column is sized to the 32-wide logo plus its margins, and the Star column gives
        // all remaining width to the text panel.
        grid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(GridLength.Auto),
            new ColumnDefinition(GridLength.Star)
        };
        grid.RowDefinitions = new RowDefinitions
        {
            new RowDefinition(GridLength.Auto)
        };

        var logo = new Image();
        logo.BeginInit();
        grid.Children.Add(logo);
        context.PushParent(logo);
        Grid.SetColumn(logo, 0);
        Grid.SetRow(logo, 0);
        logo.Height = 32d;
        logo.Margin = new Thickness(3d, 6d, 16d, 3d);
        // The context is passed as the type descriptor context so the converter can resolve the
        // image string relative to this view.
        logo.Source = (IImage)new BitmapTypeConverter().ConvertFrom(context, CultureInfo.InvariantCulture, EmbeddedStrings.Lookup(-628529176));
        logo.VerticalAlignment = VerticalAlignment.Top;
        logo.Width = 32d;
        context.PopParent();
        logo.EndInit();

        var panel = new StackPanel();
        panel.BeginInit();
        grid.Children.Add(panel);
        context.PushParent(panel);
        Grid.SetColumn(panel, 1);
        Grid.SetRow(panel, 0);

        var versionText = new TextBlock();
        versionText.BeginInit();
        panel.Children.Add(versionText);
        context.PushParent(versionText);
        versionText.FontSize = 16d;
        versionText.FontWeight = FontWeight.Medium;
        versionText.Margin = new Thickness(3d, 6d, 3d, 3d);
        // StringFormat wraps a non-null value, while TargetNullValue replaces the whole text when
        // the bound property is null.
        BindCompiled(context, versionText, TextBlock.TextProperty, PropertyInfoCache.ApplicationVersionAndEditionInfo(), binding =>
        {
            binding.StringFormat = EmbeddedStrings.Lookup(-628529394);
            binding.TargetNullValue = EmbeddedStrings.Lookup(-628553240);
        });
        context.PopParent();
        versionText.EndInit();

        var copyrightText = new TextBlock();
        copyrightText.BeginInit();
        panel.Children.Add(copyrightText);
        context.PushParent(copyrightText);
        copyrightText.Margin = new Thickness(3d, 8d, 3d, 3d);
        BindCompiled(context, copyrightText, TextBlock.TextProperty, PropertyInfoCache.CopyrightYearInfo(), binding =>
        {
            binding.StringFormat = EmbeddedStrings.Lookup(-628529347);
            binding.TargetNullValue = EmbeddedStrings.Lookup(-628529325);
        });
        context.PopParent();
        copyrightText.EndInit();

        var noticeText = new TextBlock();
        noticeText.BeginInit();
        panel.Children.Add(noticeText);
        context.PushParent(noticeText);
        noticeText.Margin = new Thickness(3d, 3d, 3d, 3d);
        // The extension is given TextProperty as its target before ApplyTextBlockText assigns
        // whatever value it produced.
        BindingHelpers.ApplyTextBlockText(noticeText, ProvideTargetBinding(context, TextBlock.TextProperty, EmbeddedStrings.Lookup(-628529331)));
        context.PopParent();
        noticeText.EndInit();

        var licensesLink = new HyperlinkButton();
        licensesLink.BeginInit();
        panel.Children.Add(licensesLink);
        context.PushParent(licensesLink);
        // With no matching command on the DataContext, the link renders but clicking does nothing.
        BindCompiled(context, licensesLink, Button.CommandProperty, PropertyInfoCache.ShowThirdPartyLicensesCommandInfo());
        BindingHelpers.ApplyContent(licensesLink, ProvideTargetBinding(context, ContentControl.ContentProperty, EmbeddedStrings.Lookup(-628528697)));
        licensesLink.Cursor = new Cursor(StandardCursorType.Hand);
        licensesLink.FontSize = 14d;
        // As ARGB, uint.MaxValue is opaque white; the template styles below set the inner
        // presenter's foreground, which takes precedence over the value inherited from here.
        licensesLink.Foreground = new ImmutableSolidColorBrush(uint.MaxValue);
        licensesLink.Margin = new Thickness(3d, 8d, 3d, 3d);
        // Both styles on this link use the same resource key, so its colour stays the same under
        // the extra class; the site link below uses two keys and does change colour.
        AddPresenterForegroundStyle(context, licensesLink, null, EmbeddedStrings.Lookup(-628547901));
        AddPresenterForegroundStyle(context, licensesLink, EmbeddedStrings.Lookup(-628529297), EmbeddedStrings.Lookup(-628547901));
        context.PopParent();
        licensesLink.EndInit();

        var systemText = new TextBlock();
        systemText.BeginInit();
        panel.Children.Add(systemText);
        context.PushParent(systemText);
        systemText.Margin = new Thickness(3d, 8d, 3d, 3d);
        BindCompiled(context, systemText, TextBlock.TextProperty, PropertyInfoCache.SystemDescriptionInfo());
        context.PopParent();
        systemText.EndInit();

        var siteLink = new HyperlinkButton();
        siteLink.BeginInit();
        panel.Children.Add(siteLink);
        context.PushParent(siteLink);
        BindCompiled(context, siteLink, Button.CommandProperty, PropertyInfoCache.VisitSiteCommandInfo());
        siteLink.Content = EmbeddedStrings.Lookup(-628528398);
        siteLink.Cursor = new Cursor(StandardCursorType.Hand);
        siteLink.FontSize = 14d;
        siteLink.Margin = new Thickness(3d, 10d, 3d, 3d);
        AddPresenterForegroundStyle(context, siteLink, null, EmbeddedStrings.Lookup(-628524902));
        AddPresenterForegroundStyle(context, siteLink, EmbeddedStrings.Lookup(-628529297), EmbeddedStrings.Lookup(-628524875));
        context.PopParent();
        siteLink.EndInit();

        var licenseCard = new GlassCard();
        licenseCard.BeginInit();
        panel.Children.Add(licenseCard);
        context.PushParent(licenseCard);
        licenseCard.IsOpaque = true;
        // The converter turns the user string into a bool, so a null or empty value hides the card
        // together with both texts inside it.
        BindCompiled(context, licenseCard, Visual.IsVisibleProperty, PropertyInfoCache.LicenseUserInfo(), binding =>
        {
            binding.Converter = StringConverters.IsNotNullOrEmpty;
        });
        licenseCard.Margin = new Thickness(3d, 16d, 3d, 16d);

        var cardPanel = new StackPanel();
        cardPanel.BeginInit();
        licenseCard.Content = cardPanel;
        context.PushParent(cardPanel);

        var registeredText = new TextBlock();
        registeredText.BeginInit();
        cardPanel.Children.Add(registeredText);
        context.PushParent(registeredText);
        // A dynamic resource is used instead of a fixed brush, so the colour updates when the
        // resource changes.
        registeredText.Bind(TextBlock.ForegroundProperty, DynamicResource(context, TextBlock.ForegroundProperty, EmbeddedStrings.Lookup(-628524875)));
        BindCompiled(context, registeredText, TextBlock.TextProperty, PropertyInfoCache.RegisteredLabelInfo());
        registeredText.TextDecorations = TextDecorations.Underline;
        context.PopParent();
        registeredText.EndInit();

        var userText = new TextBlock();
        userText.BeginInit();
        cardPanel.Children.Add(userText);
        context.PushParent(userText);
        userText.Margin = new Thickness(0d, 8d, 0d, 0d);
        // This is the same property that controls the card's visibility, so the card only shows
        // when there is text here.
        BindCompiled(context, userText, TextBlock.TextProperty, PropertyInfoCache.LicenseUserInfo());
        context.PopParent();
        userText.EndInit();

        // The pops run in reverse push order (card panel, card, panel, grid, this), each one
        // before that element's EndInit.
        context.PopParent();
        cardPanel.EndInit();
        context.PopParent();
        licenseCard.EndInit();
        context.PopParent();
        panel.EndInit();
        context.PopParent();
        grid.EndInit();
        context.PopParent();
        EndInit();

        // The scope is attached to the root, then completed, which closes it to further name
        // registration.
        NameScope.SetNameScope(this, context.NameScope);
        context.NameScope.Complete();
    }

    /// <summary>
    /// The path has one step that reads the property through a change-notification accessor, so the
    /// target updates whenever the source raises a change. Configure runs before ProvideValue so
    /// that format, null and converter settings are part of the binding that gets produced.
    /// </summary>
    private static void BindCompiled(ViewContext context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo info, Action<CompiledBinding> configure = null)
    {
        var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(info, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        configure?.Invoke(extension);
        context.TargetPropertyValue = property;
        CompiledBinding binding = extension.ProvideValue(context);
        // The target is cleared so a later extension never sees a stale property.
        context.TargetPropertyValue = null;
        target.Bind(property, binding);
    }

    /// <summary>
    /// Same set, provide and clear order as BindCompiled, but the binding is returned rather than
    /// applied, so callers can use it as a setter value.
    /// </summary>
    private static BindingBase DynamicResource(ViewContext context, object targetProperty, string key)
    {
        var extension = new DynamicResourceExtension(key);
        context.TargetPropertyValue = targetProperty;
        BindingBase binding = extension.ProvideValue(context);
        context.TargetPropertyValue = null;
        return binding;
    }

    /// <summary>
    /// Returns the raw extension result, because callers pass it to helpers that assign it to
    /// differently typed properties.
    /// </summary>
    private static object ProvideTargetBinding(ViewContext context, AvaloniaProperty property, string key)
    {
        var extension = new TargetBindingExtension(key);
        context.TargetPropertyValue = property;
        object value = extension.ProvideValue(context);
        context.TargetPropertyValue = null;
        return value;
    }

    /// <summary>
    /// Builds a style of the form HyperlinkButton[.class] /template/ ContentPresenter#name; a null
    /// class gives the style for the link's normal state.
    /// </summary>
    private static void AddPresenterForegroundStyle(ViewContext context, HyperlinkButton link, string pseudoClass, string resourceKey)
    {
        Selector owner = Selectors.OfType(null, typeof(HyperlinkButton));
        if (pseudoClass != null)
        {
            owner = Selectors.Class(owner, pseudoClass);
        }

        var style = new Style();
        context.PushParent(style);
        style.Selector = Selectors.Name(Selectors.OfType(Selectors.Template(owner), typeof(ContentPresenter)), EmbeddedStrings.Lookup(-628555140));

        var setter = new Setter();
        context.PushParent(setter);
        setter.Property = ContentPresenter.ForegroundProperty;
        // The setter's value is a dynamic resource whose target is the setter's Value property, so
        // the presenter colour follows later resource changes.
        setter.Value = DynamicResource(context, PropertyInfoCache.ValueInfo(), resourceKey);
        context.PopParent();
        style.Add(setter);
        context.PopParent();
        // Adding the style to this link's own Styles restricts it to this one instance's template.
        link.Styles.Add(style);
    }
}
