/// <summary>
/// Carries a start and an end index, with setters that accept any values, and reports kind 3 to
/// ItemBase callers.
/// </summary>
internal sealed class RangeItem : ItemBase
{
    private int startIndex;

    private int endIndex;

    public RangeItem()
    {
    }

    public int GetStartIndex()
    {
        return startIndex;
    }

    public void SetStartIndex(int value)
    {
        startIndex = value;
    }

    public int GetEndIndex()
    {
        return endIndex;
    }

    public void SetEndIndex(int value)
    {
        endIndex = value;
    }

    public override byte GetKind()
    {
        return 3;
    }
}
