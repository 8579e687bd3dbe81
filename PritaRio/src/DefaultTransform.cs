/// <summary>
/// A sealed FormatInfo subtype with only a parameterless constructor.
/// </summary>
internal sealed class DefaultTransform : FormatInfo
{
    public DefaultTransform()
    {
    }
}
