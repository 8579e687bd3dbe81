/*
 * Page view model holding a list of annotations and a nullable fade percentage, titled at
 * construction from a translated embedded string. Both setters return without any notification
 * when the new value equals the current one.
 */
using System.Collections.ObjectModel;

internal sealed class AnnotatedPageViewModel : TitledViewModel
{
    private ObservableCollection<IAnnotation> annotationItems = [];
    private int? fadePercentValue = 0;

    public AnnotatedPageViewModel()
    {
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527134));
    }

    /// <summary>
    /// A null percentage counts as 0, so Fade is never null; 40 gives about 0.4, and values outside
    /// 0 to 100 are not clamped.
    /// </summary>
    public double? Fade => FadePercent.GetValueOrDefault() / 100f;

    public ObservableCollection<IAnnotation> Annotations
    {
        get => annotationItems;
        set
        {
            if (EqualityComparer<ObservableCollection<IAnnotation>>.Default.Equals(annotationItems, value)) return;
            OnPropertyChanging();
            annotationItems = value;
            OnPropertyChanged();
        }
    }

    public int? FadePercent
    {
        get => fadePercentValue;
        set
        {
            if (EqualityComparer<int?>.Default.Equals(fadePercentValue, value)) return;
            OnPropertyChanging();
            // Fade is derived from FadePercent, so bindings to Fade get the same changing and
            // changed events.
            OnPropertyChanging(nameof(Fade));
            fadePercentValue = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Fade));
        }
    }
}
