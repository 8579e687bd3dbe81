/// <summary>
/// Plain state holder for per-image statistics: an offset and size, a scale, a tint colour,
/// per-channel histograms, upper bounds and single channel values for red, green and blue, and a
/// label. Nothing here computes or checks values. Callers set fields through the accessor pairs and
/// fill the histograms in place.
/// </summary>
internal sealed class ImageStatistics {
    private int offsetX;
    private int offsetY;
    private int sizeX;
    private int sizeY;
    private double scale;
    private Avalonia.Media.Color tintColor;
    /// <summary>
    /// Fixed at 256 bins, one per byte value; the arrays are created once and have no setter.
    /// </summary>
    private readonly int[] histogramRed = new int[256];
    private readonly int[] histogramGreen = new int[256];
    private readonly int[] histogramBlue = new int[256];
    private readonly int[] histogramAlpha = new int[256];
    /// <summary>
    /// The upper bounds start at 255, the top of the byte range, while the other numeric fields
    /// start at 0.
    /// </summary>
    private byte upperRed = byte.MaxValue;
    private byte upperGreen = byte.MaxValue;
    private byte upperBlue = byte.MaxValue;
    private byte channelR;
    private byte channelG;
    private byte channelB;
    private string label;
    public int GetOffsetX() {
        return offsetX;
    }

    public void SetOffsetX(int value) {
        offsetX = value;
    }

    public int GetOffsetY() {
        return offsetY;
    }

    public void SetOffsetY(int value) {
        offsetY = value;
    }

    public int GetSizeX() {
        return sizeX;
    }

    public void SetSizeX(int value) {
        sizeX = value;
    }

    public int GetSizeY() {
        return sizeY;
    }

    public void SetSizeY(int value) {
        sizeY = value;
    }

    public double GetScale() {
        return scale;
    }

    public void SetScale(double value) {
        scale = value;
    }

    public Avalonia.Media.Color GetTintColor() {
        return tintColor;
    }

    public void SetTintColor(Avalonia.Media.Color value) {
        tintColor = value;
    }

    /// <summary>
    /// Returns the live array rather than a copy, so callers that write into it change this
    /// object's histogram directly.
    /// </summary>
    public int[] GetHistogramRed() {
        return histogramRed;
    }

    public int[] GetHistogramGreen() {
        return histogramGreen;
    }

    public int[] GetHistogramBlue() {
        return histogramBlue;
    }

    public int[] GetHistogramAlpha() {
        return histogramAlpha;
    }

    public byte GetUpperRed() {
        return upperRed;
    }

    public void SetUpperRed(byte value) {
        upperRed = value;
    }

    public byte GetUpperGreen() {
        return upperGreen;
    }

    public void SetUpperGreen(byte value) {
        upperGreen = value;
    }

    public byte GetUpperBlue() {
        return upperBlue;
    }

    public void SetUpperBlue(byte value) {
        upperBlue = value;
    }

    public byte GetChannelR() {
        return channelR;
    }

    public void SetChannelR(byte value) {
        channelR = value;
    }

    public byte GetChannelG() {
        return channelG;
    }

    public void SetChannelG(byte value) {
        channelG = value;
    }

    public byte GetChannelB() {
        return channelB;
    }

    public void SetChannelB(byte value) {
        channelB = value;
    }

    /// <summary>
    /// Null until set; no default text is given.
    /// </summary>
    public string Label
    {
        get
        {
            return label;
        }
        set
        {
            label = value;
        }
    }
}
