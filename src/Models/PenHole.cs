/*
 * Labelled pen hole whose offset is a fraction of the pitch radius, clamped to 0.02–0.98; 0.5 on
 * radius 18 gives 9.
 */
namespace SpiralGraph.Models;

public sealed class PenHole
{
    public PenHole(string label, double offsetFraction)
    {
        Label = label;
        OffsetFraction = System.Math.Clamp(offsetFraction, 0.02, 0.98);
    }

    public string Label { get; }

    public double OffsetFraction { get; }

    public double Offset(double pitchRadius) => OffsetFraction * pitchRadius;

    public override string ToString() => Label;
}
