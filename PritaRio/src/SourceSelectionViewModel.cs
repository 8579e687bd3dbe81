/*
 * Keeps a list of name/value rows describing one selected image document, and refills it whenever
 * the chosen source changes or reports itself dirty. Kind picks where the source comes from: the
 * current, active or default document from the document commands, or the separately set
 * ComparisonSource. Document-change events, Kind changes and ComparisonSource refreshes all lead
 * to setting ActiveSource, whose change hook moves the dirty subscription and calls
 * RefreshPropertiesAsync. That method runs one refresh at a time and replaces Properties with the
 * rows FetchPropertiesAsync builds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;

internal sealed partial class SourceSelectionViewModel : ObservableModel
{

    private readonly IDocumentCommands _documentCommands;
    [ObservableProperty]
    private IDocumentItem? _activeSource;

    [ObservableProperty]
    private IDocumentItem? _comparisonSource;

    protected ComparisonKind? kindValue;

    [ObservableProperty]
    protected ObservableCollection<NameValueViewModel> properties = [];

    [ObservableProperty]
    private bool _useAltered;

    /// <summary>
    /// Token source of the latest fetch, replaced on every refresh and linked to the caller's
    /// token.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task<Result<List<NameValueViewModel>>>? _regenerateTask;
    /// <summary>
    /// Allows one refresh at a time, so overlapping refreshes never interleave their Clear and Add
    /// calls on Properties.
    /// </summary>
    private readonly SemaphoreSlim _work = new(1, 1);

    public SourceSelectionViewModel(IDocumentCommands documentCommands)
    {
        _documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));
        _documentCommands.AddCurrentDocumentChangedHandler(OnCurrentDocumentChanged);
        _documentCommands.AddActiveDocumentChangedHandler(OnActiveDocumentChanged);
        _documentCommands.AddDefaultDocumentChangedHandler(OnDefaultDocumentChanged);
    }

    /// <summary>
    /// Written by hand rather than generated, so a change runs OnKindChanged between the changing
    /// and changed notifications; setting the same value does nothing.
    /// </summary>
    public ComparisonKind? Kind
    {
        get => kindValue;
        set
        {
            if (EqualityComparer<ComparisonKind?>.Default.Equals(kindValue, value))
            {
                return;
            }

            OnPropertyChanging();
            kindValue = value;
            OnKindChanged();
            OnPropertyChanged();
        }
    }

    private async void OnComparisonSourceRefreshed(object? sender, EventArgs e)
    {
        if (Kind == ComparisonKind.Comparison)
        {
            // Reassigning the same item raises no change hook, so the explicit refresh below is
            // what picks up the refreshed contents.
            ActiveSource = ComparisonSource;
            // Any exception from the refresh is discarded, so none leaves this async void handler.
            try
            {
                await RefreshPropertiesAsync(default);
            }
            catch (Exception)
            {
            }
        }
    }

    private async void OnActiveSourceDirty(object? sender, EventArgs e)
    {
        try
        {
            await RefreshPropertiesAsync(default);
        }
        catch (Exception)
        {
        }
    }

    private async void OnCurrentDocumentChanged(object? sender, EventArgs e)
    {
        if (Kind == ComparisonKind.Current)
        {
            // A different item triggers OnActiveSourceChanged, which refreshes; the same item
            // leaves Properties as it is.
            ActiveSource = _documentCommands?.GetCurrentDocument();
        }
    }

    private async void OnActiveDocumentChanged(object? sender, EventArgs e)
    {
        if (Kind == ComparisonKind.Active)
        {
            ActiveSource = _documentCommands?.GetActiveDocument();
        }
    }

    private async void OnDefaultDocumentChanged(object? sender, EventArgs e)
    {
        if (Kind == ComparisonKind.Default)
        {
            ActiveSource = _documentCommands?.GetDefaultDocument();
        }
    }

    async partial void OnActiveSourceChanged(IDocumentItem? oldValue, IDocumentItem? newValue)
    {
        // The dirty subscription follows the selection, so only the item now shown can request a
        // refresh.
        if (oldValue != null) oldValue.RemoveDirtyHandler(OnActiveSourceDirty);
        if (newValue != null) newValue.AddDirtyHandler(OnActiveSourceDirty);
        try
        {
            await RefreshPropertiesAsync(default);
        }
        catch (Exception)
        {
        }
    }

    async partial void OnComparisonSourceChanged(IDocumentItem? oldValue, IDocumentItem? newValue)
    {
        // The refresh subscription moves with the comparison item, but it only updates the list
        // while Kind is Comparison.
        if (oldValue != null) oldValue.RemoveRefreshHandler(OnComparisonSourceRefreshed);
        if (newValue != null) newValue.AddRefreshHandler(OnComparisonSourceRefreshed);
        if (Kind == ComparisonKind.Comparison)
        {
            ActiveSource = ComparisonSource;
        }
    }

    private async void OnKindChanged()
    {
        // Example: switching Kind from Active to Comparison with a different ComparisonSource
        // refreshes twice, once from OnActiveSourceChanged and once below, and the semaphore runs
        // them in turn. A null or unlisted Kind clears the source, which yields an empty list.
        ActiveSource = Kind switch
        {
            ComparisonKind.Active => _documentCommands.GetActiveDocument(),
            ComparisonKind.Default => _documentCommands.GetDefaultDocument(),
            ComparisonKind.Current => _documentCommands.GetCurrentDocument(),
            ComparisonKind.Comparison => ComparisonSource,
            _ => null
        };
        try
        {
            await RefreshPropertiesAsync(default);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Lists path, type and geometry of the inspected image; UseAltered reads the image with its
    /// transforms applied. No image gives no rows, and a failed load is returned as the failure.
    /// </summary>
    private async Task<Result<List<NameValueViewModel>>> FetchPropertiesAsync(CancellationToken token)
    {
        List<NameValueViewModel> rows = [];
        // Read once, so the image and rows come from one item even if ActiveSource changes during
        // the await.
        IDocumentItem? source = ActiveSource;
        if (source == null)
        {
            return Result.Ok(rows);
        }

        Result<OpenCvSharp.UMat> image = UseAltered ? await source.LoadImageAsync(token) : await source.ReloadImageAsync(token);
        if (image.IsFailed)
        {
            return Result.Fail(image.Errors);
        }

        using OpenCvSharp.UMat mat = image.Value;
        // The image is disposed when the method returns; only its width, height and channel count
        // are kept.
        var localizer = LocalizationManager.GetDefaultInstance();
        rows.Add(new NameValueViewModel { Name = localizer.Translate("Properties.Path"), Value = source.DisplayPath });
        rows.Add(new NameValueViewModel { Name = localizer.Translate("Properties.Type"), Value = source.MimeType });
        rows.Add(new NameValueViewModel { Name = localizer.Translate("Properties.Width"), Value = mat.Width });
        rows.Add(new NameValueViewModel { Name = localizer.Translate("Properties.Height"), Value = mat.Height });
        rows.Add(new NameValueViewModel { Name = localizer.Translate("Properties.Channels"), Value = mat.Channels() });
        return Result.Ok(rows);
    }

    public async Task<Result> RefreshPropertiesAsync(CancellationToken token)
    {
        // Waiting before the try means a cancelled wait never releases a slot it didn't take.
        await _work.WaitAsync(token);
        try
        {
            _cts?.Cancel();
            _cts?.Dispose();
            // Linked, so cancelling the caller's token also cancels the fetch.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(token);

            _regenerateTask = FetchPropertiesAsync(_cts.Token);
            var result = await _regenerateTask;
            // Cleared before the result is checked, so a failed load leaves an empty list; the
            // fetch errors are not passed on, and Ok is returned either way.
            Properties.Clear();
            if (result.IsSuccess)
            {
                foreach (var prop in result.Value)
                {
                    Properties.Add(prop);
                }
            }

            return Result.Ok();
        }finally
        {
            _work.Release();
        }
    }
}
