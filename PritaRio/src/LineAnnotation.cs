/*
 * An annotation made of two end points and a vertex, plus stroke and anchor colors. Its state is
 * saved to and restored from a JSON object whose values are all strings. GetState writes each
 * color and point with ToString, and SetState reads back whichever of the same keys are present.
 * Equality and hashing use the same five values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Media;

internal sealed partial class LineAnnotation : AnnotationBase
{
    /// <summary>
    /// Defaults put the vertex at (100,100). P1 differs from it only in y, and P2 only in x, each
    /// by 50.
    /// </summary>
    [ObservableProperty]
    public Point p1 = new Point(100, 50);

    [ObservableProperty]
    public Point p2 = new Point(150, 100);

    [ObservableProperty]
    public Point vertex = new Point(100, 100);

    public LineAnnotation()
    {
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628549626));
    }

    public override string AnnotationType => EmbeddedStrings.Lookup(-628549594);

    /// <summary>
    /// Builds a JsonObject of string values and converts it to a JsonElement through
    /// JsonSerializer. Points are stored in their ToString form, which Point.Parse in SetState
    /// reads back.
    /// </summary>
    public override JsonElement GetState()
    {
        return JsonSerializer.Deserialize<JsonElement>(new JsonObject
        {
            [EmbeddedStrings.Lookup(-628549590)] = AnchorColor.ToString(),
            [EmbeddedStrings.Lookup(-628549544)] = StrokeColor.ToString(),
            [EmbeddedStrings.Lookup(-628549559)] = P1.ToString(),
            [EmbeddedStrings.Lookup(-628549506)] = P2.ToString(),
            [EmbeddedStrings.Lookup(-628549529)] = Vertex.ToString()
        });
    }

    /// <summary>
    /// Each key is optional and handled on its own. A missing key, a null or empty string, or a
    /// value that fails to parse leaves that property unchanged, while the other properties are
    /// still applied. GetString throws when a value is neither a JSON string nor null, and that
    /// exception is not caught here.
    /// </summary>
    public override void SetState(JsonElement pProperties)
    {
        if (pProperties.TryGetProperty(EmbeddedStrings.Lookup(-628549590), out var anchorColor))
        {
            string? value = anchorColor.GetString();
            if (!string.IsNullOrEmpty(value) && Avalonia.Media.Color.TryParse(value, out var color))
            {
                AnchorColor = color;
            }
        }

        if (pProperties.TryGetProperty(EmbeddedStrings.Lookup(-628549544), out var strokeColor))
        {
            string? value = strokeColor.GetString();
            if (!string.IsNullOrEmpty(value) && Avalonia.Media.Color.TryParse(value, out var color))
            {
                StrokeColor = color;
            }
        }

        if (pProperties.TryGetProperty(EmbeddedStrings.Lookup(-628549559), out var p1))
        {
            string? value = p1.GetString();
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    P1 = Point.Parse(value);
                }
                catch
                {
                    // skip invalid point
                }
            }
        }

        if (pProperties.TryGetProperty(EmbeddedStrings.Lookup(-628549506), out var p2))
        {
            string? value = p2.GetString();
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    P2 = Point.Parse(value);
                }
                catch
                {
                    // skip invalid point
                }
            }
        }

        if (pProperties.TryGetProperty(EmbeddedStrings.Lookup(-628549529), out var vertex))
        {
            string? value = vertex.GetString();
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    Vertex = Point.Parse(value);
                }
                catch
                {
                    // skip invalid point
                }
            }
        }
    }

    /// <summary>
    /// Casts without checking, so pObject must already be a LineAnnotation; any other type throws
    /// InvalidCastException.
    /// </summary>
    protected override bool IsContentEqual(IAnnotation pObject)
    {
        var other = (LineAnnotation)pObject;
        return P1 == other.P1 &&
               Vertex == other.Vertex &&
               P2 == other.P2 &&
               StrokeColor.Equals(other.StrokeColor) &&
               AnchorColor.Equals(other.AnchorColor);
    }

    /// <summary>
    /// Hashes the same five values that IsContentEqual compares, so equal annotations get equal
    /// hashes.
    /// </summary>
    protected override int GetContentHashCode()
    {
        return HashCode.Combine(P1, Vertex, P2, StrokeColor, AnchorColor);
    }
}
