/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

internal sealed partial class ControlPanelView: UserControl {
    public ControlPanelView() {
        InitializeComponent();
    }
}
