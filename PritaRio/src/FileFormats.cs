/// <summary>
/// File extensions handed to the OpenCV encoders.
/// </summary>
internal static class FileFormats
{
    internal static class Extension
    {
        public const string PNG = ".png";
    }
}
