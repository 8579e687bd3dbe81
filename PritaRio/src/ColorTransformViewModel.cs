using CommunityToolkit.Mvvm.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// A view model that contains a transform.
/// </summary>
internal sealed partial class ColorTransformViewModel : ObservableModel, ITransformHost
{
    #region Properties

    /// <summary>
    /// Gets or sets the color intensity.
    /// </summary>
    /// <remarks>
    /// If the <see cref="BackingTransform"/> is a <see cref="ColorScaleViewModel"/>,
    /// this property acts as a proxy and updates
    /// <see cref="ColorScaleViewModel.ColorScale"/>.
    /// </remarks>
    [ObservableProperty] public partial float Intensity { get; set; } = 1f;
    [ObservableProperty] public partial Transform BackingTransform { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Only a ColorScaleViewModel backing transform receives the new value; with any other
    /// transform or none, Intensity changes locally and nothing else is updated.
    /// </summary>
    partial void OnIntensityChanged(float oldValue, float newValue)
    {
        if (BackingTransform is ColorScaleViewModel asColorable)
        {
            asColorable.ColorScale = Intensity;
        }
    }

    public void ApplyTransforms()
    {
        ApplyTransform(BackingTransform as ColorScaleViewModel);
    }
    // ReSharper disable once IdentifierTypo
    protected void ApplyTransform(ColorScaleViewModel imtrans)
    {
        // Writing Intensity here re-enters OnIntensityChanged, which writes the same value back to
        // ColorScale.
        if (imtrans != null)
        {
            Intensity = imtrans.ColorScale;
        }
        else
        {
            Intensity = 1.0f;
        }
    }

    /// <summary>
    /// Replacing the transform pulls Intensity from it, or resets Intensity to 1 when it is not a
    /// ColorScaleViewModel, so the slider never shows a stale value.
    /// </summary>
    partial void OnBackingTransformChanged(Transform oldValue, Transform newValue)
    {
        ApplyTransform(newValue as ColorScaleViewModel);
    }
    #endregion
}
