/*
 * Avalonia user control whose constructor builds its layout from markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

internal sealed partial class UpgradeNoticeView : UserControl
{
    public UpgradeNoticeView()
    {
        // Without this call the control would show no content.
        InitializeComponent();
    }
}
