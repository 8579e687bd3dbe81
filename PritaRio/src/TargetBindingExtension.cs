using System;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

/// <summary>Markup extension that turns a localization key or a binding into a one-way localized binding.</summary>
internal sealed class TargetBindingExtension : MarkupExtension
{
    private object _target;
    private string _pathOverride = null;

    public TargetBindingExtension(object target)
    {
        this.SetTarget(target);
    }

    public object GetTarget()
    {
        return this._target;
    }

    public void SetTarget(object target)
    {
        this._target = target;
    }

    public string GetPathOverride()
    {
        return this._pathOverride;
    }

    public void SetPathOverride(string pathOverride)
    {
        this._pathOverride = pathOverride;
    }

    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(LocalizationManager))]
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // A string target is treated as a localization key; a Binding or CompiledBindingExtension
        // is copied and run through TemplateResources; anything else yields UnsetValue.
        if (this.GetTarget() is string key)
        {
            var path = key;
            if (!string.IsNullOrWhiteSpace(this.GetPathOverride()))
            {
                // With an override the key becomes "override.key", so "Menu" and "Open" look up
                // Menu.Open.
                path = $"{this.GetPathOverride()}.{this.GetTarget()}";
            }

            // The key itself is the source and TemplateResources looks it up, so any key text
            // binds (an empty key or one with spaces would not parse as a path); with an explicit
            // source no service provider is needed, and null is accepted.
            var localizedBinding = new ReflectionBinding();
            localizedBinding.Mode = BindingMode.OneWay;
            localizedBinding.Source = path;
            localizedBinding.Converter = new TemplateResources();
            return localizedBinding;
        }
        else if (this.GetTarget() is Binding binding)
        {
            var reflectionBinding = new ReflectionBindingExtension();
            reflectionBinding.Path = binding.Path;
            reflectionBinding.Source = binding.Source;
            // Only path, source and converter are copied; any other setting on the original
            // binding is dropped.
            reflectionBinding.Converter = new TemplateResources();
            reflectionBinding.Mode = BindingMode.OneWay;
            return reflectionBinding.ProvideValue(serviceProvider);
        }
        else if (this.GetTarget() is CompiledBindingExtension compiledBinding)
        {
            var copiedBinding = new CompiledBindingExtension();
            copiedBinding.Path = compiledBinding.Path;
            copiedBinding.Source = compiledBinding.Source;
            copiedBinding.Converter = new TemplateResources();
            copiedBinding.Mode = BindingMode.OneWay;
            return copiedBinding.ProvideValue(serviceProvider);
        }
        else
        {
            return AvaloniaProperty.UnsetValue;
        }
    }
}

/// <summary>Converts a localization key into its translation, or the manager's fallback text.</summary>
internal sealed class TemplateResources : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that is not a key passes through unchanged.
        return value is string key ? LocalizationManager.GetDefaultInstance().Translate(key) : value;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only one-way binding is supported.
        throw new NotSupportedException();
    }
}
