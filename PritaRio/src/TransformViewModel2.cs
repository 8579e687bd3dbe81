/*
 * Mirrors the X and Y of the backing transform into two notifying integer properties, but only
 * when that transform is an ImageEditorViewModel3. Assigning BackingTransform pulls the editor's
 * coordinates in, or resets both to 0 for any other transform or null. Setting X or Y on this
 * object writes the new value back to the editor. ApplyTransforms pulls the editor's values again
 * on request.
 */
using CommunityToolkit.Mvvm.ComponentModel;

sealed partial class TransformViewModel2 : ObservableModel, ITransformHost
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public Transform backingTransform;

    public int xValue;

    public int yValue;

    public int X
    {
        get { return xValue; }
        set
        {
            // Skips notification and write-back when the value is unchanged. When CopyFrom copies
            // values in, the write-back sends the same number the editor already holds, and this
            // check stops another round trip at this end.
            if (xValue == value)
                return;
            var oldValue = xValue;
            // Raises Changing before the value is stored, then runs the write-back hook, then
            // raises Changed, so listeners see the editor already updated.
            OnPropertyChanging(nameof(X));
            xValue = value;
            OnXChanged(oldValue, value);
            OnPropertyChanged(nameof(X));
        }
    }

    public int Y
    {
        get { return yValue; }
        set
        {
            if (yValue == value)
                return;
            var oldValue = yValue;
            OnPropertyChanging(nameof(Y));
            yValue = value;
            OnYChanged(oldValue, value);
            OnPropertyChanged(nameof(Y));
        }
    }

    public void ApplyTransforms()
    {
        CopyFrom(BackingTransform as ImageEditorViewModel3);
    }

    /// <summary>
    /// Sets X and then Y separately, so each raises its own notifications and write-back. For
    /// example, an editor at (5, 3) turns 0,0 into 5,3 and writes 5 and 3 back to it.
    /// </summary>
    protected void CopyFrom(ImageEditorViewModel3 editor)
    {
        if (editor != null)
        {
            X = editor.X;
            Y = editor.Y;
        }
        else
        {
            // With no editor there is nothing to write back to, so only the local values and
            // notifications change.
            X = 0;
            Y = 0;
        }
    }

    partial void OnBackingTransformChanged(Transform oldValue, Transform newValue)
    {
        CopyFrom(newValue as ImageEditorViewModel3);
    }

    void OnXChanged(int oldValue, int newValue)
    {
        var editor = BackingTransform as ImageEditorViewModel3;
        if (editor != null)
            editor.X = newValue;
    }

    void OnYChanged(int oldValue, int newValue)
    {
        var editor = BackingTransform as ImageEditorViewModel3;
        if (editor != null)
            editor.Y = newValue;
    }
}
