using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Reads and writes annotations as a JSON array; each entry holds the annotation type, which
/// ProcessorFactory turns back into a model, and the state the model wrote with GetState.
/// </summary>
internal static class StreamSerializer
{
    private const string TypeKey = "type";
    private const string StateKey = "state";

    public static IEnumerable<IAnnotation> LoadFromStream(Stream stream)
    {
        using var document = JsonDocument.Parse(stream);
        var annotations = new List<IAnnotation>();
        foreach (var entry in document.RootElement.EnumerateArray())
        {
            var annotation = ProcessorFactory.CreateProcessor(entry.GetProperty(TypeKey).GetString() ?? string.Empty);
            annotation.SetState(entry.GetProperty(StateKey));
            annotations.Add(annotation);
        }

        return annotations;
    }

    /// <summary>
    /// The returned stream is positioned at its end, after the written JSON.
    /// </summary>
    public static MemoryStream SaveToStream(IList<IAnnotation> annotations)
    {
        var array = new JsonArray();
        foreach (var annotation in annotations)
        {
            array.Add(new JsonObject
            {
                [TypeKey] = annotation.AnnotationType,
                [StateKey] = JsonNode.Parse(annotation.GetState().GetRawText()),
            });
        }

        var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            array.WriteTo(writer);
        }

        return stream;
    }
}
