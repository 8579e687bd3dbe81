internal sealed class ToggleHolder
{
    bool flag;

    public bool GetFlag() => flag;
    public void SetFlag(bool value) => flag = value;

    /// <summary>
    /// Lets markup set the flag (Flag="False").
    /// </summary>
    public bool Flag
    {
        get => GetFlag();
        set => SetFlag(value);
    }
}
