/*
 * Builds Avalonia resource dictionaries and one style set in code. Each Create method makes an
 * empty container and passes it to its matching Populate method, which fills it, so a caller can
 * also extend an existing dictionary or Styles. Entries are keyed either by a Type or by a string
 * from EmbeddedStrings.Lookup. Values are either plain colors and doubles added at once, or
 * factory delegates registered with AddDeferred. The styles target CheckBox, ColorPicker and its
 * inner parts, and AnnotationLayer, and some read brushes through dynamic resource lookups against
 * the given service provider.
 */
#pragma warning disable 1591

using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
public sealed partial class XamlNamespaceProviders
{
    public static void PopulateTsResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        // The key is a Type rather than a string. AddDeferred stores the builder delegate, and
        // Avalonia calls it when the entry is first read, not during population.
        resources.AddDeferred(typeof(ImageComparer2), GridTemplate.BuildThemeStyles);
    }

    public static ResourceDictionary CreateTsResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateTsResources(serviceProvider, resources);
        return resources;
    }

    public static void PopulateAdwResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        resources.AddDeferred(typeof(RevealImageControl), ControlThemeBuilders.BuildControlTheme);
    }

    public static ResourceDictionary CreateAdwResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateAdwResources(serviceProvider, resources);
        return resources;
    }

    public static void PopulateExpanderResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        // Reserves room for exactly the three entries added below, so the dictionary grows at most
        // once; keep this number in step with the entry count.
        resources.EnsureCapacity(resources.Count + 3);
        resources.AddDeferred(EmbeddedStrings.Lookup(-628555543), ExpanderTemplates.BuildFirstResource);
        resources.AddDeferred(EmbeddedStrings.Lookup(-628555353), ExpanderTemplates.BuildSecondResource);
        resources.AddDeferred(typeof(Expander), ExpanderTemplates.BuildExpanderTheme);
    }

    public static ResourceDictionary CreateExpanderResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateExpanderResources(serviceProvider, resources);
        return resources;
    }

    public static void PopulateColorResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        // Four slots, matching the two colors and two deferred brushes below.
        resources.EnsureCapacity(resources.Count + 4);
        // FromUInt32 reads the value as ARGB, so 0x11CCCCCC is gray with 0xCC in each colour
        // channel and alpha 0x11, which is 17 of 255, about 7% opaque.
        resources.Add(EmbeddedStrings.Lookup(-628551969), Color.FromUInt32(0x11CCCCCCu));
        resources.AddDeferred(EmbeddedStrings.Lookup(-628555327), BrushResources.CreateAccentBrush);
        // Zero also sets alpha to 0, so this color is fully transparent.
        resources.Add(EmbeddedStrings.Lookup(-628552185), Color.FromUInt32(0u));
        resources.AddDeferred(EmbeddedStrings.Lookup(-628555294), BrushResources.CreateBorderBrush);
    }

    public static ResourceDictionary CreateColorResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateColorResources(serviceProvider, resources);
        return resources;
    }

    public static void PopulateDoubleResources(IServiceProvider serviceProvider, ResourceDictionary resources)
    {
        // Ten slots for the ten double values added below.
        resources.EnsureCapacity(resources.Count + 10);
        resources.Add(EmbeddedStrings.Lookup(-628555475), 18d);
        resources.Add(EmbeddedStrings.Lookup(-628555450), 28d);
        resources.Add(EmbeddedStrings.Lookup(-628555398), 14d);
        resources.Add(EmbeddedStrings.Lookup(-628555115), 18d);
        resources.Add(EmbeddedStrings.Lookup(-628555123), 14d);
        resources.Add(EmbeddedStrings.Lookup(-628555098), 13d);
        resources.Add(EmbeddedStrings.Lookup(-628555051), 14d);
        resources.Add(EmbeddedStrings.Lookup(-628555072), 14d);
        resources.Add(EmbeddedStrings.Lookup(-628555012), 22d);
        resources.Add(EmbeddedStrings.Lookup(-628555241), 17d);
    }

    public static ResourceDictionary CreateDoubleResources(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary();
        PopulateDoubleResources(serviceProvider, resources);
        return resources;
    }

    public static void PopulateCheckBoxStyles(IServiceProvider serviceProvider, Styles styles)
    {
        // ProvideValue yields a dynamic resource binding, so the background follows whatever that
        // key resolves to at runtime and changes when the resource changes, rather than being
        // fixed here.
        styles.Add(new Style(x => x.OfType(typeof(CheckBox)))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty,
                    new DynamicResourceExtension(EmbeddedStrings.Lookup(-628555263)).ProvideValue(serviceProvider))
            }
        });

        styles.Add(new Style(x => x.OfType(typeof(ColorPicker)))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 80d)
            }
        });

        // Descendant matches the named TabControl at any depth under a ColorPicker.
        styles.Add(new Style(x => x.OfType(typeof(ColorPicker))
            .Descendant().OfType(typeof(TabControl))
            .Name(EmbeddedStrings.Lookup(-628555206)))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty,
                    new DynamicResourceExtension(EmbeddedStrings.Lookup(-628555180)).ProvideValue(serviceProvider))
            }
        });

        // Each Child step demands a direct parent, so this width of 44 applies only while the
        // template keeps exactly this DropDownButton, Border, Grid, StackPanel, ContentPresenter
        // nesting; any change to that structure stops the match without an error.
        styles.Add(new Style(x => x.OfType(typeof(ColorPicker))
            .Child().OfType(typeof(DropDownButton))
            .Descendant().OfType(typeof(Border)).Name(EmbeddedStrings.Lookup(-628555185))
            .Child().OfType(typeof(Grid))
            .Child().OfType(typeof(StackPanel))
            .Child().OfType(typeof(ContentPresenter)).Name(EmbeddedStrings.Lookup(-628555140)))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 44d)
            }
        });

        // The template lambda ignores its parent and name-scope arguments and calls
        // BorderTemplates.BuildBorder with the captured serviceProvider, building a new control
        // tree each time the template is applied.
        styles.Add(new Style(x => x.OfType(typeof(AnnotationLayer)))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((parent, scope) => (Control)BorderTemplates.BuildBorder(serviceProvider)))
            }
        });
    }

    /// <summary>
    /// Unlike the resource creators, this returns a Styles collection; its single Populate call
    /// adds all five styles, not just the CheckBox one.
    /// </summary>
    public static Styles CreateStyles(IServiceProvider serviceProvider)
    {
        var styles = new Styles();
        PopulateCheckBoxStyles(serviceProvider, styles);
        return styles;
    }
}
