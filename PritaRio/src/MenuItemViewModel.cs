/*
 * Holds one menu entry's bindable state; each [ObservableProperty] field gets a generated property
 * that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Selnemex.Bradelix.Serialization;

internal sealed partial class MenuItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isEnabled = true;

    /// <summary>
    /// Reference fields start as null despite their non-nullable types; only SubItems starts
    /// non-null, as an empty collection.
    /// </summary>
    [ObservableProperty]
    private string _text = null!;

    [ObservableProperty]
    private string _textResKey = null!;

    [ObservableProperty]
    private ICommand _command = null!;

    [ObservableProperty]
    private object _commandParameter = null!;

    [ObservableProperty]
    private ObservableCollection<ITextResource> _subItems = [];

    [ObservableProperty]
    private ImageBinary _icon = null!;

    [ObservableProperty]
    private bool _isChecked = false;
}
