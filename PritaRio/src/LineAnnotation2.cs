/*
 * Saves and restores a two-point line annotation as JSON and compares lines by content. GetState
 * writes both colors and both points as strings, and SetState reads each one back separately, so a
 * state missing some keys still applies the rest.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// Straight line annotation between a start and an end point; the line tool measures its length.
/// </summary>
internal sealed partial class LineAnnotation2 : AnnotationBase
{
    [ObservableProperty]
    public partial Point StartPoint { get; set; }

    [ObservableProperty]
    public partial Point EndPoint { get; set; }

    public override string AnnotationType => "line";

    /// <summary>
    /// Colors and points are stored as their ToString text so SetState can parse them back.
    /// </summary>
    public override JsonElement GetState() => JsonSerializer.Deserialize<JsonElement>(new JsonObject
    {
        [nameof(AnchorColor)] = AnchorColor.ToString(),
        [nameof(StrokeColor)] = StrokeColor.ToString(),
        [nameof(StartPoint)] = StartPoint.ToString(),
        [nameof(EndPoint)] = EndPoint.ToString(),
    });

    /// <summary>
    /// A missing or unparsable value leaves that property unchanged.
    /// </summary>
    public override void SetState(JsonElement state)
    {
        // A JSON null becomes an empty string, which fails to parse, so the color stays as it was.
        if (state.TryGetProperty(nameof(AnchorColor), out var anchor) && Avalonia.Media.Color.TryParse(anchor.GetString() ?? string.Empty, out var anchorColor))
            AnchorColor = anchorColor;
        if (state.TryGetProperty(nameof(StrokeColor), out var stroke) && Avalonia.Media.Color.TryParse(stroke.GetString() ?? string.Empty, out var strokeColor))
            StrokeColor = strokeColor;
        if (state.TryGetProperty(nameof(StartPoint), out var start) && TryParsePoint(start.GetString(), out var startPoint))
            StartPoint = startPoint;
        if (state.TryGetProperty(nameof(EndPoint), out var end) && TryParsePoint(end.GetString(), out var endPoint))
            EndPoint = endPoint;
    }

    private static bool TryParsePoint(string? text, out Point point)
    {
        point = default;
        // Null or empty text is rejected before parsing, so a missing or null point keeps the
        // current value.
        if (string.IsNullOrEmpty(text)) return false;
        try
        {
            // Only a FormatException is turned into false; any other exception from Parse reaches
            // SetState's caller.
            point = Point.Parse(text);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    protected override bool IsContentEqual(IAnnotation other)
    {
        // The cast throws InvalidCastException if other is not a LineAnnotation2.
        var line = (LineAnnotation2)other;
        return StartPoint == line.StartPoint && EndPoint == line.EndPoint && StrokeColor.Equals(line.StrokeColor) && AnchorColor.Equals(line.AnchorColor);
    }

    /// <summary>
    /// Hashes the same four values compared in IsContentEqual, so lines with equal content get
    /// equal hashes.
    /// </summary>
    protected override int GetContentHashCode() => HashCode.Combine(StartPoint, EndPoint, StrokeColor, AnchorColor);
}
