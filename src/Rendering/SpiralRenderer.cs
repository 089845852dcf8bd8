/*
 * Renders one frame of a spirograph-style toy with SkiaSharp. Draw first fits the model into the
 * canvas using a scale taken from ComputeViewExtent. It then draws the paper, and, in a frame
 * shifted to the fixed piece's origin, the optional ghost curve and the ink strokes. After that it
 * draws the fixed ring, gear or bar, the rolling wheel with its holes and contact dot, the pen,
 * and finally a progress bar in pixel space. Paints are built once and have their color and stroke
 * width changed inside the draw methods, so an instance must not be drawn from two threads at
 * once. The ghost curve is cached and rebuilt only when the pose's geometry changes; after
 * Dispose, Draw does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using SkiaSharp;
using SpiralGraph.Math;
using SpiralGraph.Models;
using SpiralGraph.Simulation;

namespace SpiralGraph.Rendering;

/// <summary>
/// Spirograph-style renderer with geometry aligned to <see cref="GearPose"/> / <see cref="SpiroMath"/>:
/// a single circle surrounds or sits inside the donut (ring); the rolling inner gear carries teeth
/// and holes at its pitch circle for drawing the actual curve.
/// </summary>
public sealed class SpiralRenderer : IDisposable
{
    /// <summary>
    /// Several of these paints (fill, stroke, tooth, accent, pen) are shared by more than one draw
    /// method, and each method sets Color and StrokeWidth right before it uses them.
    /// </summary>
    SKPaint _paperPaint;
    SKPaint _gridPaint;
    SKPaint _inkPaint;
    SKPaint _gearFillPaint;
    SKPaint _gearStrokePaint;
    SKPaint _toothPaint;
    SKPaint _holePaint;
    SKPaint _holeRimPaint;
    SKPaint _penPaint;
    SKPaint _penGlowPaint;
    SKPaint _shadowPaint;
    SKPaint _textPaint;
    SKPaint _accentPaint;
    bool _disposed;
    /// <summary>
    /// When false, Draw skips the ghost curve, but the cached path is kept until InvalidateCaches
    /// or Dispose.
    /// </summary>
    public bool ShowGhostPreview { get; set; } = true;

    /// <summary>
    /// Fills the whole canvas, the HUD strip included, and the paper that <see cref="DrawPaper"/> paints,
    /// so the board reads as one surface. Defaults to the Tan paper.
    /// </summary>
    public SKColor PaperColor { get; set; } = new(0xE8, 0xD5, 0xB7);
    /// <summary>
    /// Every paint is allocated here, so a frame only allocates paths.
    /// </summary>
    public SpiralRenderer()
    {
        _paperPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = new SKColor(244, 241, 222) // replaced by PaperColor on every Draw
        };
        _gridPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            Color = new SKColor(201, 194, 168, 85) // faint grid line
        };
        // Color and width are set per stroke and per frame in DrawInk; round caps and joins hide
        // the corners of the polylines.
        _inkPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2.2f,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };
        _gearFillPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        _gearStrokePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f };
        _toothPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        _holePaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = new SKColor(26, 26, 26, 64)
        };
        _holeRimPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.2f,
            Color = new SKColor(255, 255, 255, 144)
        };
        _penPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        _penGlowPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        _shadowPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = new SKColor(0, 0, 0, 40)
        };
        _textPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = new SKColor(232, 241, 248, 192)
        };
        _hudFont = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal), 14f, 1f, 0f);
        _accentPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.2f,
            Color = new SKColor(230, 57, 70, 128) // red accent at half alpha
        };
        // The foreground color is taken from the pose's ink color on each frame in DrawHud.
        _hudBarBg = new SKPaint { Color = new SKColor(42, 64, 85, 192), IsAntialias = true };
        _hudBarFg = new SKPaint { IsAntialias = true };
        // The stroke width is set on each frame by DrawGhostPattern to follow the zoom.
        _ghostStroke = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = new SKColor(42, 64, 85, 56)
        };
    }

    /// <summary>Disposes cached ghost path.</summary>
    public void InvalidateCaches()
    {
        // A null path makes EnsureGhostPath treat the cache as stale, so the next Draw rebuilds
        // the curve.
        _ghostPath?.Dispose();
        _ghostPath = null;
    }

    /// <summary>
    /// Order matters: later layers cover earlier ones, and the HUD is drawn only after every
    /// transform has been undone.
    /// </summary>
    public void Draw(SKCanvas canvas, SKImageInfo info, IReadOnlyList<InkStroke> strokes, GearPose pose, float timeSeconds)
    {
        if (_disposed)
            return;
        // An empty or one-pixel surface gets nothing, not even the clear.
        if (info.Width <= 1 || info.Height <= 1)
            return;

        // Clearing covers the whole surface, the HUD strip below the view included.
        canvas.Clear(PaperColor);
        if (_paperPaint != null)
            _paperPaint.Color = PaperColor;

        // The extent is a radius in model units that must stay visible around the centre.
        double extent = ComputeViewExtent(pose);
        float margin = 12f;
        float viewW = MathF.Max(1f, info.Width - 2 * margin);
        // 22 pixels are reserved at the bottom for the HUD progress bar.
        float viewH = MathF.Max(1f, info.Height - 2 * margin - 22f);
        // 2.05 is the diameter plus 2.5% padding per side. For example, an 800x600 canvas gives
        // viewW 776 and viewH 554; with an extent of 100 the scale is 554/205, about 2.70 pixels
        // per unit.
        float scale = MathF.Min(viewW, viewH) / (float)(extent * 2.05);
        // Extreme extents cannot shrink the model below 0.25 or blow it up past 40 pixels per
        // unit.
        scale = System.Math.Clamp(scale, 0.25f, 40f);

        float cx = info.Width * 0.5f;
        // The model is centred in the area above the HUD strip rather than in the whole canvas.
        float cy = margin + viewH * 0.5f;

        // The view is anchored at the model's middle, not at the fixed piece's origin, so moving
        // that origin moves the piece, the wheel and the ink across the paper.
        Vector2 paperAnchor = Vector2.Zero;
        // This outer Save is balanced by the Restore before DrawHud, so the HUD uses plain pixel
        // coordinates.
        canvas.Save();
        canvas.Translate(cx, cy);
        canvas.Scale(scale, scale);
        canvas.Translate(-paperAnchor.X, -paperAnchor.Y);

        // The paper goes down first, so everything else lies on top of it.
        DrawPaper(canvas, paperAnchor, extent);

        // The ghost curve and the ink points are drawn relative to FixedOrigin, while the fixed
        // piece, wheel and pen below carry world positions, so only the first two are drawn in
        // this shifted frame.
        canvas.Save();
        canvas.Translate(pose.FixedOrigin.X, pose.FixedOrigin.Y);
        if (ShowGhostPreview)
            DrawGhostPattern(canvas, pose, scale);
        DrawInk(canvas, strokes, scale);
        canvas.Restore();

        // The pieces are drawn after the ink so they cover it, and the pen comes last so it stays
        // visible.
        DrawFixedPiece(canvas, pose, timeSeconds);
        DrawRollingGear(canvas, pose, timeSeconds);
        DrawPen(canvas, pose, timeSeconds, scale);

        canvas.Restore();

        DrawHud(canvas, info, pose, scale);
    }

    /// <summary>
    /// Returns the largest distance that must fit on screen. For a bar of 120x30 with wheel 10 and
    /// pen 6: sqrt(60²+15²) ≈ 61.85, plus 22, plus 6, gives about 89.85.
    /// </summary>
    static double ComputeViewExtent(GearPose pose)
    {
        double rigid;
        // The same Bar-or-Rack test picks the stadium geometry in EnsureGhostPath and
        // DrawMeshContact.
        if (pose.FixedKind == FixedShapeKind.Bar || pose.Mode == MeshMode.Rack)
        {
            double halfL = pose.BarLength * 0.5;
            double halfW = pose.BarWidth * 0.5;
            rigid = System.Math.Sqrt(halfL * halfL + halfW * halfW) + pose.WheelRadius * 2.2 + pose.PenOffset;
        }
        else if (pose.Mode == MeshMode.Outside)
        {
            rigid = pose.DonutOuterRadius + pose.WheelRadius * 2.2 + pose.PenOffset;
        }
        else
        {
            // For Inside mode the wheel stays within the ring, so only a small 0.4-radius margin
            // is added.
            rigid = System.Math.Max(pose.DonutOuterRadius, pose.DonutInnerRadius) + pose.WheelRadius * 0.4;
        }

        // The live pen position and the outer ring plus 8 units are checked in every mode, so the
        // current pen never lands off screen.
        float penDist = Vector2.Distance(pose.PenWorld, pose.FixedOrigin);
        double fromPen = penDist + pose.WheelRadius;
        double outerR = pose.DonutOuterRadius + pose.WheelRadius + 8;

        return System.Math.Max(rigid, System.Math.Max(fromPen, outerR));
    }

    void DrawPaper(SKCanvas canvas, Vector2 origin, double extent)
    {
        // A half-size of 1.25 extents is larger than the 1.025 extents visible along the tighter
        // axis at an unclamped scale, so the paper's rounded edge falls outside the view there.
        float half = (float)(extent * 1.25);
        var rect = new SKRect(origin.X - half, origin.Y - half, origin.X + half, origin.Y + half);
        canvas.DrawRoundRect(rect, 8f, 8f, _paperPaint);
    }
    void DrawGhostPattern(SKCanvas canvas, GearPose pose, float scale)
    {
        // A zero or negative parameter range has no curve to preview.
        if (pose.TotalParameter <= 0)
            return;

        // The path is reused across frames, since animation changes only Parameter, which is not
        // part of the cache key.
        EnsureGhostPath(pose);
        if (_ghostPath == null || _ghostPath.IsEmpty)
            return;

        // Dividing by scale keeps the line about 1.1 pixels wide on screen. At scale 2.7 that is
        // 0.41 units; at scale 0.5 it would be 2.2, which is clamped to 1.6.
        _ghostStroke.StrokeWidth = System.Math.Clamp(1.1f / scale, 0.35f, 1.6f);
        canvas.DrawPath(_ghostPath, _ghostStroke);
    }

    /// <summary>
    /// These fields are the cache key: the pose values the current ghost path was built from.
    /// </summary>
    SKPath _ghostPath;
    MeshMode _ghostKeyMode;
    FixedShapeKind _ghostKeyKind;
    double _ghostKeyWheel, _ghostKeyInner, _ghostKeyOuter, _ghostKeyBarL, _ghostKeyBarW, _ghostKeyPen, _ghostKeyTotal;

    void EnsureGhostPath(GearPose pose)
    {
        // Every key is compared with a 1e-6 tolerance, so a change to any geometry value or to
        // TotalParameter forces a rebuild.
        bool stale = _ghostPath == null
                     || _ghostKeyKind != pose.FixedKind
                     || _ghostKeyMode != pose.Mode
                     || System.Math.Abs(_ghostKeyWheel - pose.WheelRadius) > 1e-6
                     || System.Math.Abs(_ghostKeyInner - pose.DonutInnerRadius) > 1e-6
                     || System.Math.Abs(_ghostKeyOuter - pose.DonutOuterRadius) > 1e-6
                     || System.Math.Abs(_ghostKeyBarL - pose.BarLength) > 1e-6
                     || System.Math.Abs(_ghostKeyBarW - pose.BarWidth) > 1e-6
                     || System.Math.Abs(_ghostKeyPen - pose.PenOffset) > 1e-6
                     || System.Math.Abs(_ghostKeyTotal - pose.TotalParameter) > 1e-6;

        if (!stale)
            return;

        _ghostPath?.Dispose();
        _ghostPath = new SKPath();

        double wheel = pose.WheelRadius;
        double pen = pose.PenOffset;

        // About one sample per 0.08 of the parameter, clamped to 48–220. A total of 6.28 gives 78
        // steps, and a total of 100 gives 1250, which is clamped to 220.
        int steps = System.Math.Clamp((int)(pose.TotalParameter / 0.08), 48, 220);
        for (int k = 0; k <= steps; k++)
        {
            // Because k runs up to steps inclusive, the samples cover 0 through TotalParameter,
            // both ends included.
            double u = pose.TotalParameter * (k / (double)steps);
            Vector2 p;
            if (pose.FixedKind == FixedShapeKind.Bar || pose.Mode == MeshMode.Rack)
            {
                // Only the pen point of the stadium result is needed for the preview.
                var r = SpiroMath.StadiumAround(pose.BarLength, pose.BarWidth, wheel, pen, u);
                p = r.Pen;
            }
            else if (pose.Mode == MeshMode.Outside)
            {
                p = SpiroMath.Epitrochoid(pose.DonutOuterRadius, wheel, pen, u);
            }
            else
            {
                // Inside mode rolls on the ring's inner radius, matching the edge that DrawRing
                // gives teeth.
                p = SpiroMath.Hypotrochoid(pose.DonutInnerRadius, wheel, pen, u);
            }

            if (k == 0)
                _ghostPath.MoveTo(p.X, p.Y);
            else
                _ghostPath.LineTo(p.X, p.Y);
        }

        // The key is recorded only after the path has been rebuilt.
        _ghostKeyKind = pose.FixedKind;
        _ghostKeyMode = pose.Mode;
        _ghostKeyWheel = pose.WheelRadius;
        _ghostKeyInner = pose.DonutInnerRadius;
        _ghostKeyOuter = pose.DonutOuterRadius;
        _ghostKeyBarL = pose.BarLength;
        _ghostKeyBarW = pose.BarWidth;
        _ghostKeyPen = pose.PenOffset;
        _ghostKeyTotal = pose.TotalParameter;
    }

    void DrawInk(SKCanvas canvas, IReadOnlyList<InkStroke> strokes, float scale)
    {
        // The width is about 2.6 pixels on screen, kept between 0.65 and 3.8 model units; at scale
        // 2 it is 1.3 units.
        float w = System.Math.Clamp(2.6f / scale, 0.65f, 3.8f);
        _inkPaint.StrokeWidth = w;

        foreach (var s in strokes)
        {
            // A single point cannot form a segment, so it is skipped.
            if (s.Points.Count < 2)
                continue;
            // Ink paths are rebuilt and disposed per stroke on every frame, with no caching.
            using var path = BuildPolyline(s.Points);
            // The stroke's own alpha is replaced by a fixed near-opaque 240.
            _inkPaint.Color = s.Color.WithAlpha(240);
            canvas.DrawPath(path, _inkPaint);
        }
    }

    /// <summary>
    /// Joins the points with straight segments; an empty list gives an empty path. The caller owns
    /// and disposes the result.
    /// </summary>
    static SKPath BuildPolyline(List<InkPoint> pts)
    {
        var path = new SKPath();
        if (pts.Count == 0)
            return path;
        path.MoveTo(pts[0].Position.X, pts[0].Position.Y);
        for (int i = 1; i < pts.Count; i++)
            path.LineTo(pts[i].Position.X, pts[i].Position.Y);
        return path;
    }

    /// <summary>Geometry aligned with <see cref="SpiroMath.Hypotrochoid"/> / <see cref="SpiroMath.Epitrochoid"/>.</summary>
    void DrawFixedPiece(SKCanvas canvas, GearPose pose, float time)
    {
        // Kinds not listed here draw no fixed piece. The fixed gear uses the donut's outer radius
        // and never spins.
        switch (pose.FixedKind)
        {
            case FixedShapeKind.Ring:
                DrawRing(canvas, pose, pose.Mode);
                break;
            case FixedShapeKind.Gear:
                DrawSolidGear(canvas, pose.FixedOrigin, pose.DonutOuterRadius, pose.OuterTeeth, 0, isFixed: true);
                break;
            case FixedShapeKind.Bar:
                DrawBar(canvas, pose);
                break;
        }
    }

    /// <summary>
    /// A filled annulus. With Inside the wheel rolls on its inner edge, with Outside on its outer edge;
    /// the teeth stand on the edge that <paramref name="mode"/> meshes with.
    /// </summary>
    void DrawRing(SKCanvas canvas, GearPose pose, MeshMode mode)
    {
        Vector2 c = pose.FixedOrigin;
        // The radii are floored at 1 and 0.5 so both circles stay visible.
        float ro = (float)System.Math.Max(pose.DonutOuterRadius, 1);
        float ri = (float)System.Math.Max(pose.DonutInnerRadius, 0.5);

        using var ringPath = new SKPath();
        ringPath.AddCircle(c.X, c.Y, ro, SKPathDirection.Clockwise);
        // With the EvenOdd fill, the area inside both circles is left unfilled, which leaves the
        // ring's hole open.
        ringPath.AddCircle(c.X, c.Y, ri, SKPathDirection.Clockwise);
        ringPath.FillType = SKPathFillType.EvenOdd;

        _gearFillPaint.Color = new SKColor(91, 138, 168, 176); // translucent teal ring
        canvas.DrawPath(ringPath, _gearFillPaint);
        _gearStrokePaint.Color = new SKColor(46, 90, 116, 255);
        _gearStrokePaint.StrokeWidth = 1.8f;
        canvas.DrawCircle(c.X, c.Y, ro, _gearStrokePaint);
        canvas.DrawCircle(c.X, c.Y, ri, _gearStrokePaint);

        // Outside mode puts outward teeth on the outer edge. Every other mode puts inward teeth on
        // the inner edge, using the inner tooth count.
        if (mode == MeshMode.Outside)
            DrawTeethOnCircle(canvas, c, ro, pose.OuterTeeth, outward: true, new SKColor(61, 111, 140), 0);
        else
            DrawTeethOnCircle(canvas, c, ri, pose.InnerTeeth, outward: false, new SKColor(61, 111, 140), 0);

        // Reference pitch circle of the mating curve (same R as ring outer or inner radius)
        _accentPaint.Color = new SKColor(233, 196, 106, 112);
        // The accent circle traces the same edge that carries the teeth.
        float mark = mode == MeshMode.Outside ? ro : ri;
        canvas.DrawCircle(c.X, c.Y, mark, _accentPaint);

        // Small origin mark
        _gearStrokePaint.Color = new SKColor(230, 57, 70, 144);
        _gearStrokePaint.StrokeWidth = 1.2f;
        // The cross arms are 6 model units long, so the mark grows and shrinks with the zoom.
        canvas.DrawLine(c.X - 6, c.Y, c.X + 6, c.Y, _gearStrokePaint);
        canvas.DrawLine(c.X, c.Y - 6, c.X, c.Y + 6, _gearStrokePaint);
    }

    /// <summary>
    /// The hub disc sits just inside the pitch circle. For r 30 and 24 teeth, tooth is 1.5 and hubR
    /// is 29.475. The teeth themselves come from DrawTeethOnCircle, turned by spin.
    /// </summary>
    void DrawSolidGear(SKCanvas canvas, Vector2 center, double pitchRadius, int teeth, double spin, bool isFixed)
    {
        float r = (float)pitchRadius;
        float tooth = r / teeth * 1.2f;
        float hubR = r - tooth * 0.35f;

        if (isFixed)
            _gearFillPaint.Color = new SKColor(106, 76, 147, 168);
        else
            _gearFillPaint.Color = new SKColor(231, 111, 81, 154);

        canvas.DrawCircle(center.X, center.Y, hubR, _gearFillPaint);
        _gearStrokePaint.Color = isFixed ? new SKColor(61, 42, 92, 255) : new SKColor(156, 61, 40, 255);
        _gearStrokePaint.StrokeWidth = 2f;
        canvas.DrawCircle(center.X, center.Y, hubR, _gearStrokePaint);

        var toothColor = isFixed ? new SKColor(74, 53, 112) : new SKColor(196, 82, 56);
        DrawTeethOnCircle(canvas, center, r, teeth, outward: true, toothColor, spin);

        // A faint pitch circle is drawn over the teeth.
        _accentPaint.Color = new SKColor(255, 255, 255, 80);
        canvas.DrawCircle(center.X, center.Y, r, _accentPaint);
    }

    void DrawBar(SKCanvas canvas, GearPose pose)
    {
        Vector2 c = pose.FixedOrigin;
        // Length is never shorter than width, and the corner radius is half the width, which gives
        // a horizontal stadium with fully rounded ends.
        float length = (float)System.Math.Max(pose.BarLength, pose.BarWidth);
        float width = (float)System.Math.Max(pose.BarWidth, 1);
        float radius = width * 0.5f;

        var rect = new SKRect(
            c.X - length * 0.5f,
            c.Y - width * 0.5f,
            c.X + length * 0.5f,
            c.Y + width * 0.5f);

        _gearFillPaint.Color = new SKColor(42, 157, 143, 208);
        canvas.DrawRoundRect(rect, radius, radius, _gearFillPaint);
        _gearStrokePaint.Color = new SKColor(27, 107, 96, 255);
        _gearStrokePaint.StrokeWidth = 1.6f;
        canvas.DrawRoundRect(rect, radius, radius, _gearStrokePaint);

        _toothPaint.Color = new SKColor(27, 107, 96);
        double perimeter = SpiroMath.StadiumPerimeter(length, width);
        // The number of teeth shown comes from OuterTeeth, clamped to 8–36.
        int teeth = System.Math.Clamp(pose.OuterTeeth, 8, 36);
        // The tooth height is capped at 2.2 units and at 45% of the end radius.
        float tipOffset = System.Math.Min(2.2f, radius * 0.45f);
        // Each half-base is 28% of the spacing, so teeth cover about 56% of the perimeter, with a
        // minimum half-base of 0.6.
        float halfBase = System.Math.Max(0.6f, (float)(perimeter / teeth) * 0.28f);

        using var teethPath = new SKPath();
        for (int i = 0; i < teeth; i++)
        {
            double u = perimeter * i / teeth;
            // A unit wheel with a zero pen offset gives the contact point at u, and its centre
            // lies just off the edge, so Center minus Contact points outward.
            var rp = SpiroMath.StadiumAround(length, width, 1, 0, u);
            Vector2 outward = rp.Center - rp.Contact;
            // Where no normal can be found, the tooth is skipped rather than normalizing a zero
            // vector.
            if (outward.LengthSquared() < 1e-8f)
                continue;
            outward = Vector2.Normalize(outward);
            // The tangent is the outward normal rotated by 90 degrees.
            Vector2 tangent = new Vector2(-outward.Y, outward.X);

            // Contact is relative to the bar's centre, so the origin is added back.
            Vector2 baseP = c + rp.Contact;
            // Each tooth is a trapezoid: its base is lifted 0.15 units off the edge and its tip is
            // 45% of the base width.
            Vector2 left = baseP - tangent * halfBase + outward * 0.15f;
            Vector2 tipL = baseP - tangent * halfBase * 0.45f + outward * tipOffset;
            Vector2 tipR = baseP + tangent * halfBase * 0.45f + outward * tipOffset;
            Vector2 right = baseP + tangent * halfBase + outward * 0.15f;

            teethPath.MoveTo(left.X, left.Y);
            teethPath.LineTo(tipL.X, tipL.Y);
            teethPath.LineTo(tipR.X, tipR.Y);
            teethPath.LineTo(right.X, right.Y);
            teethPath.Close();
        }
        canvas.DrawPath(teethPath, _toothPaint);
    }

    void DrawRollingGear(SKCanvas canvas, GearPose pose, float time)
    {
        Vector2 c = pose.RollingCenter;
        double r = pose.WheelRadius;
        int teeth = pose.WheelTeeth;
        double spin = pose.RollingSpin;

        // spin turns the wheel's teeth so they appear to roll.
        DrawSolidGear(canvas, c, r, teeth, spin, isFixed: false);

        // Wheel angle in wheel-local frame where hole offsets live (+x toward the pen).
        Vector2 toPen = pose.PenWorld - c;
        // The holes lie on the ray from the wheel centre to the pen. When the pen sits at the
        // centre that ray is undefined, so spin is used instead.
        double wheelAngle = System.Math.Atan2(toPen.Y, toPen.X);
        if (toPen.LengthSquared() < 1e-6f)
            wheelAngle = spin;

        // Holes along the ray from the center toward the pen; the pen's own hole is added if missing.
        var offsets = new List<double>(pose.HoleDistances);
        // A hole within 0.26 units counts as the pen hole. With holes at 2, 4 and 6, a pen at 4.1
        // matches; a pen at 5 gets an extra hole.
        bool hasPen = offsets.Any(d => System.Math.Abs(d - pose.PenOffset) < 0.26);
        if (!hasPen)
            offsets.Add(pose.PenOffset);

        foreach (double dist in offsets)
        {
            float d = (float)dist;
            float hx = c.X + d * (float)System.Math.Cos(wheelAngle);
            float hy = c.Y + d * (float)System.Math.Sin(wheelAngle);
            bool isPenHole = System.Math.Abs(dist - pose.PenOffset) < 0.26;
            // For a wheel radius of 10, the pen hole has radius 1.2 (cap 2.4) and the others 0.8
            // (cap 1.6); all are at least 0.55.
            float holeRad = (float)System.Math.Clamp(r * (isPenHole ? 0.12 : 0.08), 0.55, isPenHole ? 2.4 : 1.6);
            canvas.DrawCircle(hx, hy, holeRad, _holePaint);
            // The pen's hole gets an ink-colored, thicker rim so it stands out from the others.
            _holeRimPaint.Color = isPenHole
                ? pose.InkColor.WithAlpha(255)
                : new SKColor(255, 255, 255, 160);
            _holeRimPaint.StrokeWidth = isPenHole ? 2f : 1.2f;
            canvas.DrawCircle(hx, hy, holeRad, _holeRimPaint);
        }

        // Hub dot at the wheel center
        _gearFillPaint.Color = new SKColor(255, 255, 255, 85);
        canvas.DrawCircle(c.X, c.Y, (float)System.Math.Clamp(r * 0.12, 0.7, 3.2), _gearFillPaint);

        // Radial line from the wheel center to the pen
        _gearStrokePaint.Color = pose.InkColor.WithAlpha(200);
        _gearStrokePaint.StrokeWidth = 1.5f;
        canvas.DrawLine(c.X, c.Y, pose.PenWorld.X, pose.PenWorld.Y, _gearStrokePaint);

        // The contact dot is drawn last so it sits on top of the wheel.
        DrawMeshContact(canvas, pose);
    }

    /// <summary>
    /// For a bar or rack, the contact comes from the stadium at the current Parameter. For a
    /// circle, it is the point on the meshing radius along the line from the fixed origin to the
    /// wheel centre.
    /// </summary>
    void DrawMeshContact(SKCanvas canvas, GearPose pose)
    {
        Vector2 contact;
        if (pose.FixedKind == FixedShapeKind.Bar || pose.Mode == MeshMode.Rack)
        {
            var rp = SpiroMath.StadiumAround(
                pose.BarLength,
                pose.BarWidth,
                pose.WheelRadius,
                pose.PenOffset,
                pose.Parameter);
            contact = pose.FixedOrigin + rp.Contact;
        }
        else
        {
            Vector2 outward = pose.RollingCenter - pose.FixedOrigin;
            // A wheel centred on the fixed origin gives no direction, so no dot is drawn.
            if (outward.LengthSquared() < 1e-6f)
                return;
            outward = Vector2.Normalize(outward);
            double meshRadius = pose.Mode == MeshMode.Outside ? pose.DonutOuterRadius : pose.DonutInnerRadius;
            contact = pose.FixedOrigin + outward * (float)meshRadius;
        }

        _penPaint.Color = new SKColor(233, 196, 106, 224);
        canvas.DrawCircle(contact.X, contact.Y, 1.8f, _penPaint);
    }

    /// <summary>
    /// The glow is about 5.5 pixels on screen while scale is at least 0.4. The core is
    /// 2.6/(0.7·scale), about 3.7 pixels, once 0.7·scale reaches 0.5. The highlight is a fixed 0.9
    /// model units, shifted up and left.
    /// </summary>
    void DrawPen(SKCanvas canvas, GearPose pose, float time, float scale)
    {
        Vector2 p = pose.PenWorld;
        _penGlowPaint.Color = pose.InkColor.WithAlpha(70);
        canvas.DrawCircle(p.X, p.Y, 5.5f / MathF.Max(scale, 0.4f), _penGlowPaint);

        _penPaint.Color = pose.InkColor;
        canvas.DrawCircle(p.X, p.Y, 2.6f / MathF.Max(scale * 0.7f, 0.5f), _penPaint);
        _penPaint.Color = new SKColor(255, 255, 255, 200);
        canvas.DrawCircle(p.X - 0.7f, p.Y - 0.7f, 0.9f, _penPaint);
    }

    /// <summary>
    /// Each tooth spans 55% of its angular pitch and stands 1.15 times pitch radius over count in
    /// height, with 25% of that height reaching past the pitch circle. A count of zero or less
    /// draws nothing.
    /// </summary>
    void DrawTeethOnCircle(
        SKCanvas canvas,
        Vector2 center,
        double pitchRadius,
        int teeth,
        bool outward,
        SKColor color,
        double spin = 0)
    {
        if (teeth <= 0)
            return;

        _toothPaint.Color = color;
        double toothSize = (pitchRadius / teeth) * 1.15;
        double toothAngle = (System.Math.PI / teeth) * 0.55;

        // Level-of-detail for dense meshes: long tooth lists (e.g. large outer gear) alias badly at small
        // draw scales. Draw every Nth tooth, enlarged to keep the star-shaped silhouette.
        int stepEvery = System.Math.Max(1, (int)System.Math.Ceiling(teeth / 24.0));
        double perTooth = toothSize * stepEvery;
        double halfSpan = toothAngle * stepEvery;

        using var path = new SKPath();
        for (int i = 0; i < teeth; i += stepEvery)
        {
            // spin moves every tooth by the same angle, which is how the rolling wheel's teeth
            // turn.
            double a = spin + i * (System.Math.PI * 2.0 / teeth);
            double left = a - halfSpan;
            double right = a + halfSpan;
            // outward decides which side of the pitch circle the tip is on: outside for gears and
            // outer ring edges, inside for the ring's inner edge.
            double inRadius = outward ? pitchRadius - perTooth * 0.25 : pitchRadius + perTooth * 0.25;
            double outRadius = outward ? pitchRadius + perTooth : pitchRadius - perTooth;

            // The two tip corners are pulled in by a quarter of the half-span, which makes a
            // tapered trapezoid.
            SKPoint p1 = Pt(center, inRadius, left);
            SKPoint p2 = Pt(center, outRadius, left + halfSpan * 0.25);
            SKPoint p3 = Pt(center, outRadius, right - halfSpan * 0.25);
            SKPoint p4 = Pt(center, inRadius, right);

            path.MoveTo(p1.X, p1.Y);
            path.LineTo(p2.X, p2.Y);
            path.LineTo(p3.X, p3.Y);
            path.LineTo(p4.X, p4.Y);
            path.Close();
        }
        canvas.DrawPath(path, _toothPaint);
    }

    /// <summary>
    /// Skia's y axis points down, so growing angles turn clockwise on screen.
    /// </summary>
    static SKPoint Pt(Vector2 c, double r, double a)
    {
        return new SKPoint(
            c.X + (float)(r * System.Math.Cos(a)),
            c.Y + (float)(r * System.Math.Sin(a)));
    }

    void DrawHud(SKCanvas canvas, SKImageInfo info, GearPose pose, float scale)
    {
        // The fraction of the run completed; it is 0 when there is no range.
        double u01 = pose.TotalParameter > 0 ? pose.Parameter / pose.TotalParameter : 0;

        // On an 800x600 canvas the bar is 440 wide, starts at x 180 and sits at y 586, inside the
        // reserved strip.
        float barW = System.Math.Min(info.Width * 0.55f, 480f);
        float barH = 6f;
        float barX = (info.Width - barW) * 0.5f;
        float barY = info.Height - 14f;
        _hudBarFg.Color = pose.InkColor.WithAlpha(220);
        canvas.DrawRoundRect(barX, barY, barW, barH, 3f, 3f, _hudBarBg);
        // The foreground covers the completed share of the background track.
        canvas.DrawRoundRect(barX, barY, barW * (float)u01, barH, 3f, 3f, _hudBarFg);
    }

    /// <summary>
    /// These are created in the constructor and released in Dispose.
    /// </summary>
    SKPaint _hudBarBg;
    SKPaint _hudBarFg;
    SKPaint _ghostStroke;
    SKFont _hudFont;

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;
        // The flag is set first so any later Draw returns at once.
        _disposed = true;
        // Releases the cached ghost path along with the paints and font below.
        InvalidateCaches();
        _paperPaint?.Dispose();
        _gridPaint?.Dispose();
        _inkPaint?.Dispose();
        _gearFillPaint?.Dispose();
        _gearStrokePaint?.Dispose();
        _toothPaint?.Dispose();
        _holePaint?.Dispose();
        _holeRimPaint?.Dispose();
        _penPaint?.Dispose();
        _penGlowPaint?.Dispose();
        _shadowPaint?.Dispose();
        _textPaint?.Dispose();
        _accentPaint?.Dispose();
        _hudBarBg?.Dispose();
        _hudBarFg?.Dispose();
        _ghostStroke?.Dispose();
        _hudFont?.Dispose();
    }
}
