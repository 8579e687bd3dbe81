/// <summary>
/// Holds a label set through SetLabel and returns it unchanged as its description, or null before
/// the first call.
/// </summary>
internal sealed class LabelHolder : ExportOptions2, IDescribed, ITimestamped
{
    private string _label = null!;

    public LabelHolder()
    {
    }

    public string GetDescription()
    {
        return _label;
    }

    public void SetLabel(string label)
    {
        _label = label;
    }
}
