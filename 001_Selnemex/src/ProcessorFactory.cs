using System;

internal static class ProcessorFactory
{
    public static IAnnotation CreateProcessor(string fileType)
    {
        // Keys match exactly, including case and the leading dot; any other value throws.
        IAnnotation feature = fileType switch
        {
            ".bmp" => new LineAnnotation2(),
            ".phash_v2.1" => new ConnectorAnnotation(),
            ".phash_simple" => new CircleAnnotation(),
            ".dhash_v2.1" => new LineAnnotation(),
            ".feature-comp-image" => new ColorPointAnnotation(),
            "TEXT_ANNOTATION_KEY" => new TextAnnotation(),
            _ => throw new Exception("Unknown file type: " + fileType)
        };

        return feature;
    }
}
