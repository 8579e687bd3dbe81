/*
 * Mirrors a crop region between this model's X, Y, Width and Height and the ImageCropViewModel
 * held in BackingTransform, and loads that step's source document as a bitmap to pick the region
 * on. Assigning BackingTransform copies the crop's values in, or a 1920x1080 region at the origin
 * when it holds no crop. From then on, each property change is written back to the crop. A Rect
 * set in SourceRoiControlPixelRect overwrites all four values at once.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;

internal sealed partial class CropViewModel2 : ObservableModel, IAsyncNotifier, ITransformHost
{
    /// <summary>
    /// Every property handler below writes to the crop only while this holds an ImageCropViewModel.
    /// With any other transform the fields change locally only.
    /// </summary>
    [ObservableProperty] public partial Transform? BackingTransform { get; set; }
    [ObservableProperty] public partial int Height { get; set; }
    [ObservableProperty] public partial Bitmap? SourceImage { get; set; }
    [ObservableProperty] public partial Rect? SourceRoiControlPixelRect { get; set; }
    [ObservableProperty] public partial int Width { get; set; }
    [ObservableProperty] public partial int X { get; set; }
    [ObservableProperty] public partial int Y { get; set; }
    
    public CropViewModel2()
    {
    }

    public async Task NotifyAsync(object? argument = null)
    {
        // The argument is ignored; each notification reloads the image.
        await LoadSourceImageAsync();
    }

    public void ApplyTransforms()
    {
        // This pulls values from the crop into this model, not the other way round.
        ResetTransform(BackingTransform as ImageCropViewModel);
    }

    /// <summary>
    /// Shows the crop step's document as loaded, before any step ran, so the region is picked in
    /// its pixels. With no document, or when loading fails, the image is left as it is.
    /// </summary>
    protected async Task LoadSourceImageAsync()
    {
        if (BackingTransform?.Source is not { } document)
            return;
        Result<OpenCvSharp.UMat> image = await document.ReloadImageAsync(CancellationToken.None);
        if (image.IsFailed || image.Value is null)
            return;
        using OpenCvSharp.UMat mat = image.Value;
        SourceImage = await ImageConversions.UMatToBitmapAsync(mat, CancellationToken.None);
    }

    /// <summary>
    /// Each assignment fires its On...Changed handler, which writes the same value back to the
    /// crop, so the crop is left unchanged. For the default branch, the handlers write nothing
    /// because there is no crop.
    /// </summary>
    protected void ResetTransform(ImageCropViewModel? orit) 
    {
        if (orit is not null)
        {
            Height = orit.Height;
            Width = orit.Width;
            X = orit.X;
            Y = orit.Y;
        }
        else
        {
            Height = 1080;
            Width = 1920;
            X = 0;
            Y = 0;
        }
    }

    partial void OnBackingTransformChanged(Transform? oldValue, Transform? newValue)
    {
        ResetTransform(newValue as ImageCropViewModel);
    }

    partial void OnHeightChanged(int oldValue, int newValue)
    {
        if (BackingTransform is ImageCropViewModel orit)
            orit.Height = newValue;
    }

    partial void OnSourceRoiControlPixelRectChanged(Rect? oldValue, Rect? newValue)
    {
        // The casts truncate toward zero: Rect(10.7, 5.2, 100.9, 50.5) gives X=10, Y=5, Width=100,
        // Height=50. Each value is then pushed to the crop by its own handler.
        if (BackingTransform is ImageCropViewModel orit && newValue is { } r)
        {
            Height = (int)r.Height;
            Width = (int)r.Width;
            X = (int)r.X;
            Y = (int)r.Y;
        }
        else if (BackingTransform is ImageCropViewModel orit2 && newValue is null)
        {

            Height = 1080;
            Width = 1920;
            X = 0;
            Y = 0;
        }
    }

    partial void OnWidthChanged(int oldValue, int newValue)
    {
        if (BackingTransform is ImageCropViewModel orit)
            orit.Width = newValue;
    }

    partial void OnXChanged(int oldValue, int newValue)
    {
        if (BackingTransform is ImageCropViewModel orit)
            orit.X = newValue;
    }

    partial void OnYChanged(int oldValue, int newValue)
    {
        if (BackingTransform is ImageCropViewModel orit)
            orit.Y = newValue;
    }

    
}
