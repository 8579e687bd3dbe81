/*
 * Code-behind user control whose constructor only loads its markup through InitializeComponent.
 */
using Avalonia.Controls;

internal sealed partial class ConnectorEditor : UserControl
{
    public ConnectorEditor()
    {
        InitializeComponent();
    }
}
