/*
 * Keeps padding settings in step with the attached transform when it is a PageViewModel2. Setting
 * BackingTransform or calling ApplyTransforms copies PadMode and PaddingColor from it, and later
 * edits to those two properties are written back to it.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class PaddingSettingsViewModel : ObservableModel, ITransformHost {
    [ObservableProperty]
    public partial Transform BackingTransform { get; set; }

    public void ApplyTransforms() {
        SyncPadding(BackingTransform as PageViewModel2);
    }

    /// <summary>
    /// Any other transform type, or none, resets to no padding and a transparent color.
    /// </summary>
    protected void SyncPadding(PageViewModel2? transform) {
        if (transform is not null) {
            PadMode = transform.PadMode;
            PaddingColor = transform.PaddingColor;
        } else {
            PadMode = false;
            PaddingColor = Colors.Transparent;
        }
    }

    [ObservableProperty]
    public partial Color PaddingColor { get; set; } = Colors.Transparent;

    [ObservableProperty]
    public partial bool PadMode { get; set; }

    [ObservableProperty]
    public partial int SelectedPadModeIndex { get; set; }

    partial void OnBackingTransformChanged(Transform value) {
        SyncPadding(value as PageViewModel2);
    }
    /// <summary>
    /// Without a PageViewModel2 attached, the new color stays only in this model.
    /// </summary>
    partial void OnPaddingColorChanged(Color value) {
        if (BackingTransform is PageViewModel2 validatedBackingTransform) {
            validatedBackingTransform.PaddingColor = PaddingColor;
        }
    }
    partial void OnPadModeChanged(bool value) {
        if (BackingTransform is PageViewModel2 validatedBackingTransform) {
            validatedBackingTransform.PadMode = PadMode;
        }
    }

    /// <summary>
    /// Index 1 turns padding on, and every other index turns it off. Changing PadMode does not
    /// update this index.
    /// </summary>
    partial void OnSelectedPadModeIndexChanged(int value) {
        PadMode = value == 1;
    }
}
