/*
 * Keeps two cached OpenCV images, a base image and an altered one made by running the enabled
 * Transforms over it, and rebuilds each only when its refresh flag is set or its cache is empty.
 * LoadImageAsync runs ApplyTransformsAsync, which gets the base image through ReloadImageAsync and
 * then passes it through the subclass's ProcessAsync once per enabled transform; subclasses also
 * supply LoadAsync. Edits to the Transforms collection or to any subscribed transform set the
 * altered flag, which fires the dirty handlers. Setting the base flag fires the refresh handlers
 * and also sets the altered flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

internal abstract partial class ImageProcessorBase : ObservableObject, IDocumentItem
{
    /// <summary>
    /// Serialises ReloadImageAsync; when reached through LoadImageAsync it is taken while
    /// _alteredImageSemaphore is held, so the lock order is altered first, then base.
    /// </summary>
    private readonly SemaphoreSlim _imageSemaphore = new(1, 1);
    /// <summary>
    /// Lets only one transform pass at a time read or write CachedAlteredImage.
    /// </summary>
    private readonly SemaphoreSlim _alteredImageSemaphore = new(1, 1);

    [ObservableProperty] private string _displayPath;
    [ObservableProperty] private string _mimeType;
    [ObservableProperty] private ObservableCollection<Transform> _transforms;

    private EventHandler? _dirtyHandler;
    private EventHandler? _refreshHandler;

    /// <summary>
    /// Token source and task of the latest transform pass; both are replaced on every rebuild.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSourceForAlteredImage;
    private Task<Result<UMat>>? _taskForAlteredImage;

    private Task<Result<UMat>>? _taskForImage;
    private CancellationTokenSource? _cancellationTokenSourceForImage;

    /// <summary>
    /// Backing fields of the public properties; writing them directly skips change notifications
    /// and the dirty and refresh hooks.
    /// </summary>
    protected bool AlteredRefreshPending;
    protected UMat? CachedAlteredImageData;

    protected UMat? CachedImageData;
    protected bool ImageRefreshPending;

    public ImageProcessorBase(string displayPath, string mimeType)
    {
        Transforms = [];
        DisplayPath = displayPath;
        MimeType = mimeType;
    }

    /// <summary>
    /// Does nothing when the value is unchanged; otherwise it raises changing and changed around
    /// the hook that fires dirty handlers when the flag becomes true.
    /// </summary>
    public bool AlteredImageRequiresRefresh
    {
        get => AlteredRefreshPending;
        set
        {
            if (EqualityComparer<bool>.Default.Equals(AlteredRefreshPending, value))
                return;
            bool oldValue = AlteredRefreshPending;
            OnPropertyChanging();
            AlteredRefreshPending = value;
            OnAlteredImageRequiresRefreshChanged(oldValue, value);
            OnPropertyChanged();
        }
    }

    public UMat? CachedAlteredImage
    {
        get => CachedAlteredImageData;
        set => SetProperty(ref CachedAlteredImageData, value);
    }

    public UMat? CachedImage
    {
        get => CachedImageData;
        set => SetProperty(ref CachedImageData, value);
    }

    /// <summary>
    /// Same pattern, but the hook fires refresh handlers and also marks the altered image stale.
    /// </summary>
    public bool ImageRequiresRefresh
    {
        get => ImageRefreshPending;
        set
        {
            if (EqualityComparer<bool>.Default.Equals(ImageRefreshPending, value))
                return;
            bool oldValue = ImageRefreshPending;
            OnPropertyChanging();
            ImageRefreshPending = value;
            OnImageRequiresRefreshChanged(oldValue, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Applies one transform; the returned image becomes the input for the next enabled transform.
    /// </summary>
    protected abstract Task<Result<UMat>> ProcessAsync(UMat image, Transform transform, CancellationToken ct);

    /// <summary>
    /// Produces the untransformed base image that ReloadImageAsync caches.
    /// </summary>
    protected abstract Task<Result<UMat>> LoadAsync(CancellationToken ct);

    /// <summary>
    /// Lock-free add: builds the combined delegate from a snapshot and retries if another thread
    /// replaced the field in between, so concurrent adds are not lost.
    /// </summary>
    public void AddDirtyHandler(EventHandler handler)
    {
        EventHandler? current = _dirtyHandler;
        EventHandler? previous;
        do
        {
            previous = current;
            EventHandler? changed = previous + handler;
            current = Interlocked.CompareExchange(ref _dirtyHandler, changed, previous);
        } while ((object?)current != previous);
    }

    /// <summary>
    /// Same retry loop with delegate removal; removing a handler that is not present leaves the
    /// list as it was.
    /// </summary>
    public void RemoveDirtyHandler(EventHandler handler)
    {
        EventHandler? current = _dirtyHandler;
        EventHandler? previous;
        do
        {
            previous = current;
            EventHandler? changed = previous - handler;
            current = Interlocked.CompareExchange(ref _dirtyHandler, changed, previous);
        } while ((object?)current != previous);
    }

    public void AddRefreshHandler(EventHandler handler)
    {
        EventHandler? current = _refreshHandler;
        EventHandler? previous;
        do
        {
            previous = current;
            EventHandler? changed = previous + handler;
            current = Interlocked.CompareExchange(ref _refreshHandler, changed, previous);
        } while ((object?)current != previous);
    }

    public void RemoveRefreshHandler(EventHandler handler)
    {
        EventHandler? current = _refreshHandler;
        EventHandler? previous;
        do
        {
            previous = current;
            EventHandler? changed = previous - handler;
            current = Interlocked.CompareExchange(ref _refreshHandler, changed, previous);
        } while ((object?)current != previous);
    }

    public virtual async Task<Result<UMat>> LoadImageAsync(CancellationToken ct = default)
    {
        await _alteredImageSemaphore.WaitAsync(ct);
        try
        {
            // A fresh cache is returned as a clone, so the caller owns its copy and the cache
            // stays untouched.
            if (!AlteredImageRequiresRefresh && CachedAlteredImage is not null)
                return (Result<UMat>)CachedAlteredImage.Clone();

            // Cleared before the pass, so a transform edit made during the pass sets it again and
            // the next call rebuilds.
            AlteredImageRequiresRefresh = false;

            _cancellationTokenSourceForAlteredImage?.Cancel();
            _cancellationTokenSourceForAlteredImage?.Dispose();
            // Linked to ct, so either the caller's cancellation or a later rebuild's Cancel stops
            // this pass.
            _cancellationTokenSourceForAlteredImage = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _taskForAlteredImage = ApplyTransformsAsync(_cancellationTokenSourceForAlteredImage.Token);
            Result<UMat> result = await _taskForAlteredImage;

            // On failure the cached image is dropped, so neither its viewers nor the next call get
            // a stale copy.
            if (result.IsFailed)
            {
                CachedAlteredImage = null;
                return result;
            }
            // The cache keeps its own clone, separate from the image handed back in result.
            CachedAlteredImage = result.Value?.Clone();
            return result;
        }
        finally
        {
            _alteredImageSemaphore.Release();
        }
    }

    public virtual async Task<Result<UMat>> ReloadImageAsync(CancellationToken ct = default)
    {
        await _imageSemaphore.WaitAsync(ct);
        try
        {
            if (!ImageRequiresRefresh && CachedImage is not null)
                return (Result<UMat>)CachedImage.Clone();

            // Cleared first; turning it false does not fire the refresh hook.
            ImageRequiresRefresh = false;

            _cancellationTokenSourceForImage?.Cancel();
            _cancellationTokenSourceForImage?.Dispose();
            _cancellationTokenSourceForImage = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _taskForImage = LoadAsync(_cancellationTokenSourceForImage.Token);
            Result<UMat> result = await _taskForImage;

            // As with the altered image, a failed load drops the cached copy.
            if (result.IsFailed)
            {
                CachedImage = null;
                return result;
            }
            CachedImage = result.Value?.Clone();
            return result;
        }
        finally
        {
            _imageSemaphore.Release();
        }
    }

    /// <summary>
    /// Forces a full transform pass and keeps only its success or failure, discarding the image.
    /// </summary>
    public async Task<Result> SaveAsync(CancellationToken ct = default)
    {
        AlteredImageRequiresRefresh = true;
        return (await LoadImageAsync(ct)).ToResult();
    }

    /// <summary>
    /// Keeps PropertyChanged subscriptions in step with which transforms are in the collection.
    /// </summary>
    private void SetContainsItemsProperty(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            if (e.NewItems is not null)
                foreach (object? item in e.NewItems)
                    if (item is Transform transform)
                        transform.PropertyChanged += PropertyChangedForTransform;
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove)
        {
            if (e.OldItems is not null)
                foreach (object? item in e.OldItems)
                    if (item is Transform transform)
                        transform.PropertyChanged -= PropertyChangedForTransform;
        }
        else if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            if (e.NewItems is not null)
                foreach (object? item in e.NewItems)
                    if (item is Transform transform)
                        transform.PropertyChanged += PropertyChangedForTransform;
            if (e.OldItems is not null)
                foreach (object? item in e.OldItems)
                    if (item is Transform transform)
                        transform.PropertyChanged -= PropertyChangedForTransform;
        }

        // Runs for every action, including Move and Replace, so any edit to the list marks the
        // altered image stale.
        AlteredImageRequiresRefresh = true;
    }

    private void PropertyChangedForTransform(object? sender, PropertyChangedEventArgs e)
    {
        AlteredImageRequiresRefresh = true;
    }

    protected virtual async Task<Result<UMat>> ApplyTransformsAsync(CancellationToken ct)
    {
        // Uses the cached base image unless it is flagged stale or missing.
        Result<UMat> baseImage = await ReloadImageAsync(ct);
        if (baseImage.IsFailed)
            return baseImage;

        // Works on a clone, so transforms never change CachedImage.
        UMat? output = baseImage.Value?.Clone();
        foreach (Transform transform in Transforms)
        {
            // Example: for [A enabled, B disabled, C enabled], ProcessAsync runs on A, then on C
            // with A's output.
            if (!transform.IsEnabled) continue;
            Result<UMat> transformResult = await ProcessAsync(output!, transform, ct);
            // The first failing transform ends the pass, and its failure is returned as is.
            if (transformResult.IsFailed)
                return transformResult;
            output = transformResult.Value;
        }

        return Result.Ok(output!);
    }

    /// <summary>
    /// For subclasses to raise the dirty handlers without changing any flag.
    /// </summary>
    protected void OnDirty(EventArgs e)
    {
        _dirtyHandler?.Invoke(this, e);
    }

    protected void OnRefreshRequested(EventArgs e)
    {
        _refreshHandler?.Invoke(this, e);
    }

    /// <summary>
    /// Moves the collection subscription from the old list to the new one, then marks the altered
    /// image stale.
    /// </summary>
    partial void OnTransformsChanged(ObservableCollection<Transform>? oldValue, ObservableCollection<Transform> newValue)
    {
        if (oldValue is not null)
            oldValue.CollectionChanged -= SetContainsItemsProperty;
        if (newValue is not null)
            newValue.CollectionChanged += SetContainsItemsProperty;
        AlteredImageRequiresRefresh = true;
    }

    private void OnAlteredImageRequiresRefreshChanged(bool oldValue, bool newValue)
    {
        // The setter already filtered out equal values, so this fires only on a false-to-true
        // change.
        if (AlteredImageRequiresRefresh)
            _dirtyHandler?.Invoke(this, EventArgs.Empty);
    }

    private void OnImageRequiresRefreshChanged(bool oldValue, bool newValue)
    {
        if (ImageRequiresRefresh)
        {
            _refreshHandler?.Invoke(this, EventArgs.Empty);
            // A stale base image makes the altered image stale too, which in turn fires the dirty
            // handlers.
            AlteredImageRequiresRefresh = true;
        }
    }
}
