using Avalonia;
using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;

/// <summary>
/// Avalonia Interactivity Behavior that keeps the zoom and the offset of two image viewers in step
/// while Enabled is set; a change on either viewer is copied to the other.
/// </summary>
internal sealed class ImageViewerSyncBehavior : Behavior<Control>
{
    public static readonly StyledProperty<ActionBar?> ImageViewer1Property =
        AvaloniaProperty.Register<ImageViewerSyncBehavior, ActionBar?>(nameof(ImageViewer1));

    public static readonly StyledProperty<ActionBar?> ImageViewer2Property =
        AvaloniaProperty.Register<ImageViewerSyncBehavior, ActionBar?>(nameof(ImageViewer2));

    public static readonly StyledProperty<bool> EnabledProperty =
        AvaloniaProperty.Register<ImageViewerSyncBehavior, bool>(nameof(Enabled));

    private bool _copying;

    public ActionBar? ImageViewer1
    {
        get => GetValue(ImageViewer1Property);
        set => SetValue(ImageViewer1Property, value);
    }

    public ActionBar? ImageViewer2
    {
        get => GetValue(ImageViewer2Property);
        set => SetValue(ImageViewer2Property, value);
    }

    public bool Enabled
    {
        get => GetValue(EnabledProperty);
        set => SetValue(EnabledProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Moves the subscription from the old viewer to the new one.
        if (e.Property == ImageViewer1Property || e.Property == ImageViewer2Property)
        {
            if (e.OldValue is ActionBar oldViewer)
                oldViewer.PropertyChanged -= OnViewerPropertyChanged;
            if (e.NewValue is ActionBar newViewer)
                newViewer.PropertyChanged += OnViewerPropertyChanged;
        }
        // Switching sync on aligns the second viewer with the first.
        else if (e.Property == EnabledProperty && Enabled && ImageViewer1 is { } first)
        {
            CopyView(first, ImageViewer2);
        }
    }

    private void OnViewerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (_copying || !Enabled || (e.Property != ActionBar.ImageBoxZoomProperty && e.Property != ActionBar.ImageBoxOffsetProperty))
            return;

        // Changes the copy itself causes on the other viewer are not copied back.
        _copying = true;
        try
        {
            if (sender == ImageViewer1)
                CopyView(ImageViewer1, ImageViewer2);
            else if (sender == ImageViewer2)
                CopyView(ImageViewer2, ImageViewer1);
        }
        finally
        {
            _copying = false;
        }
    }

    private static void CopyView(ActionBar source, ActionBar? target)
    {
        if (target is null)
            return;

        target.ImageBoxZoom = source.ImageBoxZoom;
        target.ImageBoxOffset = source.ImageBoxOffset;
    }
}
