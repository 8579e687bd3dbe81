/*
 * View model for background settings that holds the mode, colour, gray percent, highlight, inverse
 * and tolerance as observable properties. The shown change hooks pass a null request to the
 * attached owner's AttachSource, and tolerance changes are debounced by 25 ms first. The mode
 * index also drives three mutually exclusive mode flags. A static helper merges an optional date
 * and time into a local DateTimeOffset, filling a missing part with midnight or today.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SukiUI.Extensions;

internal sealed partial class BackgroundSettingsViewModel : ObservableModel, IOwnerHolder
{
    /// <summary>
    /// While this is null, NotifyOwnerAsync does nothing, so changes made before an owner is set
    /// are not replayed.
    /// </summary>
    private IOwnerSource? owner;
    
    [ObservableProperty]
    public bool isColorBackgroundMode = true;

    [ObservableProperty]
    public bool isSourceBackgroundMode;

    [ObservableProperty]
    public bool isTransparentBackgroundMode;

    [ObservableProperty]
	public int selectedBackgroundModeIndex;

	[ObservableProperty]
	public int selectedBackgroundSourceIndex;

    [ObservableProperty]
    public Color? backgroundColor = Colors.Black;

    [ObservableProperty]
    public double? sourceBackgroundGrayPercent = 100;

    [ObservableProperty]
    public bool highlight = true;

    [ObservableProperty]
    public Color? highlightColor = Colors.Magenta.WithAlpha(0.55);
    
    [ObservableProperty]
    public bool inverse;

    [ObservableProperty]
    public double tolerance = 10;

    /// <summary>
    /// Holds the pending tolerance delay; each new tolerance change cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? renderCancellation;

    public IOwnerSource? Owner
    {
        get => owner;
        set => owner = value;
    }

    #region Update on request

    protected async Task NotifyOwnerAsync(IDocumentItem? request)
    {
        // Forward the request to the owner if one is attached.
        if (Owner != null)
            await Owner.AttachSource(request);
    }

    #endregion
            
    #region Update on change
    
    async partial void OnBackgroundColorChanged(Color? oldValue, Color? newValue) => await NotifyOwnerAsync(null);
    /// <summary>
    /// Maps the index to the flags, e.g. 1 sets only IsSourceBackgroundMode, while -1 or 3 clears
    /// all three.
    /// </summary>
    async partial void OnSelectedBackgroundModeIndexChanged(int oldValue, int newValue)
    {
        switch (newValue)
        {
            case 0:
                IsColorBackgroundMode = true;
                IsSourceBackgroundMode = false;
                IsTransparentBackgroundMode = false;
                break;
            case 1:
                IsColorBackgroundMode = false;
                IsSourceBackgroundMode = true;
                IsTransparentBackgroundMode = false;
                break;
            case 2:
                IsColorBackgroundMode = false;
                IsSourceBackgroundMode = false;
                IsTransparentBackgroundMode = true;
                break;
            default:
                IsColorBackgroundMode = false;
                IsSourceBackgroundMode = false;
                IsTransparentBackgroundMode = false;
                break;
        }

        await NotifyOwnerAsync(null);
    }
    async partial void OnSelectedBackgroundSourceIndexChanged(int oldValue, int newValue) => await NotifyOwnerAsync(null);
    async partial void OnSourceBackgroundGrayPercentChanged(double? oldValue, double? newValue) => await NotifyOwnerAsync(null);
    async partial void OnHighlightChanged(bool oldValue, bool newValue) => await NotifyOwnerAsync(null);
    async partial void OnHighlightColorChanged(Color? oldValue, Color? newValue) => await NotifyOwnerAsync(null);
    async partial void OnInverseChanged(bool oldValue, bool newValue) => await NotifyOwnerAsync(null);
    /// <summary>
    /// Debounce: changes at 0 ms and 10 ms cancel the first delay, so only one notification is
    /// sent, at about 35 ms.
    /// </summary>
    async partial void OnToleranceChanged(double oldValue, double newValue)
    {
        renderCancellation?.Cancel();
        renderCancellation = new CancellationTokenSource();
        CancellationToken cancellation = renderCancellation.Token;

        // The cancelled delay throws OperationCanceledException, which is swallowed here because
        // an async void method has no caller to receive it.
        try
        {
            await Task.Delay(25, cancellation);
            await NotifyOwnerAsync(null);
        }
        catch (OperationCanceledException) { }
    }
                
    #endregion
}

/// <summary>
/// Both overloads build the result from a DateTime without an explicit offset, so the result
/// carries the machine's local offset.
/// </summary>
internal static class DateTimeCombiner
{
    public static DateTimeOffset? CombineDateAndTime(DateOnly? date, TimeOnly? time)
    {
        // Both are null.
        if (date == null && time == null)
            return null;
            
        // Date only is set, set the timestamp to midnight.
        if (date != null && time == null)
            return new DateTimeOffset(date.Value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local));
            
        // Time only is set, set the date to today.
        if (date == null && time != null)
        {
            // Takes the local current date. Time 14:30 alone gives today at 14:30 at the local
            // offset.
            DateTime now = DateTimeOffset.Now.Date;
            return new DateTimeOffset(now.Add(time.Value.ToTimeSpan()));
        }
            
        // Both are set, simply merge them.
        return new DateTimeOffset(date!.Value.ToDateTime(time!.Value, DateTimeKind.Local));
    }
    
    /// <summary>
    /// The inputs' own offsets are dropped. A date at +09:00 on a UTC machine becomes midnight of
    /// that calendar day at +00:00.
    /// </summary>
    public static DateTimeOffset? CombineDateAndTime(DateTimeOffset? date, DateTimeOffset? time)
    {
        // Both are null.
        if (date == null && time == null)
            return null;
        
        // Date only is set, set the timestamp to midnight.
        if (date != null && time == null)
            return new DateTimeOffset(date.Value.Date);
        
        // Time only is set, set the date to today.
        if (date == null && time != null)
        {
            DateTime now = DateTimeOffset.Now.Date;
            return new DateTimeOffset(now.Add(time.Value.TimeOfDay));
        }
        
        // Both are set, simply merge them.
        DateTime date2 = date!.Value.Date;
        // The time's clock reading in its own offset is added as is, without any offset
        // conversion.
        return new DateTimeOffset(date2.Add(time!.Value.TimeOfDay));
    }
}
