/*
 * Avalonia user control whose constructor only calls InitializeComponent to build its
 * markup-defined content.
 */
using Avalonia.Controls;

internal sealed partial class SettingsPage : UserControl {
  public SettingsPage() {
    InitializeComponent();
  }
}
