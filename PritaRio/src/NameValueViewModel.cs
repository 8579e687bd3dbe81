/*
 * Holds a name and a value for binding. Each setter returns early when the new value equals the
 * stored one; otherwise it raises a changing notification, stores the value and raises a changed
 * notification.
 */
using System.Collections.Generic;

internal sealed class NameValueViewModel : ObservableModel
{
  protected string? nameBacking;

  protected object? valueBacking;

  public NameValueViewModel()
  {
  }

  public string? Name
  {
    get => nameBacking;
    set
    {
      if (EqualityComparer<string?>.Default.Equals(nameBacking, value))
        return;
      OnPropertyChanging();
      nameBacking = value;
      OnPropertyChanged();
    }
  }

  public object? Value
  {
    get => valueBacking;
    set
    {
      if (EqualityComparer<object?>.Default.Equals(valueBacking, value))
        return;
      OnPropertyChanging();
      valueBacking = value;
      OnPropertyChanged();
    }
  }
}
