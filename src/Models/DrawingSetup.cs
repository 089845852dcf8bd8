/*
 * Mutable shape kind, mesh mode and millimetre sizes for one drawing, with defaults for a ring.
 * Clone copies every property so DimensionRules.Sanitize can edit a copy. SameGeometry returns
 * false for null, compares all fields exactly except the hole distance, and lets that differ by
 * under 1e-9 mm.
 */
namespace SpiralGraph.Models;

public sealed class DrawingSetup
{
    public FixedShapeKind Kind { get; set; } = FixedShapeKind.Ring;

    public MeshMode Mode { get; set; } = MeshMode.Inside;

    public double WheelDiameterMm { get; set; } = 36.0;

    public double DonutInnerMm { get; set; } = 80.0;

    public double DonutOuterMm { get; set; } = 96.0;

    /// <summary>Bar mode: rectangle length along rolling direction (mm).</summary>
    public double BarLengthMm { get; set; } = 80.0;

    /// <summary>Bar mode: rectangle width across rolling direction (mm).</summary>
    public double BarWidthMm { get; set; } = 12.0;

    /// <summary>
    /// Pen distance from the wheel centre; Sanitize keeps it from 0.5 mm up to half a millimetre
    /// inside the wheel radius.
    /// </summary>
    public double HoleDistanceMm { get; set; } = 12.0;

    public DrawingSetup Clone()
    {
        return new DrawingSetup
        {
            Kind = Kind,
            Mode = Mode,
            WheelDiameterMm = WheelDiameterMm,
            DonutInnerMm = DonutInnerMm,
            DonutOuterMm = DonutOuterMm,
            BarLengthMm = BarLengthMm,
            BarWidthMm = BarWidthMm,
            HoleDistanceMm = HoleDistanceMm,
        };
    }

    public bool SameGeometry(DrawingSetup? other)
    {
        return other is not null
               && Kind == other.Kind
               && Mode == other.Mode
               && WheelDiameterMm == other.WheelDiameterMm
               && DonutInnerMm == other.DonutInnerMm
               && DonutOuterMm == other.DonutOuterMm
               && BarLengthMm == other.BarLengthMm
               && BarWidthMm == other.BarWidthMm
               && System.Math.Abs(HoleDistanceMm - other.HoleDistanceMm) < 1e-9;
    }
}
