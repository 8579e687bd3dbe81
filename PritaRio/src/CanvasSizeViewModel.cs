/*
 * Mirrors the size settings of an ImageResizeViewModel held in BackingTransform in its own
 * observable properties. Assigning BackingTransform copies the transform's values in, and each
 * property's change hook writes edits back out, so both stay in step.
 */
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class CanvasSizeViewModel : ObservableModel, ITransformHost
{
    [ObservableProperty] public Transform? backingTransform;

    [ObservableProperty] public int height;

    [ObservableProperty] private bool _maintainAspectRatio = true;

    [ObservableProperty] public bool scaleHeight;
    [ObservableProperty] public bool scaleWidth;

    [ObservableProperty] public int width;

    public void ApplyTransforms()
    {
        // Anything other than an ImageResizeViewModel, including null, gets the defaults below.
        ApplyTransform(BackingTransform as ImageResizeViewModel);
    }

    protected void ApplyTransform(ImageResizeViewModel? transform)
    {
        if (transform is not null)
        {
            // Each assignment also fires its change hook, which writes the equal value back to the
            // same transform.
            Height = transform.Height;
            ScaleHeight = transform.ScaleHeight;
            ScaleWidth = transform.ScaleWidth;
            Width = transform.Width;
            MaintainAspectRatio = transform.MaintainAspectRatio;
        }
        else
        {
            // With no resize transform the canvas resets to 1920 high by 1080 wide, keeping the
            // aspect ratio; the hooks then write nothing.
            Height = 1920;
            ScaleHeight = false;
            ScaleWidth = false;
            Width = 1080;
            MaintainAspectRatio = true;
        }
    }

    /// <summary>
    /// The generated setter has already stored newValue, so the values copied in are written back
    /// to this same transform.
    /// </summary>
    partial void OnBackingTransformChanged(Transform? oldValue, Transform? newValue)
    {
        ApplyTransform(newValue as ImageResizeViewModel);
    }

    partial void OnHeightChanged(int oldValue, int newValue)
    {
        if (BackingTransform is ImageResizeViewModel tf)
            tf.Height = newValue;
    }

    partial void OnMaintainAspectRatioChanged(bool oldValue, bool newValue)
    {
        if (BackingTransform is ImageResizeViewModel tf)
            tf.MaintainAspectRatio = newValue;
    }

    partial void OnScaleHeightChanged(bool oldValue, bool newValue)
    {
        if (BackingTransform is ImageResizeViewModel tf)
            tf.ScaleHeight = newValue;
    }

    partial void OnScaleWidthChanged(bool oldValue, bool newValue)
    {
        if (BackingTransform is ImageResizeViewModel tf)
            tf.ScaleWidth = newValue;
    }

    partial void OnWidthChanged(int oldValue, int newValue)
    {
        if (BackingTransform is ImageResizeViewModel tf)
            tf.Width = newValue;
    }
}
