/*
 * Avalonia user control that builds its view from markup when constructed, and exposes five label
 * strings that are looked up from EmbeddedStrings once, when the type is first initialized.
 */
using Avalonia.Controls;

internal sealed partial class UnitValuesControl : UserControl
{
    public static readonly string RoiXUnit = EmbeddedStrings.Lookup(-628524216);
    public static readonly string RoiYUnit = EmbeddedStrings.Lookup(-628524167);
    public static readonly string RoiWidthUnit = EmbeddedStrings.Lookup(-628523882);
    public static readonly string RoiHeightUnit = EmbeddedStrings.Lookup(-628523901);
    public static readonly string ClearSelectionText = EmbeddedStrings.Lookup(-628523843);

    public UnitValuesControl()
    {
        // Loads the paired markup; named elements from the markup cannot be used before this call.
        InitializeComponent();
    }
}
