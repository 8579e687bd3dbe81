/// <summary>
/// Metadata of the device calibration step; its annotation type names the polygon model
/// (ColorPointAnnotation) in saved annotation files.
/// </summary>
internal static class DeviceCalibrationTransform
{
    internal static class ProcessMetadata
    {
        public const string AnnotationType = "polygon";
    }
}
