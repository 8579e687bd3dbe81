/*
 * Stores an ordered list of points with a stroke color and an anchor color, and converts them to
 * and from a JSON object so the annotation's state can be saved and restored. GetState writes the
 * two colors under their property names and the points as strings under "points", and SetState
 * reads that same shape back. IsContentEqual and GetContentHashCode both compare the same content:
 * the two colors and the points in order.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using FluentResults;
using Magick = ImageMagick;

internal sealed partial class ColorPointAnnotation : AnnotationBase
{
    [ObservableProperty]
    public partial List<Point> Points { get; set; } = [];

    public ColorPointAnnotation()
    {
        Title = LocalizationManager.GetDefaultInstance().Translate("colorimetry.transform.dc.title");
    }

    public override string AnnotationType => DeviceCalibrationTransform.ProcessMetadata.AnnotationType;

    public override JsonElement GetState()
    {
        var pointsArray = new JsonArray();
        foreach (var coordinate in this.Points)
        {
            pointsArray.Add(coordinate.ToString());
        }

        // Each value is stored as its ToString text, which SetState later passes to Color.TryParse
        // and Point.Parse.
        var rootObject = new JsonObject
        {
            [nameof(this.AnchorColor)] = this.AnchorColor.ToString(),
            [nameof(this.StrokeColor)] = this.StrokeColor.ToString(),

            ["points"] = pointsArray,
        };

        // Converts the node into a JsonElement by sending it through the serializer and reading it
        // back.
        return JsonSerializer.Deserialize<JsonElement>(rootObject);
    }

    public override void SetState(JsonElement parameters)
    {
        // A missing, empty or unparseable color leaves the current value unchanged.
        if (parameters.TryGetProperty(nameof(StrokeColor), out var jsColorStroke))
        {
            var colorString = jsColorStroke.GetString();
            if (!string.IsNullOrEmpty(colorString) && Color.TryParse(colorString, out var color))
            {
                StrokeColor = color;
            }
        }

        if (parameters.TryGetProperty(nameof(AnchorColor), out var jsColorAnchor))
        {
            var colorString = jsColorAnchor.GetString();
            if (!string.IsNullOrEmpty(colorString) && Color.TryParse(colorString, out var color))
            {
                AnchorColor = color;
            }
        }

        if (parameters.TryGetProperty("points", out var jsPointsArray) &&
            jsPointsArray.ValueKind == JsonValueKind.Array)
        {
            // Points is assigned only after every entry parses, so one bad entry, caught below,
            // leaves the old list in place; empty strings are skipped.
            try
            {
                var pointsToAdd = new List<Point>();
                foreach (var jsPoint in jsPointsArray.EnumerateArray())
                {
                    var pointString = jsPoint.GetString();
                    if (!string.IsNullOrEmpty(pointString))
                    {
                        pointsToAdd.Add(Point.Parse(pointString));
                    }
                }

                Points = pointsToAdd;
            }
            catch
            {
                // ignored
            }
        }
    }

    protected override bool IsContentEqual(IAnnotation other)
    {
        var otherCasted = (ColorPointAnnotation)other;
        if (!this.StrokeColor.Equals(otherCasted.StrokeColor) ||
            !this.AnchorColor.Equals(otherCasted.AnchorColor) ||
            this.Points.Count != otherCasted.Points.Count)
        {
            return false;
        }

        // Order counts: a list of (1,2) then (3,4) is not equal to a list of (3,4) then (1,2).
        for (var i = 0; i < this.Points.Count; i++)
        {
            if (Points[i] != otherCasted.Points[i])
            {
                return false;
            }
        }

        return true;
    }

    protected override int GetContentHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(this.StrokeColor);
        hashCode.Add(this.AnchorColor);
        // Points are hashed in order, matching the index-by-index comparison, so equal annotations
        // get equal hashes.
        foreach (Point point in this.Points)
        {
            hashCode.Add(point);
        }

        return hashCode.ToHashCode();
    }
}
