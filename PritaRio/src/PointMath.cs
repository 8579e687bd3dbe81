using System;
using Avalonia;

/// <summary>
/// Point helpers shared by the annotation tools: snapping to whole image pixels and measuring.
/// </summary>
internal static class PointMath
{
    /// <summary>
    /// Floors both coordinates to the pixel that contains the point, e.g. (10.7, 3.2) gives (10, 3).
    /// </summary>
    public static Point FloorPoint(Point point) => new(Math.Floor(point.X), Math.Floor(point.Y));

    /// <summary>
    /// Euclidean distance, e.g. (0,0) to (3,4) gives 5.
    /// </summary>
    public static double DistanceBetween(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
