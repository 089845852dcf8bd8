/*
 * Gives pen positions for a wheel of radius r rolling on a fixed gear of radius R, inside or
 * outside it, or along a straight or stadium-shaped bar, with the pen d from the wheel centre. The
 * trochoid functions give the pen for a rolling angle θ or road length s. The RollingCenter and
 * RollingSpin functions give the wheel's centre and turn at the same θ. Tooth-count helpers give
 * orbits to close the curve and its lobe count, and StadiumAround returns a whole RollingPose.
 */
using System.Numerics;

namespace SpiralGraph.Math;

/// <summary>
/// Wheel rolling around a fixed gear, inside, outside or along a bar.
/// </summary>
public static class SpiroMath
{
    /// <summary>
    /// The wheel turns at k = (R − r)/r against the orbit; the negated y makes it turn backward.
    /// With R=40, r=18, d=12 and θ=0 the pen is at (34, 0).
    /// </summary>
    public static Vector2 Hypotrochoid(double R, double r, double d, double theta)
    {
        double diff = R - r;
        double k = diff / r;
        double x = diff * System.Math.Cos(theta) + d * System.Math.Cos(k * theta);
        double y = diff * System.Math.Sin(theta) - d * System.Math.Sin(k * theta);
        return new Vector2((float)x, (float)y);
    }

    public static Vector2 Epitrochoid(double R, double r, double d, double theta)
    {
        // Outside, the centre sits R + r out and the wheel turns at (R + r)/r; with R=40, r=18,
        // d=12 and θ=0 the pen is at (46, 0).
        double sum = R + r;
        double k = sum / r;
        double x = sum * System.Math.Cos(theta) - d * System.Math.Cos(k * theta);
        double y = sum * System.Math.Sin(theta) - d * System.Math.Sin(k * theta);
        return new Vector2((float)x, (float)y);
    }

    /// <summary>Straight bar: the wheel starts beside the long edge; s is arc length along the road and θ = s/r.</summary>
    public static Vector2 RackTrochoid(double r, double d, double s)
    {
        double k = s / r;
        double x = s - d * System.Math.Sin(k);
        // The centre rides at height r above y = 0, so at s = 0 the pen is at (0, r − d), straight
        // below the centre.
        double y = r - d * System.Math.Cos(k);
        return new Vector2((float)x, (float)y);
    }

    public static Vector2 RollingCenterInside(double R, double r, double theta)
    {
        double k = R - r;
        return new Vector2((float)(k * System.Math.Cos(theta)), (float)(k * System.Math.Sin(theta)));
    }

    public static Vector2 RollingCenterOutside(double R, double r, double theta)
    {
        double k = R + r;
        return new Vector2((float)(k * System.Math.Cos(theta)), (float)(k * System.Math.Sin(theta)));
    }

    /// <summary>
    /// Negative because a wheel rolling inside turns against its orbit, which matches the sign flip
    /// in Hypotrochoid.
    /// </summary>
    public static double RollingSpinInside(double R, double r, double theta) => -((R - r) / r) * theta;

    public static double RollingSpinOutside(double R, double r, double theta) => ((R + r) / r) * theta;

    /// <summary>Bar road: θ = s/r, wheel spin = -(s/r) = -θ.</summary>
    public static double RollingSpinRack(double r, double s) => -(s / r);

    public static int ClosureOrbitsInside(int fixedTeeth, int rollingTeeth)
    {
        // For 96 and 36 teeth, gcd(60, 36) = 12, so the curve closes after 36 / 12 = 3 orbits.
        int n = NumberTheory.Gcd(System.Math.Abs(fixedTeeth - rollingTeeth), rollingTeeth);
        return System.Math.Max(1, rollingTeeth / n);
    }

    public static int LobeCountInside(int fixedTeeth, int rollingTeeth)
    {
        int diff = System.Math.Abs(fixedTeeth - rollingTeeth);
        int g = NumberTheory.Gcd(diff, rollingTeeth);
        // The same gears give 60 / 12 = 5 lobes; equal tooth counts give 0, which is raised to 1.
        return System.Math.Max(1, diff / g);
    }

    public static int ClosureOrbitsOutside(int fixedTeeth, int rollingTeeth)
    {
        // For 96 and 36 teeth, gcd(132, 36) = 12, giving 3 orbits here and 11 lobes below.
        int n = NumberTheory.Gcd(fixedTeeth + rollingTeeth, rollingTeeth);
        return System.Math.Max(1, rollingTeeth / n);
    }

    public static int LobeCountOutside(int fixedTeeth, int rollingTeeth)
    {
        int sum = fixedTeeth + rollingTeeth;
        int g = NumberTheory.Gcd(sum, rollingTeeth);
        return System.Math.Max(1, sum / g);
    }

    public static double TotalThetaInside(int fixedTeeth, int rollingTeeth)
    {
        int orbits = ClosureOrbitsInside(fixedTeeth, rollingTeeth);
        // One turn of τ = 2π per orbit, so 3 orbits sweep 6π.
        return System.Math.Tau * orbits;
    }

    public static double TotalThetaOutside(int fixedTeeth, int rollingTeeth)
    {
        int orbits = ClosureOrbitsOutside(fixedTeeth, rollingTeeth);
        return System.Math.Tau * orbits;
    }

