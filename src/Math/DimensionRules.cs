/*
 * Normalises a DrawingSetup so its sizes sit on the grids the UI uses and its parts fit together.
 * Lengths snap to whole millimetres in [1, 100], and hole offsets snap to half-millimetre steps.
 * Sanitize snaps a copy first and then repairs ring thickness, bar proportions, mesh mode, inside
 * clearance and hole range in that order, because each later check reads values the earlier ones
 * set.
 */
using SpiralGraph.Models;

namespace SpiralGraph.Math;

/// <summary>Snapping and fit rules for the millimetre sizes that the steppers and the hole ruler show.</summary>
public static class DimensionRules
{
    public const double MinMm = 1.0;

    public const double MaxMm = 100.0;

    public const double HoleMinMm = 0.5;

    public const double HoleStepMm = 0.5;

    /// <summary>
    /// Rounds halves away from zero, so 2.5 becomes 3, while 0.4 becomes 0 and is then clamped up
    /// to 1.
    /// </summary>
    public static double SnapLength(double mm) => System.Math.Clamp(System.Math.Round(mm, MidpointRounding.AwayFromZero), MinMm, MaxMm);

    public static double SnapHole(double mm)
    {
        // Example: 3.3 / 0.5 = 6.6 rounds to 7, giving 3.5; 0.2 rounds to 0 and is clamped to 0.5.
        return System.Math.Clamp(System.Math.Round(mm / HoleStepMm, MidpointRounding.AwayFromZero) * HoleStepMm, HoleMinMm, MaxMm);
    }

    public static DrawingSetup Sanitize(DrawingSetup raw)
    {
        // Edits a copy, so the caller's setup is left unchanged.
        DrawingSetup s = raw.Clone();
        s.WheelDiameterMm = SnapLength(s.WheelDiameterMm);
        s.DonutInnerMm = SnapLength(s.DonutInnerMm);
        s.DonutOuterMm = SnapLength(s.DonutOuterMm);
        s.BarLengthMm = SnapLength(s.BarLengthMm);
        s.BarWidthMm = SnapLength(s.BarWidthMm);
        s.HoleDistanceMm = SnapHole(s.HoleDistanceMm);

        if (s.DonutOuterMm < s.DonutInnerMm + MinMm)
            s.DonutOuterMm = System.Math.Min(MaxMm, s.DonutInnerMm + MinMm);

        // Runs only when the raise above hit the 100 mm cap, and then lowers the inner edge
        // instead: inner 100 with outer 100 gives inner 99.
        if (s.DonutOuterMm < s.DonutInnerMm + MinMm)
            s.DonutInnerMm = System.Math.Max(MinMm, s.DonutOuterMm - MinMm);

        if (s.BarLengthMm < s.BarWidthMm)
            s.BarLengthMm = s.BarWidthMm;

        // A bar always meshes in Rack mode, and other shapes never do, so Rack on a ring or gear
        // falls back to Inside.
        if (s.Kind == FixedShapeKind.Bar)
            s.Mode = MeshMode.Rack;
        else if (s.Mode == MeshMode.Rack)
            s.Mode = MeshMode.Inside;

        if (s.Mode == MeshMode.Inside)
        {
            // An inside wheel needs 1 mm clearance. If the inner edge can't grow past 100 mm, the
            // wheel shrinks: inner 100 with wheel 100 gives wheel 99.
            double minInner = s.WheelDiameterMm + MinMm;
            if (s.DonutInnerMm < minInner)
            {
                if (minInner <= MaxMm)
                {
                    s.DonutInnerMm = minInner;
                    if (s.DonutOuterMm < s.DonutInnerMm + MinMm)
                        s.DonutOuterMm = System.Math.Min(MaxMm, s.DonutInnerMm + MinMm);
                }
                else
                {
                    s.WheelDiameterMm = System.Math.Max(MinMm, s.DonutInnerMm - MinMm);
                }
            }
        }

        double wheelRadius = s.WheelDiameterMm / 2.0;

        // Keeps the pen half a millimetre inside the rim: a 36 mm wheel has radius 18, so the
        // largest hole is 17.5.
        double maxHole = SnapHole(System.Math.Max(HoleMinMm, wheelRadius - HoleMinMm));
        if (wheelRadius <= HoleMinMm)
            maxHole = HoleMinMm;

        if (s.HoleDistanceMm > maxHole)
            s.HoleDistanceMm = maxHole;
        if (s.HoleDistanceMm < HoleMinMm)
            s.HoleDistanceMm = HoleMinMm;

        return s;
    }

    public static IReadOnlyList<double> HoleChips(double wheelDiameterMm)
    {
        double d = SnapLength(wheelDiameterMm);
        double r = d / 2.0;
        double maxH = SnapHole(System.Math.Max(HoleMinMm, r - HoleMinMm));
        // One chip per 8 mm of diameter, held between 4 and 10. Math.Round rounds halves to even,
        // so 36 mm gives 4.5, which becomes 4.
        int chipCount = (int)System.Math.Clamp(System.Math.Round(d / 8.0), 4.0, 10.0);

        // The sorted set drops duplicates created by snapping, so small wheels can return fewer
        // chips than chipCount.
        SortedSet<double> chips = new();
        if (chipCount <= 1)
        {
            chips.Add(maxH);
            return chips.ToList();
        }

        for (int i = 0; i < chipCount; i++)
        {
            double t = (double)i / (chipCount - 1);
            // Spreads the chips evenly from 0.5 to the largest hole before snapping: 17.5 with 4
            // chips gives 0.5, 6.0, 12.0 and 17.5.
            double raw = HoleMinMm + t * (maxH - HoleMinMm);
            chips.Add(SnapHole(raw));
        }

        return chips.ToList();
    }

    /// <summary>
    /// Truncates the snapped diameter and never returns fewer than 8, so a 5 mm wheel draws 8
    /// teeth.
    /// </summary>
    public static int VisualTeeth(double diameterMm) => System.Math.Max(8, (int)SnapLength(diameterMm));
}
