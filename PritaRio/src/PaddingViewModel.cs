/*
 * Mirrors a backing transform's four padding sides and its color as observable properties, and
 * keeps the two in step. Assigning BackingTransform, or calling ApplyTransforms, copies the values
 * in when the transform is a PaddingViewModel2, and otherwise zeroes the four sides. Each
 * property's change hook writes its new value back into that object. The toolkit runs a change
 * hook only when the value actually differs, so copying values in does not cause a repeated
 * write-back loop.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;

internal sealed partial class PaddingViewModel : ObservableModel, ITransformHost
{
    [ObservableProperty]
    private Transform _backingTransform;

    [ObservableProperty]
    private int _bottom;

    [ObservableProperty]
    private int _left;

    [ObservableProperty]
    private int _right;

    [ObservableProperty]
    private int _top;

    [ObservableProperty]
    private Color? _paddingColor = Colors.Transparent;

    public void ApplyTransforms()
    {
        RefreshFromTransform(BackingTransform as PaddingViewModel2);
    }

    /// <summary>
    /// A null argument zeroes the sides but leaves PaddingColor unchanged. Any backing transform
    /// that is not a PaddingViewModel2 also arrives here as null.
    /// </summary>
    protected void RefreshFromTransform(PaddingViewModel2? settings)
    {
        if (settings is not null)
        {
            Bottom = settings.Bottom;
            Left = settings.Left;
            Right = settings.Right;
            Top = settings.Top;
            PaddingColor = settings.PaddingColor;
        }
        else
        {
            Bottom = 0;
            Left = 0;
            Right = 0;
            Top = 0;
        }
    }

    partial void OnBackingTransformChanged(Transform oldValue, Transform newValue)
    {
        RefreshFromTransform(newValue as PaddingViewModel2);
    }

    /// <summary>
    /// Runs after Bottom has changed. Without a PaddingViewModel2 behind it, the value stays local.
    /// The Left, Right, Top and PaddingColor hooks below follow the same write-back pattern.
    /// </summary>
    partial void OnBottomChanged(int oldValue, int newValue)
    {
        if (BackingTransform is PaddingViewModel2 settings)
        {
            settings.Bottom = Bottom;
        }
    }

    partial void OnLeftChanged(int oldValue, int newValue)
    {
        if (BackingTransform is PaddingViewModel2 settings)
        {
            settings.Left = Left;
        }
    }

    partial void OnRightChanged(int oldValue, int newValue)
    {
        if (BackingTransform is PaddingViewModel2 settings)
        {
            settings.Right = Right;
        }
    }

    partial void OnTopChanged(int oldValue, int newValue)
    {
        if (BackingTransform is PaddingViewModel2 settings)
        {
            settings.Top = Top;
        }
    }

    partial void OnPaddingColorChanged(Color? oldValue, Color? newValue)
    {
        if (BackingTransform is PaddingViewModel2 settings)
        {
            settings.PaddingColor = PaddingColor;
        }
    }
}
