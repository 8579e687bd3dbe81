/*
 * A text annotation with content, font size and position that round-trips through a JSON state.
 * GetState stores both colors and Position as strings and FontSize as a number, then converts the
 * object to a JsonElement. SetState reads each property on its own, and a missing or unparseable
 * entry leaves the current value as it is. IsContentEqual and GetContentHashCode cover the same
 * five fields.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// An annotation used to write texts
/// </summary>
sealed partial class TextAnnotation : AnnotationBase
{
    #region Properties

    /// <summary>
    /// Gets or sets the text content
    /// </summary>
    [ObservableProperty]
    public partial string Content { get; set; } = EmbeddedStrings.Lookup(-628540940);

    /// <summary>
    /// Gets or sets the font face size
    /// </summary>
    [ObservableProperty]
    public partial float FontSize { get; set; } = 32;

    /// <summary>
    /// Gets or sets the position of the annotation
    /// </summary>
    [ObservableProperty]
    public partial Point Position { get; set; } = new(50, 50);

    #endregion

    public TextAnnotation()
    {
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628548966));
    }

    #region Overrides

    /// <inheritdoc/>
    public override string AnnotationType => EmbeddedStrings.Lookup(-628540940);

    /// <inheritdoc />
    public override JsonElement GetState() => JsonSerializer.Deserialize<JsonElement>(new JsonObject
    {
        [nameof(this.AnchorColor)] = AnchorColor.ToString(),
        [nameof(this.Content)] = Content,
        [nameof(this.FontSize)] = FontSize,
        [nameof(this.Position)] = Position.ToString(),
        [nameof(this.StrokeColor)] = StrokeColor.ToString()
    });

    /// <inheritdoc />
    public override void SetState(JsonElement element)
    {
        // Colors are written with ToString in GetState and read back with Color.TryParse; a failed
        // parse keeps the current color.
        if (element.TryGetProperty(nameof(this.AnchorColor), out JsonElement colorAnchor))
        {
            var colorText = colorAnchor.GetString();
            if (!string.IsNullOrEmpty(colorText) && Color.TryParse(colorText, out var color))
            {
                AnchorColor = color;
            }
        }

        if (element.TryGetProperty(nameof(this.Content), out JsonElement content))
        {
            // A JSON null content becomes an empty string.
            Content = content.GetString() ?? string.Empty;
        }

        if (element.TryGetProperty(nameof(this.FontSize), out JsonElement fontSizeElement))
        {
            // FontSize is normally a JSON number, as GetState writes it, but a string such as
            // "24.5" is also accepted.
            if (fontSizeElement.ValueKind == JsonValueKind.Number && fontSizeElement.TryGetSingle(out var fontSize))
            {
                FontSize = fontSize;
            }
            else
            {
                var fontSizeText = fontSizeElement.GetString();
                // float.TryParse here uses the current culture's number format.
                if (!string.IsNullOrEmpty(fontSizeText) && float.TryParse(fontSizeText, out var parsedFontSize))
                {
                    FontSize = parsedFontSize;
                }
            }
        }

        if (element.TryGetProperty(nameof(this.Position), out JsonElement position))
        {
            var positionText = position.GetString();
            if (!string.IsNullOrEmpty(positionText))
            {
                try
                {
                    // The text comes from Point.ToString in GetState; any parse exception is
                    // swallowed so Position keeps its old value.
                    Position = Point.Parse(positionText);
                }
                catch
                {
                    // ignored
                }
            }
        }

        if (element.TryGetProperty(nameof(this.StrokeColor), out JsonElement colorStroke))
        {
            var colorText = colorStroke.GetString();
            if (!string.IsNullOrEmpty(colorText) && Color.TryParse(colorText, out var color))
            {
                StrokeColor = color;
            }
        }
    }

    protected override bool IsContentEqual(IAnnotation other)
    {
        // The direct cast throws InvalidCastException if other is not a TextAnnotation.
        var annotation = (TextAnnotation)other;
        return Content == annotation.Content
               &&
               FontSize.Equals(annotation.FontSize)
               &&
               Position == annotation.Position
               &&
               StrokeColor.Equals(annotation.StrokeColor)
               &&
               AnchorColor.Equals(annotation.AnchorColor)
            ;
    }

    /// <summary>
    /// Hashes the same fields IsContentEqual compares, so equal annotations produce equal hash
    /// codes.
    /// </summary>
    protected override int GetContentHashCode() => HashCode.Combine(Content, FontSize, Position, StrokeColor, AnchorColor);

    #endregion
}
