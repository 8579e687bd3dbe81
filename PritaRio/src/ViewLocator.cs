/*
 * Acts as an Avalonia data template. Match accepts any ObservableModel, and Build creates the view
 * paired with the first view-model type the data is an instance of, then binds it through
 * DataContext.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

internal sealed class ViewLocator : IDataTemplate
{
    /// <summary>
    /// Order matters because IsInstanceOfType also accepts subclasses, so an earlier entry wins
    /// over a later one for derived types.
    /// </summary>
    private static readonly (Type ViewModel, Type View)[] Map =
    {
        (typeof(AboutViewModel), typeof(AboutView2)),
        (typeof(ColorTransformViewModel), typeof(SliderPanel)),
        (typeof(DialogViewModel), typeof(MessageDialogView)),
        (typeof(CropViewModel2), typeof(UnitValuesControl)),
        (typeof(LicenseViewModel2), typeof(AboutView)),
        (typeof(PaddingSettingsViewModel), typeof(TrimSettingsView)),
        (typeof(TransformRoiViewModel), typeof(ImageComparisonControl)),
        (typeof(TransformViewModel2), typeof(ConnectorEditor)),
        (typeof(PaddingViewModel), typeof(SettingsView)),
        (typeof(ImageItemViewModel2), typeof(AnnotationView)),
        (typeof(CommandViewModel), typeof(LoadingView)),
        (typeof(TransformViewModel), typeof(SettingsPage)),
        (typeof(CanvasSizeViewModel), typeof(FontView)),
        (typeof(TextEditorViewModel), typeof(LogView)),
        (typeof(TrimViewModel), typeof(NumericInputPanel)),
        (typeof(TransformTrimViewModel), typeof(OptionsView)),
        (typeof(AppearanceViewModel), typeof(SettingsView2)),
        (typeof(ViewModelCloseState), typeof(UpgradeNoticeView)),
    };

    public Control? Build(object? data)
    {
        foreach (var (viewModel, view) in Map)
        {
            // Activator.CreateInstance needs a public parameterless constructor and throws if the
            // view type has none.
            if (viewModel.IsInstanceOfType(data) && Activator.CreateInstance(view) is Control control)
            {
                control.DataContext = data;
                return control;
            }
        }
        // Reached when Match accepted the data but no entry in Map fits it.
        return null;
    }

    public bool Match(object? data)
    {
        return data is ObservableModel;
    }
}
