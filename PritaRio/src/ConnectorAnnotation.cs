/*
 * Represents a two-point vector annotation with anchor and stroke colors, saved as a JSON object
 * of four string properties. GetState writes the colors and points through ToString, and SetState
 * parses them back, keeping the current value for any key that is missing, empty or unparsable.
 * Equality and hashing cover the same two points and two colors.
 */
using Avalonia;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed class ConnectorAnnotation : AnnotationBase
{
    private const string AttrAnchorColor = "anchorColor";
    private const string AttrStrokeColor = "strokeColor";
    private const string AttrP1 = "p1";
    private const string AttrP2 = "p2";

    /// <summary>
    /// These defaults hold until a setter or SetState replaces them; P2 starts offset by (100, 50)
    /// from P1.
    /// </summary>
    private Point StartPointValue = new(120, 120);
    private Point EndPointValue = new(220, 170);

    public ConnectorAnnotation()
    {
        Title = LocalizationManager.GetDefaultInstance().Translate("Vector");
    }

    public Point P1
    {
        get => StartPointValue;
        set => SetProperty(ref StartPointValue, value);
    }

    public Point P2
    {
        get => EndPointValue;
        set => SetProperty(ref EndPointValue, value);
    }

    public override string AnnotationType => "vector";

    /// <summary>
    /// SetState reads these same four keys, so the key names and string formats must stay matched
    /// between the two methods.
    /// </summary>
    public override JsonElement GetState() => JsonSerializer.Deserialize<JsonElement>(new JsonObject
    {
        [AttrAnchorColor] = AnchorColor.ToString(),
        [AttrStrokeColor] = StrokeColor.ToString(),
        [AttrP1] = P1.ToString(),
        [AttrP2] = P2.ToString(),
    });

    public override void SetState(JsonElement element)
    {
        // A non-string JSON value makes GetString throw; only null or empty strings are skipped
        // quietly.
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

        // A point string Point.Parse rejects is swallowed here, keeping the previous P1.
        if (element.TryGetProperty(AttrP1, out JsonElement jP1))
        {
            var str = jP1.GetString();
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    P1 = Point.Parse(str);
                }
                catch
                {
                }
            }
        }

        // Same rule as for P1: an unparsable string leaves the previous P2 in place.
        if (element.TryGetProperty(AttrP2, out JsonElement jP2))
        {
            var str = jP2.GetString();
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    P2 = Point.Parse(str);
                }
                catch
                {
                }
            }
        }
    }

    protected override bool IsContentEqual(IAnnotation other)
    {
        // The direct cast throws if other is a different annotation type.
        ConnectorAnnotation o = (ConnectorAnnotation)other;
        return P1 == o.P1 && P2 == o.P2 && StrokeColor.Equals(o.StrokeColor) && AnchorColor.Equals(o.AnchorColor);
    }

    /// <summary>
    /// Hashes exactly the values IsContentEqual compares, so equal content gives equal hashes.
    /// </summary>
    protected override int GetContentHashCode() => HashCode.Combine(P1, P2, StrokeColor, AnchorColor);
}
