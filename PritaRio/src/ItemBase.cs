/// <summary>
/// An item whose kind is told by a number.
/// </summary>
internal abstract class ItemBase
{
    public abstract byte GetKind();
}