    public static double PitchRadius(int teeth, double module) => teeth * module / 2.0;

    public static double MaxRadiusInside(double R, double r, double d)
    {
        double span = System.Math.Abs(R - r);
        return span + d;
    }

    public static double MaxRadiusOutside(double R, double r, double d)
    {
        return R + r + d;
    }

    /// <summary>Perimeter of the stadium pen track (rounded-rect center line).</summary>
    public static double StadiumPerimeter(double length, double width)
    {
        // Length is raised to at least width, so a bar wider than it is long becomes a circle with
        // perimeter π·width.
        length = System.Math.Max(length, width);
        width = System.Math.Max(width, 0.000000001);
        double flat = length - width;
        return 2 * flat + System.Math.PI * width;
    }

    /// <summary>Distance from a screen/model point to the stadium centerline (smallest when on the track).</summary>
    public static double DistanceToStadium(double length, double width, Vector2 p)
    {
        length = System.Math.Max(length, width);
        width = System.Math.Max(width, 0.000000001);
        double radius = width * 0.5;
        double flat = length - width;
        float halfFlat = (float)(flat * 0.5);
        // Nearest point on the spine, an x-axis segment of length (length − width) centred on the
        // origin. With length 80 and width 12 it spans −34 to 34, and (0, 6) gives |6 − 6| = 0.
        Vector2 seg = new(System.Math.Clamp(p.X, -halfFlat, halfFlat), 0f);
        return System.Math.Abs(Vector2.Distance(p, seg) - radius);
    }

    public static RollingPose StadiumAround(double length, double width, double r, double d, double s)
    {
        length = System.Math.Max(length, width);
        width = System.Math.Max(width, 0.000000001);
        r = System.Math.Max(r, 0.000000001);

        double radius = width * 0.5;
        double flat = length - width;
        double semi = System.Math.PI * radius;
        double perimeter = 2 * flat + 2 * semi;
        // Wrap folds any s, even a negative one, onto one lap. The lap runs along the lower
        // straight at y = −radius, then the right half-circle, the upper straight and the left
        // half-circle.
        s = Wrap(s, perimeter);

        double cx;
        double cy;
        double nx;
        double ny;
        double travelAngle;

        if (s < flat)
        {
            double u = s;
            cx = -flat * 0.5 + u;
            cy = -radius;
            nx = 0d;
            ny = -1d;
            travelAngle = 0d;
        }
        else if (s < flat + semi)
        {
            double u = s - flat;
            // On the right cap the angle climbs from −π/2 to π/2 as u runs over π·radius, and (nx,
            // ny) is the outward normal.
            double a = -System.Math.PI / 2.0 + (radius > 0 ? u / radius : 0.0);
            double hx = flat * 0.5;
            nx = System.Math.Cos(a);
            ny = System.Math.Sin(a);
            cx = hx + radius * nx;
            cy = radius * ny;
            travelAngle = a + System.Math.PI / 2.0;
        }
        else if (s < 2 * flat + semi)
        {
            double u = s - (flat + semi);
            cx = flat * 0.5 - u;
            cy = radius;
            nx = 0d;
            ny = 1d;
            travelAngle = System.Math.PI;
        }
        else
        {
            double u = s - (2 * flat + semi);
            double a = System.Math.PI / 2.0 + (radius > 0 ? u / radius : 0.0);
            double hx = -flat * 0.5;
            nx = System.Math.Cos(a);
            ny = System.Math.Sin(a);
            cx = hx + radius * nx;
            cy = radius * ny;
            travelAngle = a + System.Math.PI / 2.0;
        }

        // Puts the centre r out along the normal, so the wheel runs around the outside of the
        // track.
        Vector2 center = new((float)(cx + r * nx), (float)(cy + r * ny));
        Vector2 contact = new((float)cx, (float)cy);
        // Spin is the travel direction plus the angle rolled so far, so the wheel turns the way it
        // rolls and the point touching the bar stands still. The pen lies d along (−sin, cos) of
        // that spin.
        double spin = travelAngle + (s / r);
        Vector2 pen = new(
            (float)(center.X + d * -System.Math.Sin(spin)),
            (float)(center.Y + d * System.Math.Cos(spin)));

        return new RollingPose(center, pen, contact, spin);
    }

    public static double Wrap(double value, double period)
    {
        // A period at or below 1e-12 returns 0 instead of taking a remainder.
        if (period <= 1e-12)
            return 0;
        // C# % keeps the dividend's sign, so −1 % 10 is −1, and adding the period gives 9.
        double t = value % period;
        if (t < 0)
            t += period;
        return t;
    }
}

/// <summary>Rigid wheel pen at a millimeter offset from the wheel center.</summary>
public readonly struct RollingPose
{
    public RollingPose(Vector2 center, Vector2 pen, Vector2 contact, double spin)
    {
        Center = center;
        Pen = pen;
        Contact = contact;
        Spin = spin;
    }

    public Vector2 Center { get; }

    public Vector2 Pen { get; }

    /// <summary>Instantaneous point of the wheel touching the fixed rim (tangency point).</summary>
    public Vector2 Contact { get; }

    public double Spin { get; }
}
