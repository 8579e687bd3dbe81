/*
 * Mirrors the Angle and Crop of a backing ImageEditorViewModel2 into observable properties and
 * writes edits back. Setting BackingTransform or calling ApplyTransforms reloads both values, and
 * each change to Angle or Crop is copied to the backing transform.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentResults;
using OpenCvSharp;

internal sealed partial class
    TransformViewModel : ObservableModel, ITransformHost {
    [ObservableProperty]
    private Transform? _backingTransform;

    [ObservableProperty]
    private int _angle;

    [ObservableProperty]
    private bool _crop;

    public void ApplyTransforms() => LoadFromTransform(BackingTransform as ImageEditorViewModel2);

    partial void OnBackingTransformChanged(Transform? oldValue, Transform? newValue) =>
        LoadFromTransform((newValue as ImageEditorViewModel2)!);

    /// <summary>
    /// A null transform, or one of another type, resets the values to 0 and false. The change
    /// handlers then find no ImageEditorViewModel2 to write into, so nothing is pushed back.
    /// </summary>
    protected void LoadFromTransform(ImageEditorViewModel2? transform) {
        if (transform != null) {
            Angle = transform.Angle;
            Crop = transform.Crop;
        } else {
            Angle = 0;
            Crop = false;
        }
    }

    partial void OnAngleChanged(int oldValue, int newValue) {
        if (BackingTransform is ImageEditorViewModel2 st) st.Angle = newValue;
    }

    partial void OnCropChanged(bool oldValue, bool newValue) {
        if (BackingTransform is ImageEditorViewModel2 st) st.Crop = newValue;
    }
}
