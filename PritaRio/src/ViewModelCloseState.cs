/*
 * Dialog view model that offers one purchase item plus close and exit actions. NotifyAsync fills
 * IapItems with a fresh factory-made item whose buy action broadcasts a message. CloseAsync hands
 * control back through a callback the owner sets beforehand. ExitApplication broadcasts a
 * different message on the default weak messenger.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

internal sealed partial class ViewModelCloseState : ObservableModel, IAsyncNotifier, IAsyncLoader
{
    private readonly IDialogService _dialogService;
    private readonly IMessageBus _messageBus;
    private readonly ILogWriter _logWriter;
    private readonly Func<PurchaseViewModel> _iapItemFactory;

    /// <summary>
    /// While this is null, CloseAsync does nothing.
    /// </summary>
    [ObservableProperty] private Func<object?, Task>? _closeCallbackAsync;

    [ObservableProperty] private object? _result;
    [ObservableProperty] private ObservableCollection<PurchaseViewModel> _iapItems = [];

    public ViewModelCloseState(IDialogService dialogService, IMessageBus messageBus,
        ILogWriter logWriter,
        Func<PurchaseViewModel> iapItemFactory)
    {
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _messageBus = messageBus ?? throw new ArgumentNullException(nameof(messageBus));
        _logWriter = logWriter ?? throw new ArgumentNullException(nameof(logWriter));
        _iapItemFactory = iapItemFactory ?? throw new ArgumentNullException(nameof(iapItemFactory));
    }

    public async Task NotifyAsync(object? parameter = null)
    {
        // Buying is handed to the licence view model, which opens the purchase page.
        var item = _iapItemFactory();
        // Sends an EmptyRecord on the default weak messenger and completes at once, without
        // waiting for any receiver.
        item.BuyCallbackAsync = () =>
        {
            WeakReferenceMessenger.Default.Send(new EmptyRecord());
            return Task.CompletedTask;
        };
        // Assigning a new one-item collection makes the generated property raise change
        // notification; each call replaces the previous items.
        IapItems = [item];
    }

    [RelayCommand]
    public async Task CloseAsync()
    {
        // The callback always receives null as its argument.
        if (CloseCallbackAsync != null) await CloseCallbackAsync(null);
    }

    [RelayCommand]
    public void ExitApplication()
    {
        WeakReferenceMessenger.Default.Send(new NoOpMarker());
    }
}
