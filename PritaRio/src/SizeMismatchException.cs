/*
 * An exception whose message is text from the embedded string table, translated by the default
 * LocalizationManager. It carries two pixel sizes that the two-argument constructor stores after
 * chaining to the message constructor. With the parameterless constructor both sizes stay at the
 * default 0 by 0.
 */
using Avalonia;

/// <summary>
/// Signifies an exception with two sizes.
/// </summary>
internal sealed class SizeMismatchException : Exception
{
    private PixelSize mImageScale;

    private PixelSize mViewScale;

    public SizeMismatchException() : base(
        LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628535805)))
    {
    }

    public SizeMismatchException(PixelSize pImageScale, PixelSize pViewScale) : this()
    {
        SetFirstSize(pImageScale);
        SetSecondSize(pViewScale);
    }

    public PixelSize GetFirstSize()
    {
        return mImageScale;
    }

    public void SetFirstSize(PixelSize pValue)
    {
        mImageScale = pValue;
    }

    public PixelSize GetSecondSize()
    {
        return mViewScale;
    }

    public void SetSecondSize(PixelSize pValue)
    {
        mViewScale = pValue;
    }
}
