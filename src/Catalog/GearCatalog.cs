/*
 * Holds two fixed palettes of named RGB colours, one for ink and one for paper, as read-only lists
 * built once in static initializers. Each entry is an SKColorChoice that keeps its name and three
 * byte channels and converts to a SkiaSharp SKColor when asked. Its ToString returns the name, so
 * a list control bound to these lists shows the names.
 */
using SkiaSharp;
using SpiralGraph.Math;
using SpiralGraph.Models;

namespace SpiralGraph.Catalog;

public static class GearCatalog
{
    public static IReadOnlyList<SKColorChoice> InkColors { get; } =
    [
        new("Red", 237, 10, 63),
        new("Red-Orange", 255, 104, 31),
        new("Orange", 255, 136, 51),
        new("Yellow-Orange", 255, 174, 66),
        new("Yellow", 251, 232, 112),
        new("Yellow-Green", 197, 225, 122),
        new("Green", 1, 166, 56),
        new("Blue-Green", 0, 149, 183),
        new("Blue", 0, 102, 255),
        new("Blue-Violet", 100, 86, 183),
        new("Violet", 131, 89, 163),
        new("Red-Violet", 187, 51, 133),
        new("Carnation Pink", 255, 166, 201),
        new("Brown", 175, 89, 62),
        new("Apricot", 253, 213, 177),
        new("White", 255, 255, 255),
        new("Gray", 139, 134, 128),
        new("Black", 0, 0, 0),
        new("Navy", 0, 0, 128),
        new("Cerulean", 2, 164, 211),
        new("Indigo", 79, 105, 198),
        new("Scarlet", 253, 14, 53),
        new("Dandelion", 254, 216, 93),
        new("Forest Green", 95, 167, 119),
    ];

    /// <summary>
    /// Several paper entries reuse ink names with different channel values, so look entries up by
    /// list or object rather than by name.
    /// </summary>
    public static IReadOnlyList<SKColorChoice> PaperColors { get; } =
    [
        new("Black", 18, 18, 18),
        new("White", 255, 255, 255),
        new("Tan", 232, 213, 183),
        new("Navy", 10, 22, 46),
        new("Green", 27, 77, 62),
        new("Red", 107, 28, 35),
        new("Yellow", 245, 230, 168),
        new("Pink", 245, 198, 208),
    ];
}

public sealed class SKColorChoice
{
    public SKColorChoice(string name, byte r, byte g, byte b)
    {
        Name = name;
        R = r;
        G = g;
        B = b;
    }

    public string Name { get; }

    public byte R { get; }

    public byte G { get; }

    public byte B { get; }

    /// <summary>
    /// The three-argument SKColor constructor gives a fully opaque colour.
    /// </summary>
    public SKColor ToSkColor() => new(R, G, B);

    public override string ToString() => Name;
}
