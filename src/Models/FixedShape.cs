/*
 * Describes a fixed piece the wheel rolls against: its name, kind, tooth count and which mesh
 * modes it allows, with Rack off unless asked for. The enums list the shape kinds and the three
 * ways a wheel can mesh, and ToString returns the name for lists.
 */
namespace SpiralGraph.Models;

public sealed class FixedShape
{
    public FixedShape(string name, FixedShapeKind kind, int teeth, bool supportsInside, bool supportsOutside, bool supportsRack = false)
    {
        Name = name;
        Kind = kind;
        Teeth = teeth;
        SupportsInside = supportsInside;
        SupportsOutside = supportsOutside;
        SupportsRack = supportsRack;
    }

    public string Name { get; }

    public FixedShapeKind Kind { get; }

    public int Teeth { get; }

    public bool SupportsInside { get; }

    public bool SupportsOutside { get; }

    public bool SupportsRack { get; }

    public override string ToString() => Name;
}

public enum FixedShapeKind
{
    Ring,
    Gear,
    Bar,
}

public enum MeshMode
{
    Inside,
    Outside,
    /// <summary>Stadium pen track only (bar shape).</summary>
    Rack,
}
