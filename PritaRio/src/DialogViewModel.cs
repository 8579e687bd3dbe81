/*
 * Holds the state a SukiUI dialog binds to: title, text, optional icon, arbitrary content, a
 * button list, a result slot and close hooks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SukiUI.Dialogs;

sealed partial class DialogViewModel : ObservableModel, IAsyncLoader
{
    /// <summary>
    /// Each ObservableProperty field becomes a generated public property that raises change
    /// notifications.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    System.Func<object, System.Threading.Tasks.Task> closeCallbackAsync;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    object result;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    System.Collections.ObjectModel.ObservableCollection<CommandEntry> buttons;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    object content;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    System.Nullable<DialogIconKind> icon;

    /// <summary>
    /// Receives SukiUI's ClosingArgs when the dialog is closing.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    System.Action<ClosingArgs> onClosingCallback;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    string text;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    string title;
}
