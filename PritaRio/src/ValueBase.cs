/// <summary>
/// A typed value with a numeric kind and flags.
/// </summary>
internal abstract class ValueBase
{
    private readonly int valueKind;
    private int flags;

    protected ValueBase(int valueKind)
    {
        this.valueKind = valueKind;
    }

    public int GetValueKind() => valueKind;

    public int GetFlags() => flags;

    public void SetFlags(int value) => flags = value;

    public abstract ValueBase Clone();

    public abstract object GetBoxedValue();

    public abstract void SetBoxedValue(object value);

    public abstract ValueBase AssignFrom(ValueBase source);
}
