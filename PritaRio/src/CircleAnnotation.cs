/*
 * Holds a circle annotation's center, radius, stroke color and anchor color, and converts them to
 * and from a JSON object with the keys anchorColor, strokeColor, center and radius. SetState
 * overwrites a property only when its key is present and its value parses, so a partial or
 * malformed state leaves the other values as they were. Equality and hashing use the same four
 * values.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>Circle annotation with a center and a radius.</summary>
internal sealed partial class CircleAnnotation : AnnotationBase
{
    /// <summary>
    /// The toolkit generates the Center property from this field, with change notification;
    /// SetState and the equality code go through that property.
    /// </summary>
    [ObservableProperty]
    public Point center = new Point(80, 80);

    [ObservableProperty]
    public int radius = 50;

    public CircleAnnotation()
    {
        // The title is translated once at construction, so it uses the language active at that
        // moment.
        this.Title = LocalizationManager.GetDefaultInstance().Translate("Crosshair");
    }

    public override string AnnotationType => "Cross";

    public override JsonElement GetState()
    {
        // Radius is written as a JSON number, while the colors and the center are written as their
        // ToString text, which SetState parses back.
        JsonObject state = new JsonObject()
        {
            ["anchorColor"] = this.AnchorColor.ToString(),
            ["strokeColor"] = this.StrokeColor.ToString(),
            ["center"] = this.Center.ToString(),
            ["radius"] = this.Radius,
        };
        // Serializing and reading back turns the mutable JsonObject into the JsonElement that the
        // method returns.
        return JsonSerializer.Deserialize<JsonElement>(state);
    }

    public override void SetState(JsonElement state)
    {
        if (state.TryGetProperty("anchorColor", out var anchorElement))
        {
            var anchorText = anchorElement.GetString();
            // Empty or unparseable color text keeps the current AnchorColor instead of failing the
            // whole load.
            if (!string.IsNullOrEmpty(anchorText) && Avalonia.Media.Color.TryParse(anchorText, out var anchorColor))
            {
                this.AnchorColor = anchorColor;
            }
        }

        if (state.TryGetProperty("strokeColor", out var strokeElement))
        {
            var strokeText = strokeElement.GetString();
            if (!string.IsNullOrEmpty(strokeText) && Avalonia.Media.Color.TryParse(strokeText, out var strokeColor))
            {
                this.StrokeColor = strokeColor;
            }
        }

        if (state.TryGetProperty("center", out var centerElement))
        {
            var centerText = centerElement.GetString();
            if (!string.IsNullOrEmpty(centerText))
            {
                // Point.Parse throws on bad text; the empty catch keeps the previous center and
                // lets the radius still load.
                try
                {
                    this.Center = Avalonia.Point.Parse(centerText);
                }
                catch
                {
                }
            }
        }

        if (state.TryGetProperty("radius", out var radiusElement))
        {
            // A numeric radius such as 50 is used directly; the early return skips nothing only
            // because radius is the last key read.
            if (radiusElement.ValueKind == JsonValueKind.Number && radiusElement.TryGetInt32(out var radiusNumber))
            {
                this.Radius = radiusNumber;
                return;
            }

            // Otherwise the radius is read as text, so "50" also yields 50.
            var radiusText = radiusElement.GetString();
            if (!string.IsNullOrEmpty(radiusText) && int.TryParse(radiusText, out var parsedRadius))
            {
                this.Radius = parsedRadius;
            }
        }

    }

    protected override bool IsContentEqual(IAnnotation annotation)
    {
        // The cast throws InvalidCastException for any other annotation type, so callers must pass
        // a CircleAnnotation.
        var other = (CircleAnnotation)annotation;
        if (this.Center != other.Center || this.Radius != other.Radius)
        {
            return false;
        }

        return this.StrokeColor.Equals(other.StrokeColor) && this.AnchorColor.Equals(other.AnchorColor);
    }

    protected override int GetContentHashCode()
    {
        // Hashes exactly the four values IsContentEqual compares, so equal annotations get equal
        // hash codes.
        return HashCode.Combine(this.Center, this.Radius, this.StrokeColor, this.AnchorColor);
    }
}
