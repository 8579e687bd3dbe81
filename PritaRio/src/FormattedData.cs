using System.Text.Json.Serialization;

/// <summary>
/// A keyed payload as carried on the clipboard or in a drag: serialized as "header" and "body".
/// </summary>
internal sealed record FormattedData<TKey, TBody>(
    [property: JsonPropertyName("header")] TKey Key,
    [property: JsonPropertyName("body")] TBody Body);
