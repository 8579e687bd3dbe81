/*
 * Holds editable text as an observable property generated by CommunityToolkit.
 */
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class TextEditorViewModel : ObservableModel
{
  [ObservableProperty]
  private string? text;

  public TextEditorViewModel()
  {
  }
}
