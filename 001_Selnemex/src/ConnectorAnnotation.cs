using Avalonia;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Annotation joining a start and end point, stored as the "vector" type with anchor and stroke
/// colours.
/// </summary>
internal sealed class ConnectorAnnotation : AnnotationBase
{
    private Point StartPointValue = new(120, 120);
    private Point EndPointValue = new(220, 170);

    public ConnectorAnnotation()
    {
        Title = LocalizationManager.GetDefaultInstance().Translate("Vector");
    }

    public Point StartPoint
    {
        get => StartPointValue;
        set => SetProperty(ref StartPointValue, value);
    }

    public Point EndPoint
    {
        get => EndPointValue;
        set => SetProperty(ref EndPointValue, value);
    }

    public override string AnnotationType => "vector";

    /// <summary>
    /// Points and colours are written as their ToString text so SetState can parse them back.
    /// </summary>
    public override JsonElement GetState() => JsonSerializer.Deserialize<JsonElement>(new JsonObject
    {
        [AttrAnchorColor] = AnchorColor.ToString(),
        [AttrStrokeColor] = StrokeColor.ToString(),
        [AttrP1] = StartPoint.ToString(),
        [AttrP2] = EndPoint.ToString(),
    });

    /// <summary>
    /// Missing, empty or unparsable properties leave the current value unchanged, so partial JSON
    /// keeps the defaults.
    /// </summary>
    public override void SetState(JsonElement element)
    {
        if (element.TryGetProperty(AttrAnchorColor, out JsonElement jAnchorColor))
        {
            var color = jAnchorColor.GetString();
            if (!string.IsNullOrEmpty(color) && Avalonia.Media.Color.TryParse(color, out var c))
            {
                AnchorColor = c;
            }
        }

        if (element.TryGetProperty(AttrStrokeColor, out JsonElement jStrokeColor))
        {
            var color = jStrokeColor.GetString();
            if (!string.IsNullOrEmpty(color) && Avalonia.Media.Color.TryParse(color, out var c))
            {
                StrokeColor = c;
            }
        }

        // A point string Point.Parse rejects is swallowed here, keeping the previous StartPoint.
        if (element.TryGetProperty(AttrP1, out JsonElement jP1))
        {
            var str = jP1.GetString();
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    StartPoint = Point.Parse(str);
                }
                catch
                {
                }
            }
        }

        if (element.TryGetProperty(AttrP2, out JsonElement jP2))
        {
            var str = jP2.GetString();
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    EndPoint = Point.Parse(str);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// The cast assumes the caller only compares annotations of this same type.
    /// </summary>
    protected override bool IsContentEqual(IAnnotation other)
    {
        ConnectorAnnotation o = (ConnectorAnnotation)other;
        return StartPoint == o.StartPoint && EndPoint == o.EndPoint && StrokeColor.Equals(o.StrokeColor) && AnchorColor.Equals(o.AnchorColor);
    }

    /// <summary>
    /// Combines the same four values IsContentEqual compares, so equal annotations hash alike.
    /// </summary>
    protected override int HashCodeAnnotation() => HashCode.Combine(StartPoint, EndPoint, StrokeColor, AnchorColor);
}
