/*
 * Crops an image to a rectangle held by this object, for use as one transform in a processing
 * chain. The constructor makes this object the settings view model's backing transform. It also
 * subscribes to its own property changes, so editing the offset or size reapplies the transforms.
 * ProcessAsync clamps the rectangle to the input's bounds and copies that region into a new UMat.
 * Cancellation is checked between steps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class ImageCropViewModel : ObservableObject, IProcessedSource, Transform
{
    [ObservableProperty]
    private bool isEnabled = true;
    [ObservableProperty]
    private ObservableModel settingsViewModel;
    [ObservableProperty]
    private IDocumentItem source;
    [ObservableProperty]
    private string summary;
    [ObservableProperty]
    private string title;
    [ObservableProperty]
    public int height = 1080;
    [ObservableProperty]
    public int width = 1920;
    public int XOffset;
    public int YOffset;
    public ImageCropViewModel(CropViewModel2 settingsViewModel)
    {
        SettingsViewModel = settingsViewModel ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628538118));
        settingsViewModel.BackingTransform = this;
        // Any PropertyChanged raised by this object, including from X and Y below, reruns the
        // settings view model's transforms.
        settingsViewModel.BackingTransform.PropertyChanged += (_, _) =>
        {
            settingsViewModel.ApplyTransforms();
        };
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628525932));
    }
    public int X
    {
        get => XOffset;
        set => SetProperty(ref XOffset, value);
    }
    public int Y
    {
        get => YOffset;
        set => SetProperty(ref YOffset, value);
    }
    public async Task<Result<UMat>> ProcessAsync(UMat roi, CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Result.Fail(string.Empty);
            }
            if (roi is null)
            {
                return Result.Ok(roi);
            }
            // A rectangle at X 100 with the default width 1920 runs past a 1920-wide input, so it
            // is clamped before it is used as a sub-region.
            Rect rect = Geometry.ClampRectToBounds(new Rect(X, Y, Width, Height), new(roi.Width, roi.Height));
            if (cancellationToken.IsCancellationRequested)
            {
                return Result.Fail(string.Empty);
            }
            using UMat roiRef = new UMat(roi, rect);
            UMat copy = new UMat(UMatUsageFlags.None);
            roiRef.CopyTo(copy);
            if (cancellationToken.IsCancellationRequested)
            {
                // On failure the copy is released here, because no result carries it back to be
                // disposed.
                copy.Dispose();
                return Result.Fail(string.Empty);
            }
            return Result.Ok(copy);
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message);
        }
    }
}
