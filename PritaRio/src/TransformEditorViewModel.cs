/*
 * Lets the user edit the ordered list of transforms attached to the current document item
 * (Source). At construction, each transform factory is called once to build a menu entry titled
 * with that transform's Title. Clicking an entry calls the same factory again for a fresh
 * transform, binds it to Source and passes it to AddTransformAsync. AddTransformAsync checks the
 * license state, adds the transform and may open its settings dialog. The remove, reorder and
 * enable commands then act on Source.Transforms or on a single transform.
 */
#pragma warning disable MA0040, MA0002

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;

internal sealed partial class TransformEditorViewModel : ObservableModel
{
    private readonly IDialogService Dialogueservice;
    private readonly IStateHolder StateHolder;
    /// <summary>
    /// Each factory yields a new Transform on every call; it is called once per menu entry here and
    /// again on each click of that entry.
    /// </summary>
    private System.Collections.Generic.IEnumerable<System.Func<Transform>> TransformFactories;
    private readonly System.Func<MenuItemViewModel2> MenuItemViewModelFactory;

    [ObservableProperty]
    private ObservableCollection<Transform> transforms;

    [ObservableProperty]
    private ObservableCollection<MenuItemViewModel2> transformsMenu = [];

    [ObservableProperty]
    protected IDocumentItem? source;

    public TransformEditorViewModel(
        System.Collections.Generic.IEnumerable<System.Func<Transform>> transforms,
        System.Func<MenuItemViewModel2> menuItemViewModelFactory,
        IDialogService dialogueservice,
        IStateHolder stateHolder)
    {
        TransformFactories = transforms ?? throw new System.ArgumentNullException(nameof(transforms));
        MenuItemViewModelFactory = menuItemViewModelFactory ?? throw new System.ArgumentNullException(nameof(menuItemViewModelFactory));
        Dialogueservice = dialogueservice ?? throw new System.ArgumentNullException(nameof(dialogueservice));
        StateHolder = stateHolder ?? throw new System.ArgumentNullException(nameof(stateHolder));
        Transforms = new ObservableCollection<Transform>();
        // The menu is built once, so it reflects the factories passed to the constructor; both
        // factory fields must already be assigned before this call.
        PopulateMenus();
    }

