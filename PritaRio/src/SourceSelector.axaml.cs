/*
 * User control holding a nullable IDocumentItem in a styled property, so Source supports binding
 * and styling; the constructor loads its XAML.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Data;

internal sealed partial class SourceSelector : UserControl
{
    public static readonly StyledProperty<IDocumentItem?> SourceProperty =
	AvaloniaProperty.Register<SourceSelector, IDocumentItem?>(nameof(Source));

    public IDocumentItem? Source
    {
	// Reads from the Avalonia property system, with no backing field.
	get => GetValue(SourceProperty);
	set => SetValue(SourceProperty, value);
    }

    public SourceSelector()
    {
	InitializeComponent();
    }
}
