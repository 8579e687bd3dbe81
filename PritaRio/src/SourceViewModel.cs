/*
 * Wraps one document item in an observable property so views can bind to it and replace it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class SourceViewModel : ObservableModel
{
    [ObservableProperty]
    private IDocumentItem _backingSource;

    public SourceViewModel(IDocumentItem source)
    {
        BackingSource = source;
    }
}
