/*
 * Avalonia user control whose constructor builds its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

internal sealed partial class ColorDemoView : UserControl
{
   public ColorDemoView()
   {
      InitializeComponent();
   }
}
