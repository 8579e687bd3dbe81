/*
 * Holds the text, price strings and callbacks of a purchase prompt as bindable observable
 * properties, and exposes a Buy command that runs whatever buy callback has been assigned. The
 * constructor throws if the dialog service or message bus is null, then sets the button text
 * through the default localization instance. Any exception thrown while invoking the callback is
 * caught and discarded inside Buy.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

internal sealed partial class PurchaseViewModel : ObservableModel, IAsyncLoader
{
    private readonly IDialogService _dialogService;
    private readonly IMessageBus _messageBus;

    [ObservableProperty]
    private Func<object, Task>? _closeCallbackAsync;

    [ObservableProperty]
    private object? _result;

    [ObservableProperty]
    private string _buttonText;

    [ObservableProperty]
    private Func<Task>? _buyCallbackAsync;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private string? _formattedPrice;

    [ObservableProperty]
    private string? _formattedBasePrice;

    [ObservableProperty]
    private string? _title;

    public PurchaseViewModel(IDialogService dialogService, IMessageBus messageBus)
    {
        _dialogService = dialogService ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628527263));
        _messageBus = messageBus ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628531052));
        _buttonText = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628531045));
    }

    [RelayCommand]
    public async Task Buy()
    {
        try
        {
            // Does nothing when no callback is set; otherwise awaits the callback's task, so the
            // command finishes only after the purchase callback does.
            await AsyncExtensions.InvokeIfNotNullAsync(BuyCallbackAsync, callback => callback());
        }
        catch (Exception)
        {
        }
    }
}
