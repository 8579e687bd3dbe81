/*
 * Code-behind for a user control that only loads its markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

internal sealed partial class NumericInputPanel : UserControl
{
    public NumericInputPanel()
    {
        InitializeComponent();
    }
}
