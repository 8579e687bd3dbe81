using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;

/// <summary>
/// Interaction logic for the <see cref="AnnotationView"/> control.
/// </summary>
internal sealed partial class AnnotationView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AnnotationView"/> class.
    /// </summary>
    public AnnotationView()
    {
        // Loads the markup, which binds the preview to Image on the DataContext.
        this.InitializeComponent();
    }
}
