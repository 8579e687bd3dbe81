using Avalonia;
using Avalonia.Xaml.Interactivity;
using System.ComponentModel;
using UVtools.AvaloniaControls;

/// <summary>
/// Avalonia Interactivity Behavior that provides two-way binding
/// between the Offset property of AdvancedImageBox and a bindable OffsetSource property
/// </summary>
internal sealed class AdvancedImageBoxOffsetBehavior : Behavior<AdvancedImageBox>
{
    /// <summary>
    /// Defines the OffsetSource property
    /// </summary>
    public static readonly StyledProperty<Vector> OffsetSourceProperty =
        AvaloniaProperty.Register<AdvancedImageBoxOffsetBehavior, Vector>(nameof(OffsetSource));

    /// <summary>
    /// Actual Offset bound to the Image Viewer offset.
    /// </summary>
    public Vector OffsetSource
    {
        get => GetValue(OffsetSourceProperty);
        set => SetValue(OffsetSourceProperty, value);
    }

    protected override void OnAttachedToVisualTree()
    {
        base.OnAttachedToVisualTree();
        // Subscribes per visual-tree attachment and unsubscribes on detach, so a re-attached
        // behaviour keeps exactly one handler.
        if (AssociatedObject is not null)
            AssociatedObject.PropertyChanged += OnImageViewerPropertyChanged;
    }

    protected override void OnDetachedFromVisualTree()
    {
        base.OnDetachedFromVisualTree();
        if (AssociatedObject is not null)
            AssociatedObject.PropertyChanged -= OnImageViewerPropertyChanged;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Pushes a new OffsetSource onto the viewer; the viewer's own change then echoes back
        // through OnImageViewerPropertyChanged with the same value.
        if (e.Property == OffsetSourceProperty)
        {
            if (e.NewValue is Vector vector)
                if (AssociatedObject is not null)
                    AssociatedObject.Offset = vector;
        }
    }

    private void OnImageViewerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Copies viewer-side scrolling into OffsetSource so the bound source follows panning; a
        // detached viewer yields the default zero vector.
        if (e.PropertyName == nameof(AdvancedImageBox.Offset))
        {
            var newOffset = AssociatedObject?.Offset ?? default;
            SetValue(OffsetSourceProperty, newOffset);
        }
    }
}
