using System;
using System.Collections.Generic;

internal sealed class ItemsEventArgs : EventArgs {
    private IReadOnlyList<IDescribed> _items;
    public ItemsEventArgs(IEnumerable<IDescribed> items) {
        // Copies the sequence, so later changes to the caller's collection don't show through; a
        // null sequence throws.
        SetItems(new List<IDescribed>(items).AsReadOnly());
    }
    public IReadOnlyList<IDescribed> GetItems() {
        return _items;
    }

    public void SetItems(IReadOnlyList<IDescribed> items) {
        this._items = items;
    }
}

internal sealed class HandlerDispatcher {
    /// <summary>
    /// Target must be the expected view model or the cast throws; args is ignored.
    /// </summary>
    public static void RunFirstHandler(object target, object args) {
        ((ComparisonViewModel2)target).SwapSourcesAsync();
    }

    public static void RunSecondHandler(object target, object args) {
        ((SearchViewModel)target).ToggleShowUnmatched();
    }
}
