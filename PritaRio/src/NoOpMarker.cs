/// <summary>
/// Has no state or behavior beyond its empty parameterless constructor.
/// </summary>
internal sealed class NoOpMarker
{
    public NoOpMarker()
    {
    }
}
