/// <summary>
/// Event data holding IDescribed items; the constructor copies the given sequence into a read-only
/// list, which SetItems can later replace.
/// </summary>
internal sealed class ItemsEventArgs : EventArgs {
    private IReadOnlyList<IDescribed> _items;
    public ItemsEventArgs(IEnumerable<IDescribed> items) {
        SetItems(new List<IDescribed>(items).AsReadOnly());
    }
    public IReadOnlyList<IDescribed> GetItems() {
        return _items;
    }

    public void SetItems(IReadOnlyList<IDescribed> items) {
        this._items = items;
    }
}
