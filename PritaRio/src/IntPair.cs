/// <summary>
/// Mutable holder for two ints; the constructor goes through the setters, so both values are set at
/// creation and may change later.
/// </summary>
internal sealed class IntPair
{
    private int first;
    private int second;

    public IntPair(int first, int second)
    {
        SetFirst(first);
        SetSecond(second);
    }

    public int GetFirst()
    {
        return first;
    }

    public void SetFirst(int value)
    {
        first = value;
    }

    public int GetSecond()
    {
        return second;
    }

    public void SetSecond(int value)
    {
        second = value;
    }
}
