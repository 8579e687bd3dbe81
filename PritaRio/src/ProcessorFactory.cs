/*
 * Builds a new annotation object on each call from its type string, and tries the switch arms from
 * top to bottom so the first matching arm wins.
 */
using System;

internal static class ProcessorFactory
{
    /// <summary>
    /// The arms with when guards compare against looked-up strings on every call, and any literal
    /// or constant arm above them takes precedence.
    /// </summary>
    public static IAnnotation CreateProcessor(string fileType)
    {
        // Keys are the models' AnnotationType values and match exactly, including case; any other
        // value throws.
        IAnnotation feature = fileType switch
        {
            "line" => new LineAnnotation2(),
            "vector" => new ConnectorAnnotation(),
            "Cross" => new CircleAnnotation(),
            _ when fileType == EmbeddedStrings.Lookup(-628549594) => new LineAnnotation(),
            DeviceCalibrationTransform.ProcessMetadata.AnnotationType => new ColorPointAnnotation(),
            _ when fileType == EmbeddedStrings.Lookup(-628540940) => new TextAnnotation(),
            _ => throw new Exception("Unknown file type: " + fileType)
        };

        return feature;
    }
}
