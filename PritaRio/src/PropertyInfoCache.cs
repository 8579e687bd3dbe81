/*
 * Hands out one ClrPropertyInfo per member. Each is built on the first call through ??= and kept
 * in a private static field, so later calls return that same object. Each getter casts its target
 * to the member's declaring type and reads the member. Where a setter is given, it casts both
 * target and value before storing; a null setter leaves the member read-only to the binding. The
 * type passed last is the declared value type the binding works with. The members covered belong
 * to the about and license view models, style setters, compiled and multi bindings, a Rect, tool
 * icon mappings and the action bar.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Styling;
using Material.Icons;

/// <summary>
/// Property descriptions for the members that the hand-built compiled bindings and markup
/// extensions read. Each one is made on first use and shared after that.
/// </summary>
internal static class PropertyInfoCache
{
    /// <summary>
    /// Each field caches the result of the method built from it and stays null until that method
    /// first runs.
    /// </summary>
    private static IPropertyInfo _applicationVersion;
    private static IPropertyInfo _copyrightYear;
    private static IPropertyInfo _systemDescription;
    private static IPropertyInfo _licenseUser;
    private static IPropertyInfo _registeredLabel;
    private static IPropertyInfo _showThirdPartyLicensesCommand;
    private static IPropertyInfo _visitSiteCommand;
    private static IPropertyInfo _value;
    private static IPropertyInfo _viewPortWidth;
    private static IPropertyInfo _toolCategory;
    private static IPropertyInfo _toolName;
    private static IPropertyInfo _iconKind;
    private static IPropertyInfo _converter;
    private static IPropertyInfo _multiConverter;
    private static IPropertyInfo _bindings;
    private static IPropertyInfo _showProFeatureCommand;
    private static IPropertyInfo _isPro;
    private static IPropertyInfo _toolDescriptors;

    public static IPropertyInfo ApplicationVersionAndEditionInfo() =>
        _applicationVersion ??= new ClrPropertyInfo(nameof(AboutViewModel.ApplicationVersionAndEdition),
            target => ((AboutViewModel)target).ApplicationVersionAndEdition, null, typeof(string));

    public static IPropertyInfo CopyrightYearInfo() =>
        _copyrightYear ??= new ClrPropertyInfo(nameof(AboutViewModel.CopyrightYear),
            target => ((AboutViewModel)target).CopyrightYear, null, typeof(string));

    public static IPropertyInfo SystemDescriptionInfo() =>
        _systemDescription ??= new ClrPropertyInfo(nameof(AboutViewModel.SystemDescription),
            target => ((AboutViewModel)target).SystemDescription, null, typeof(string));

    /// <summary>
    /// Unlike the three infos above, the license user and the registered label get setters, so a
    /// two-way binding can write a string back. The (string) cast lets null through and throws for
    /// any other non-string value.
    /// </summary>
    public static IPropertyInfo LicenseUserInfo() =>
        _licenseUser ??= new ClrPropertyInfo(nameof(AboutViewModel.LicenseUser),
            target => ((AboutViewModel)target).LicenseUser,
            (target, value) => ((AboutViewModel)target).LicenseUser = (string)value, typeof(string));

    public static IPropertyInfo RegisteredLabelInfo() =>
        _registeredLabel ??= new ClrPropertyInfo(nameof(AboutViewModel.RegisteredLabel),
            target => ((AboutViewModel)target).RegisteredLabel,
            (target, value) => ((AboutViewModel)target).RegisteredLabel = (string)value, typeof(string));

    /// <summary>
    /// Commands are exposed read-only as ICommand: a binding can read the command object but has no
    /// setter to replace it.
    /// </summary>
    public static IPropertyInfo ShowThirdPartyLicensesCommandInfo() =>
        _showThirdPartyLicensesCommand ??= new ClrPropertyInfo(nameof(AboutViewModel.ShowThirdPartyLicensesCommand),
            target => ((AboutViewModel)target).ShowThirdPartyLicensesCommand, null, typeof(ICommand));

    public static IPropertyInfo VisitSiteCommandInfo() =>
        _visitSiteCommand ??= new ClrPropertyInfo(nameof(AboutViewModel.VisitSiteCommand),
            target => ((AboutViewModel)target).VisitSiteCommand, null, typeof(ICommand));

    /// <summary>
    /// A setter's value, the target a resource reference gets when it stands in a style setter.
    /// </summary>
    public static IPropertyInfo ValueInfo() =>
        _value ??= new ClrPropertyInfo(nameof(Setter.Value),
            target => ((Setter)target).Value,
            (target, value) => ((Setter)target).Value = value, typeof(object));

    /// <summary>
    /// Reads Width of a Rect target. Because Rect is a struct, the getter unboxes the target from
    /// object and reads a copy, and no setter is given.
    /// </summary>
    public static IPropertyInfo ViewPortWidth() =>
        _viewPortWidth ??= new ClrPropertyInfo(nameof(Rect.Width),
            target => ((Rect)target).Width, null, typeof(double));

    /// <summary>
    /// The three icon-mapping infos name their members with string literals rather than nameof.
    /// Renaming a member of IconMapping therefore leaves the name here unchanged, while the cast in
    /// the lambda stops compiling. ToolCategory is typed as AnnotationKind and IconKind as
    /// MaterialIconKind.
    /// </summary>
    public static IPropertyInfo ToolCategoryInfo() =>
        _toolCategory ??= new ClrPropertyInfo("ToolCategory",
            target => ((IconMapping)target).ToolCategory, null, typeof(AnnotationKind));

    public static IPropertyInfo ToolNameInfo() =>
        _toolName ??= new ClrPropertyInfo("ToolName",
            target => ((IconMapping)target).ToolName, null, typeof(string));

    public static IPropertyInfo IconKindInfo() =>
        _iconKind ??= new ClrPropertyInfo("IconKind",
            target => ((IconMapping)target).IconKind, null, typeof(MaterialIconKind));

    /// <summary>
    /// The setter casts to IValueConverter, so an object that only implements IMultiValueConverter
    /// fails here and belongs with MultiConverterInfo below.
    /// </summary>
    public static IPropertyInfo ConverterInfo() =>
        _converter ??= new ClrPropertyInfo(nameof(CompiledBinding.Converter),
            target => ((CompiledBinding)target).Converter,
            (target, value) => ((CompiledBinding)target).Converter = (IValueConverter)value, typeof(IValueConverter));

    public static IPropertyInfo MultiConverterInfo() =>
        _multiConverter ??= new ClrPropertyInfo(nameof(MultiBinding.Converter),
            target => ((MultiBinding)target).Converter,
            (target, value) => ((MultiBinding)target).Converter = (IMultiValueConverter)value, typeof(IMultiValueConverter));

    /// <summary>
    /// The setter replaces the whole Bindings list of the MultiBinding with the given
    /// IList&lt;BindingBase&gt; instead of adding to it.
    /// </summary>
    public static IPropertyInfo BindingsInfo() =>
        _bindings ??= new ClrPropertyInfo(nameof(MultiBinding.Bindings),
            target => ((MultiBinding)target).Bindings,
            (target, value) => ((MultiBinding)target).Bindings = (IList<BindingBase>)value, typeof(IList<BindingBase>));

    public static IPropertyInfo ShowProFeatureCommandInfo() =>
        _showProFeatureCommand ??= new ClrPropertyInfo(nameof(LicenseViewModel.ShowProFeatureCommand),
            target => ((LicenseViewModel)target).ShowProFeatureCommand, null, typeof(ICommand));

    public static IPropertyInfo IsProInfo() =>
        _isPro ??= new ClrPropertyInfo(nameof(LicenseViewModel.IsPro),
            target => ((LicenseViewModel)target).IsPro, null, typeof(bool));

    /// <summary>
    /// Declared as IReadOnlyList&lt;IconMapping&gt;, the same item type that the three icon-mapping
    /// infos above take as their target.
    /// </summary>
    public static IPropertyInfo ToolDescriptorsInfo() =>
        _toolDescriptors ??= new ClrPropertyInfo(nameof(ActionBar.ToolDescriptors),
            target => ((ActionBar)target).ToolDescriptors, null, typeof(IReadOnlyList<IconMapping>));
}
