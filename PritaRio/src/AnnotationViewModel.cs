/*
 * Holds two observable annotation collections and a sync flag for data binding, and sets its title
 * from a translated embedded string when constructed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class AnnotationViewModel : TitledViewModel
{
    [ObservableProperty]
    protected ObservableCollection<IAnnotation> firstAnnotations = new();

    [ObservableProperty]
    protected ObservableCollection<IAnnotation> secondAnnotations = new();

    [ObservableProperty]
    public bool isSyncEnabled;

    public AnnotationViewModel()
    {
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529489));
    }
}
