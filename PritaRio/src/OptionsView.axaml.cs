/*
 * Code-behind for the options control, which only loads its markup layout.
 */
using Avalonia.Controls;
using System.Runtime.CompilerServices;

internal sealed partial class OptionsView : UserControl
{
	public OptionsView()
	{
		InitializeComponent();
	}
}
