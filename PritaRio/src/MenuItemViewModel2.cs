/*
 * Bindable menu entry whose private fields the CommunityToolkit generator turns into
 * change-notifying properties for command, icon, check state, text and child items.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Selnemex.Bradelix.Serialization;

internal sealed partial class MenuItemViewModel2 : ObservableModel, IMenuEntry, ITextResource, INotifyPropertyChanged
{
    [ObservableProperty] private ICommand? _command;
    [ObservableProperty] private object? _commandParameter;
    [ObservableProperty] private ImageBinary? _icon;
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private string? _text;
    [ObservableProperty] private string? _textResKey;

    /// <summary>
    /// Starts as an empty collection, so child entries can be added without a null check.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ITextResource> _subItems = [];
}
