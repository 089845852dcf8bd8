/*
 * A rolling wheel with teeth, a name and pen holes; ToString shows the tooth count, as in
 * "36-tooth wheel", not the name.
 */
namespace SpiralGraph.Models;

public sealed class RollingGear
{
    public RollingGear(int teeth, string name, IReadOnlyList<PenHole> holes)
    {
        Teeth = teeth;
        Name = name;
        Holes = holes;
    }

    public int Teeth { get; }

    public string Name { get; }

    public IReadOnlyList<PenHole> Holes { get; }

    public override string ToString() => $"{Teeth}-tooth wheel";
}
