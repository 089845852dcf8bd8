/*
 * Immutable sample of an inked trail: its position, its colour and the theta value it was drawn
 * at.
 */
using System.Numerics;
using SkiaSharp;

namespace SpiralGraph.Models;

public readonly struct InkPoint
{
    public InkPoint(Vector2 position, SKColor color, double theta)
    {
        Position = position;
        Color = color;
        Theta = theta;
    }

    public Vector2 Position { get; }

    public SKColor Color { get; }

    public double Theta { get; }
}
