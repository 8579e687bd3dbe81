using System.Collections.Generic;

namespace Selnemex.Collections.Reorderer;

/// <summary>
/// Reads and moves items of one kind of collection for <see cref="CollectionReorderer{TColl,TItem}"/>.
/// </summary>
internal interface ICollectionReordererAdapter<TColl, TItem>
{
    int IndexOf(TColl collection, TItem item);
    int Count(TColl collection);
    void Move(TColl collection, int oldIndex, int newIndex);
}

/// <summary>
/// Adapter for any IList; a move is a remove followed by an insert.
/// </summary>
internal sealed class CollectionReordererListAdapter<TColl, TItem> : ICollectionReordererAdapter<TColl, TItem>
    where TColl : IList<TItem>
{
    public int IndexOf(TColl collection, TItem item) => collection.IndexOf(item);

    public int Count(TColl collection) => collection.Count;

    public void Move(TColl collection, int oldIndex, int newIndex)
    {
        TItem item = collection[oldIndex];
        collection.RemoveAt(oldIndex);
        collection.Insert(newIndex, item);
    }
}

/// <summary>
/// Moves one item to the top, one place up, one place down or to the bottom of its collection.
/// An item that is not in the collection, or is already at that end, is left where it is.
/// </summary>
internal sealed class CollectionReorderer<TColl, TItem>
{
    private readonly ICollectionReordererAdapter<TColl, TItem> adapter;

    public CollectionReorderer(ICollectionReordererAdapter<TColl, TItem> adapter)
    {
        this.adapter = adapter;
    }

    public void MoveItemToTop(TColl collection, TItem item) => MoveTo(collection, item, _ => 0);

    public void MoveItemUp(TColl collection, TItem item) => MoveTo(collection, item, index => index - 1);

    public void MoveItemDown(TColl collection, TItem item) => MoveTo(collection, item, index => index + 1);

    public void MoveItemToBottom(TColl collection, TItem item) => MoveTo(collection, item, _ => adapter.Count(collection) - 1);

    private void MoveTo(TColl collection, TItem item, System.Func<int, int> target)
    {
        int index = adapter.IndexOf(collection, item);
        if (index < 0)
            return;
        int newIndex = target(index);
        if (newIndex < 0 || newIndex >= adapter.Count(collection) || newIndex == index)
            return;
        adapter.Move(collection, index, newIndex);
    }
}
