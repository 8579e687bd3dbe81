/*
 * Mirrors the trim margins of a backing TrimmedImageViewModel as four editable integer properties,
 * with TrimThickness combining them. Setting the backing transform, or calling ApplyTransforms,
 * copies the image's thickness into the four values, or zeroes them when the backing object is not
 * a trimmed image. Editing any value writes a new thickness back to the image, and every change
 * also raises a notification for TrimThickness.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class TrimViewModel : ObservableModel, ITransformHost
{
    [ObservableProperty]
    private Transform? _backingTransform;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrimThickness))]
    private int _bottom;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrimThickness))]
    private int _left;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrimThickness))]
    private int _right;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrimThickness))]
    private int _top;

    public TrimViewModel()
    {
    }

    public Thickness TrimThickness => new(Left, Top, Right, Bottom);

    public void ApplyTransforms() => RefreshTrim(BackingTransform as TrimmedImageViewModel);

    protected void RefreshTrim(TrimmedImageViewModel? image)
    {
        if (image is not null)
        {
            var thickness = image.TrimThickness;
            // The int casts truncate fractional sides, and each assignment runs its change
            // handler, which writes to the image again.
            Bottom = (int)thickness.Bottom;
            Left = (int)thickness.Left;
            Right = (int)thickness.Right;
            Top = (int)thickness.Top;
            return;
        }

        // With no trimmed image behind the view model, the change handlers find nothing to write
        // to, so this only resets the displayed values.
        Bottom = 0;
        Left = 0;
        Right = 0;
        Top = 0;
    }

    partial void OnBackingTransformChanged(Transform? oldValue, Transform? newValue) =>
        RefreshTrim(newValue as TrimmedImageViewModel);

    partial void OnBottomChanged(int oldValue, int newValue)
    {
        // Only the changed side comes from newValue; the other three sides come from the current
        // property values.
        if (BackingTransform is TrimmedImageViewModel image)
            image.TrimThickness = new Thickness(Left, Top, Right, newValue);
    }

    partial void OnLeftChanged(int oldValue, int newValue)
    {
        if (BackingTransform is TrimmedImageViewModel image)
            image.TrimThickness = new Thickness(newValue, Top, Right, Bottom);
    }

    partial void OnRightChanged(int oldValue, int newValue)
    {
        if (BackingTransform is TrimmedImageViewModel image)
            image.TrimThickness = new Thickness(Left, Top, newValue, Bottom);
    }

    partial void OnTopChanged(int oldValue, int newValue)
    {
        if (BackingTransform is TrimmedImageViewModel image)
            image.TrimThickness = new Thickness(Left, newValue, Right, Bottom);
    }
}
