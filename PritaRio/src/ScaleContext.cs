/// <summary>
/// Immutable pairing of a FrameSnapshot with a scale factor, both fixed at construction and read
/// back through getter methods.
/// </summary>
internal sealed class ScaleContext
{
    private readonly FrameSnapshot source;
    private readonly double scale;

    public ScaleContext(FrameSnapshot source, double scale)
    {
        this.source = source;
        this.scale = scale;
    }

    public FrameSnapshot GetSource()
    {
        return source;
    }

    public double GetScale()
    {
        return scale;
    }
}
