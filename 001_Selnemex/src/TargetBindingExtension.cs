using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Data;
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
                // With an override the path becomes "override.key", so "Menu" and "Open" bind to
                // Localizer.Menu.Open.
                path = $"{this.GetPathOverride()}.{this.GetTarget()}";
            }

            var localizedBinding = new ReflectionBindingExtension("Localizer." + path + ", Mode=OneTime");
            // This assignment sets the mode after the path text is parsed, so the binding ends up
            // one-way, not one-time.
            localizedBinding.Mode = BindingMode.OneWay;
            localizedBinding.Source = LocalizationManager.GetDefaultInstance();
            return localizedBinding.ProvideValue(serviceProvider);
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
