/*
 * View model for choosing horizontal or vertical orientation. The constructor sets a localized
 * title and horizontal orientation, and any orientation change resets Slide to its midpoint 0.5.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class OrientationViewModel : TitledViewModel
{
    [ObservableProperty] public bool? _orientationIsHorizontal;

    [ObservableProperty] protected ObservableCollection<IAnnotation> _annotations = [];

    [ObservableProperty] public double? _slide = 0.5;

    public OrientationViewModel()
    {
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529467));
        OrientationIsHorizontal = true;
    }

    partial void OnOrientationIsHorizontalChanged(bool? oldValue, bool? newValue)
    {
        Slide = 0.5;
    }
}
