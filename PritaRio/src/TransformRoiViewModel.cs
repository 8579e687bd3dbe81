/*
 * Keeps four nullable region rectangles (control-space and pixel-space for each of two sources) in
 * step with the backing transform, and loads the two source images for display. Setting
 * BackingTransform or calling ApplyTransforms pulls the rectangles in through CopyRois. Each
 * rectangle change is pushed back out, but only while the backing transform is a
 * SourceImageViewModel. NotifyAsync reloads both images.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using System;
using System.Threading;
using System.Threading.Tasks;

internal sealed partial class TransformRoiViewModel : ObservableModel, IAsyncNotifier, ITransformHost
{
    /// <summary>
    /// Gives access to the active and default documents; the constructor rejects null, so later
    /// calls need no null check.
    /// </summary>
    private readonly IDocumentCommands _commands;

    [ObservableProperty]
    public Transform? _backingTransform;

    [ObservableProperty]
    protected Avalonia.Media.Imaging.Bitmap? _source1Image, _source2Image;

    [ObservableProperty]
    public Rect? _source1RoiControlSpaceRect, _source1RoiPixelSpaceRect;

    [ObservableProperty]
    public Rect? _source2RoiControlSpaceRect, _source2RoiPixelSpaceRect;

    public TransformRoiViewModel(IDocumentCommands commands)
    {
        _commands = commands ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628530365));
    }

    public async Task NotifyAsync(object? state = null)
    {
        await LoadImagesAsync();
    }

    /// <summary>
    /// Re-reads all four rectangles from the backing transform, or clears them when it is not a
    /// SourceImageViewModel.
    /// </summary>
    public void ApplyTransforms() => CopyRois(BackingTransform as SourceImageViewModel);

    /// <summary>
    /// Shows source 1 (the active document) and source 2 (the default document) as loaded, before
    /// any step ran, so each region is picked in the pixels of its own image.
    /// </summary>
    protected async Task LoadImagesAsync()
    {
        Source1Image = await LoadImageAsync(_commands.GetActiveDocument());
        // Loads run one after another, so source 2 starts only after source 1 is set.
        Source2Image = await LoadImageAsync(_commands.GetDefaultDocument());
    }

    private static async Task<Bitmap?> LoadImageAsync(IDocumentItem? document)
    {
        if (document is null)
            return null;
        // A failed or empty result yields a null bitmap instead of an exception, leaving that
        // image blank.
        Result<OpenCvSharp.UMat> image = await document.ReloadImageAsync(CancellationToken.None);
        if (image.IsFailed || image.Value is null)
            return null;
        using OpenCvSharp.UMat mat = image.Value;
        return await ImageConversions.UMatToBitmapAsync(mat, CancellationToken.None);
    }

    partial void OnBackingTransformChanged(Transform? value) => CopyRois(value as SourceImageViewModel);

    partial void OnSource1RoiControlSpaceRectChanged(Rect? value)
    {
        // With any other backing transform, the new value stays only in this view model.
        if (BackingTransform is SourceImageViewModel bt)
            bt.Source1RoiControlSpaceRect = value;
    }

    partial void OnSource1RoiPixelSpaceRectChanged(Rect? value)
    {
        if (BackingTransform is SourceImageViewModel bt)
            bt.Source1RoiPixelSpaceRect = value;
    }

    partial void OnSource2RoiControlSpaceRectChanged(Rect? value)
    {
        if (BackingTransform is SourceImageViewModel bt)
            bt.Source2RoiControlSpaceRect = value;
    }

    partial void OnSource2RoiPixelSpaceRectChanged(Rect? value)
    {
        if (BackingTransform is SourceImageViewModel bt)
            bt.Source2RoiPixelSpaceRect = value;
    }

    protected void CopyRois(SourceImageViewModel? bt)
    {
        if (bt != null)
        {
            // Each assignment fires its change handler, which writes the same value back into bt,
            // so the round trip leaves bt unchanged.
            Source1RoiControlSpaceRect = bt.Source1RoiControlSpaceRect;
            Source1RoiPixelSpaceRect = bt.Source1RoiPixelSpaceRect;
            Source2RoiControlSpaceRect = bt.Source2RoiControlSpaceRect;
            Source2RoiPixelSpaceRect = bt.Source2RoiPixelSpaceRect;
        }
        else
        {
            // Clearing keeps rectangles from an earlier transform from showing over one that has
            // none.
            Source1RoiControlSpaceRect = null;
            Source1RoiPixelSpaceRect = null;
            Source2RoiControlSpaceRect = null;
            Source2RoiPixelSpaceRect = null;
        }
    }
}