    [RelayCommand]
    public async Task AddTransformAsync(Transform transform)
    {
        // adding transform to the stack
        if (Source != null)
        {
            // A transform is added only when the license type is not None and activation is
            // Active; otherwise a TypeIdentity message goes to the default messenger and nothing
            // is added. With a null Source, neither happens.
            var (licenseType, activationState) = StateHolder.GetStates();
            if (licenseType == LicenseType.None || activationState != ActivationState.Active)
            {
                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new TypeIdentity());
                return;
            }

            Source.Transforms.Add(transform);
            // The settings dialog opens right after adding only for transforms that have a
            // settings view model.
            if (transform.SettingsViewModel != null)
            {
                await ShowTransformSettingsAsync(transform);
            }
        }
    }

    private void PopulateMenus()
    {
        foreach (var factory in TransformFactories)
        {
            // This instance only supplies the menu text and is not added anywhere.
            var transform = factory();
            var item = this.MenuItemViewModelFactory();
            item.Command = new RelayCommand(HandleAdd);
            item.Text = transform.Title;
            TransformsMenu.Add(item);

            // A local async void fits the parameterless RelayCommand; it captures this iteration's
            // factory, so each entry creates its own kind of transform.
            async void HandleAdd()
            {
                var newTransform = factory();
                // Source is read at click time, so the new transform binds to whichever item is
                // current then.
                newTransform.Source = Source;
                await AddTransformAsync(newTransform);
            }
        }
    }

    [RelayCommand]
    public void RemoveTransform(Transform? transform)
    {
        // Removal happens only when Source has a collection that contains the transform; otherwise
        // the call does nothing.
        if(Source?.Transforms != null)
            if( Source.Transforms.Contains( transform) )
        {
            Source.Transforms.Remove(transform);
        }

    }

    [RelayCommand]
    public async Task ShowTransformSettingsAsync(Transform transform)
    {
        try
        {
            if (transform.SettingsViewModel != null)
            {
                // The settings view model is notified with a null argument and awaited before the
                // dialog opens.
                if (transform.SettingsViewModel is IAsyncNotifier notifier)
                {
                    await notifier.NotifyAsync(null);
                }

                // The dialog's only command is a Close entry with a localized header and the tag
                // "Close".
                var closeEntry = new CommandEntry();
                closeEntry.SetHeader(LocalizationManager.GetDefaultInstance().GetOrDefault("Close", null));
                closeEntry.SetTag("Close");

                await Dialogueservice.ShowAsync(
                    transform.SettingsViewModel,
                    LocalizationManager.GetDefaultInstance().Format("'{0}' settings", new object[] { transform.Title }),
                    null,
                    null,
                    closeEntry,
                    false,
                    null
                );
            }
        }
        catch (Exception ex)
        {
            // Any exception from the notification or the dialog is shown as an error dialog with
            // its message and is not rethrown.
            await Dialogueservice.ChooseAsync(
                LocalizationManager.GetDefaultInstance().Translate("Transform"),
                LocalizationManager.GetDefaultInstance().Translate("Failed to display settings"),
                ex.Message,
                DialogIcon.Error,
                DialogButton.Ok,
                false
            );
        }
    }

    partial void OnSourceChanged(IDocumentItem? oldValue, IDocumentItem? newValue)
    {
        // Transforms becomes the same collection instance as Source.Transforms, so changes made
        // through Source show in the bound list. A null Source or null collection yields a fresh
        // empty collection instead.
        Transforms = newValue?.Transforms ?? new ObservableCollection<Transform>();
    }

    [RelayCommand]
    public async Task MoveToTopAsync(Transform transform)
    {
        if (Source != null)
        {
            // A new reorderer is built per call and moves the transform within Source.Transforms
            // in place.
            var reorderer = new Selnemex.Collections.Reorderer.CollectionReorderer<ObservableCollection<Transform>, Transform>(new Selnemex.Collections.Reorderer.CollectionReordererListAdapter<ObservableCollection<Transform>, Transform>());
            reorderer.MoveItemToTop(Source.Transforms, transform);
        }
    }
    [RelayCommand]
    public async Task MoveUpAsync(Transform transform)
    {
        if (Source != null)
        {
            var reorderer = new Selnemex.Collections.Reorderer.CollectionReorderer<ObservableCollection<Transform>, Transform>(new Selnemex.Collections.Reorderer.CollectionReordererListAdapter<ObservableCollection<Transform>, Transform>());
            // Same pattern as the move-to-top command, shifting the transform one position toward
            // the start.
            reorderer.MoveItemUp(Source.Transforms, transform);
        }
    }

    [RelayCommand]
    public async Task MoveDownAsync(Transform transform)
    {
        if (Source != null)
        {
            var reorderer = new Selnemex.Collections.Reorderer.CollectionReorderer<ObservableCollection<Transform>, Transform>(new Selnemex.Collections.Reorderer.CollectionReordererListAdapter<ObservableCollection<Transform>, Transform>());
            // Same pattern, shifting the transform one position toward the end.
            reorderer.MoveItemDown(Source.Transforms, transform);
        }
    }

    [RelayCommand]
    public async Task MoveToBottomAsync(Transform transform)
    {
        if (Source != null)
        {
            var reorderer = new Selnemex.Collections.Reorderer.CollectionReorderer<ObservableCollection<Transform>, Transform>(new Selnemex.Collections.Reorderer.CollectionReordererListAdapter<ObservableCollection<Transform>, Transform>());
            // Same pattern, moving the transform to the last position.
            reorderer.MoveItemToBottom(Source.Transforms, transform);
        }
    }

    [RelayCommand]
    public async Task EnableTransform(Transform? transform)
    {
        // Enabling works on any transform, even one not in Source; a null argument is ignored.
        if (transform != null)
            transform.IsEnabled = true;
    }

    [RelayCommand]
    public async Task DisableTransform(Transform? transform)
    {
        if (transform != null)
            transform.IsEnabled = false;
    }

    [RelayCommand]
    public async Task ToggleTransform(Transform? transform)
    {
        // Toggling flips the current IsEnabled value; a null argument is ignored.
        if (transform != null)
            transform.IsEnabled = !transform.IsEnabled;
    }
}
