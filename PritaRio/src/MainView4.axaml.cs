/*
 * User control whose constructor only loads its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

internal sealed partial class MainView4 : UserControl
{
    /// <inheritdoc/>
    public MainView4()
    {
        // Builds the child controls declared in the paired AXAML file.
        this.InitializeComponent();
    }
}
