using SkiaSharp;

namespace SpiralGraph.Models;

/// <summary>One continuous inked trail (not a loop closure).</summary>
public sealed class InkStroke
{
    public InkStroke(SKColor color)
    {
        Color = color;
        // Starts with room for 1024 points, so typical trails grow without early reallocation.
        Points = new List<InkPoint>(1024);
    }

    public SKColor Color { get; }

    public List<InkPoint> Points { get; }
}
