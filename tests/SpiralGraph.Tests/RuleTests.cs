/*
 * Tests pin the rules behind the spiral drawings: `DimensionRules` snapping and fitting of sizes,
 * `SpiroMath` closure counts, wrapping and rolling around a bar, `SpiralEngine` playback and
 * stroke handling, and `MmStepper` value commits. Engine tests share the `Drawn` helper, which
 * advances a fresh engine in fixed 50 ms ticks, and `RunUntilStopped`, which keeps ticking until
 * playback stops.
 */
using System.Numerics;
using HeadlessHost;
using Microsoft.Maui.Dispatching;
using SkiaSharp;
using SpiralGraph.Math;
using SpiralGraph.Models;
using SpiralGraph.Simulation;
using SpiralGraph.Views;

namespace SpiralGraph.Tests;

/// <summary>
/// The rules the jobs rest on: size correction, the pattern maths, the engine's drawing and the
/// stepper's value handling.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Sanitize_SnapsSizesKeepsTheRingBandAndFitsTheWheel()
    {
        // Sizes snap to the nearest half millimetre, so 36.5 rounds to 37 and 12.26 rounds to
        // 12.5.
        var snapped = DimensionRules.Sanitize(new DrawingSetup { WheelDiameterMm = 36.5, HoleDistanceMm = 12.26 });
        Assert.Equal(37, snapped.WheelDiameterMm);
        Assert.Equal(12.5, snapped.HoleDistanceMm);

        // An outer edge below the inner one is pushed to 1 mm beyond it (90 gives 91). When both
        // are 100, the inner edge drops to 99 instead.
        var band = DimensionRules.Sanitize(new DrawingSetup { DonutInnerMm = 90, DonutOuterMm = 50 });
        Assert.Equal(91, band.DonutOuterMm);
        var full = DimensionRules.Sanitize(new DrawingSetup { DonutInnerMm = 100, DonutOuterMm = 100, WheelDiameterMm = 20 });
        Assert.Equal((99.0, 100.0), (full.DonutInnerMm, full.DonutOuterMm));

        // In inside mode a 20 mm ring inner cannot hold a 36 mm wheel, so it grows to 37. A 100 mm
        // ring shrinks a 100 mm wheel to 98. Outside mode leaves the 20 mm inner untouched.
        var inside = DimensionRules.Sanitize(new DrawingSetup { DonutInnerMm = 20, WheelDiameterMm = 36 });
        Assert.Equal(37, inside.DonutInnerMm);
        var bigWheel = DimensionRules.Sanitize(new DrawingSetup { DonutInnerMm = 100, DonutOuterMm = 100, WheelDiameterMm = 100 });
        Assert.Equal(98, bigWheel.WheelDiameterMm);
        var outside = DimensionRules.Sanitize(new DrawingSetup { Mode = MeshMode.Outside, DonutInnerMm = 20, WheelDiameterMm = 36 });
        Assert.Equal(20, outside.DonutInnerMm);
    }

    [Fact]
    public void Sanitize_GivesTheBarRackAndKeepsTheHoleInsideTheWheel()
    {
        // A bar forces rack meshing and is lengthened to at least its 30 mm width. Rack mode
        // without a bar falls back to inside.
        var bar = DimensionRules.Sanitize(new DrawingSetup { Kind = FixedShapeKind.Bar, Mode = MeshMode.Inside, BarLengthMm = 10, BarWidthMm = 30 });
        Assert.Equal(MeshMode.Rack, bar.Mode);
        Assert.Equal(30, bar.BarLengthMm);
        Assert.Equal(MeshMode.Inside, DimensionRules.Sanitize(new DrawingSetup { Mode = MeshMode.Rack }).Mode);

        // The hole is capped at half the wheel less 0.5: a 20 mm wheel gives 9.5. With a 1 mm
        // wheel the 0.5 floor wins.
        Assert.Equal(9.5, DimensionRules.Sanitize(new DrawingSetup { WheelDiameterMm = 20, HoleDistanceMm = 15 }).HoleDistanceMm);
        Assert.Equal(0.5, DimensionRules.Sanitize(new DrawingSetup { WheelDiameterMm = 1, HoleDistanceMm = 3 }).HoleDistanceMm);
    }

    [Fact]
    public void HoleChips_SpanTheWheelInHalfMillimetreSteps()
    {
        // For a 36 mm wheel the chips run from 0.5 to 17.5, which is half the diameter less 0.5.
        // An 80 mm wheel gets ten chips from 0.5 to 39.5.
        Assert.Equal(new[] { 0.5, 6.0, 12.0, 17.5 }, DimensionRules.HoleChips(36));
        var large = DimensionRules.HoleChips(80);
        Assert.Equal(10, large.Count);
        Assert.Equal((0.5, 39.5), (large[0], large[^1]));
        Assert.Equal(new[] { 0.5 }, DimensionRules.HoleChips(1));
    }

    [Fact]
    public void Closure_CountsOrbitsAndLobesFromTheTeeth()
    {
        // With 96 and 36 teeth the common divisor is 12: 36/12 gives 3 orbits, (96−36)/12 gives 5
        // inner lobes and (96+36)/12 gives 11 outer lobes.
        Assert.Equal((3, 5), (SpiroMath.ClosureOrbitsInside(96, 36), SpiroMath.LobeCountInside(96, 36)));
        Assert.Equal((3, 11), (SpiroMath.ClosureOrbitsOutside(96, 36), SpiroMath.LobeCountOutside(96, 36)));
        Assert.Equal((1, 1), (SpiroMath.ClosureOrbitsInside(80, 40), SpiroMath.LobeCountInside(80, 40)));
        // For 80 and 36 the divisor is 4, so 36/4 gives 9 orbits and the total angle is 9τ.
        Assert.Equal(System.Math.Tau * 9, SpiroMath.TotalThetaInside(80, 36), 9);

        // Equal wheel and ring leave no difference to divide by.
        Assert.Equal((1, 1), (SpiroMath.ClosureOrbitsInside(36, 36), SpiroMath.LobeCountInside(36, 36)));
    }

    [Fact]
    public void Wrap_FoldsIntoOnePeriod()
    {
        // −1 folds to 9 and 23 folds to 3 in a period of 10. A zero period yields 0.
        Assert.Equal(9, SpiroMath.Wrap(-1, 10));
        Assert.Equal(3, SpiroMath.Wrap(23, 10), 9);
        Assert.Equal(0, SpiroMath.Wrap(5, 0));
    }

    [Fact]
    public void StadiumAround_RollsOverTheFourSegmentsWithoutSlipping()
    {
        // An 80 x 12 bar: 68 flat, a cap of 6π, then back along the other edge and the other cap.
        const double flat = 68, semi = System.Math.PI * 6, wheel = 18;
        // Each arc length s lands mid-segment: halfway along the bottom flat, then the right cap,
        // the top flat and the left cap. The contacts sit on the bar edge, and the centres sit 18
        // out along the outward normal.
        var bottom = SpiroMath.StadiumAround(80, 12, wheel, 0, flat / 2);
        var rightCap = SpiroMath.StadiumAround(80, 12, wheel, 0, flat + semi / 2);
        var top = SpiroMath.StadiumAround(80, 12, wheel, 0, flat + semi + flat / 2);
        var leftCap = SpiroMath.StadiumAround(80, 12, wheel, 0, 2 * flat + semi + semi / 2);
        AssertNear(new Vector2(0, -6), bottom.Contact);
        AssertNear(new Vector2(0, -24), bottom.Center);
        AssertNear(new Vector2(40, 0), rightCap.Contact);
        AssertNear(new Vector2(58, 0), rightCap.Center);
        AssertNear(new Vector2(0, 6), top.Contact);
        AssertNear(new Vector2(-40, 0), leftCap.Contact);

        // A pen on the rim starts at the contact point and, as the wheel rolls, barely moves.
        foreach (double s in new[] { 0.0, flat, flat + semi })
        {
            // A pen distance equal to the wheel argument puts the pen on the rim. At s = 0 it
            // coincides with the contact, and over a 0.01 roll it moves by little more than its
            // distance from the contact scaled by that roll.
            var pose = SpiroMath.StadiumAround(80, 12, wheel, wheel, s);
            var later = SpiroMath.StadiumAround(80, 12, wheel, wheel, s + 0.01);
            if (s == 0)
                AssertNear(pose.Contact, pose.Pen);
            Assert.True(Vector2.Distance(pose.Pen, later.Pen) < 0.002f + Vector2.Distance(pose.Pen, pose.Contact) * 0.01f);
        }
    }

    [Fact]
    public void Engine_CompletesAtThePeriodAndPlayRestartsInANewStroke()
    {
        var engine = Drawn(0);
        // The loop cap of 10 000 ticks keeps a playback that never stops from hanging the test.
        RunUntilStopped(engine);

        Assert.True(engine.IsComplete);
        Assert.Equal(engine.TotalParameter, engine.SessionParameter);
        int strokes = engine.SnapshotStrokes().Count;
        // Playing again after completion restarts drawing in a stroke of its own rather than
        // extending the old one.
        engine.PlayForward();
        engine.Update(0.05);
        Assert.Equal(strokes + 1, engine.SnapshotStrokes().Count);
        Assert.False(engine.IsComplete);
    }

    [Fact]
    public void Engine_ReverseTrimsInkBeyondThePen()
    {
        // Ten ticks forward, then four in reverse: no remaining point may have a parameter past
        // the pen. Reversing to the start leaves no strokes at all.
        var engine = Drawn(10);
        engine.PlayReverse();
        for (int i = 0; i < 4; i++)
            engine.Update(0.05);

        double at = engine.SessionParameter;
        Assert.True(at > 0);
        Assert.All(engine.SnapshotStrokes().SelectMany(s => s.Points), p => Assert.True(p.Theta <= at + 1e-9));
        RunUntilStopped(engine);
        Assert.Equal(0, engine.SessionParameter);
        Assert.False(engine.IsComplete);
        Assert.Empty(engine.SnapshotStrokes());
    }

    [Fact]
    public void Engine_SetupWithAShorterPeriodClampsAndCompletes()
    {
        var engine = Drawn(20);
        engine.Pause();

        var setup = engine.Setup;
        setup.WheelDiameterMm = 40;
        // A 40 mm wheel shortens the period to one turn, τ. The position already drawn is clamped
        // down to it and the drawing counts as complete.
        engine.SetSetup(setup);

        Assert.Equal(System.Math.Tau, engine.TotalParameter, 9);
        Assert.Equal(engine.TotalParameter, engine.SessionParameter);
        Assert.True(engine.IsComplete);

        // With forever on, the position is kept past the period.
        var forever = Drawn(20, drawForever: true);
        double before = forever.SessionParameter;
        // With DrawForever set, the same setup leaves the position where it was and does not
        // complete.
        forever.SetSetup(setup);
        Assert.Equal(before, forever.SessionParameter);
        Assert.False(forever.IsComplete);
    }

    [Fact]
    public void Engine_AColourChangeStartsAStrokeAndDecimationKeepsTheLastPoint()
    {
        var engine = Drawn(30);
        var blue = new SKColor(0, 102, 255);
        // The colour change takes effect on the next tick as a second stroke. That stroke starts
        // at the last point of the first, so the line stays joined.
        engine.SetInkColor(blue);
        engine.Update(0.05);

        var strokes = engine.SnapshotStrokes();
        Assert.Equal(2, strokes.Count);
        Assert.Equal(blue, strokes[1].Color);
        Assert.Equal(strokes[0].Points[^1].Position, strokes[1].Points[0].Position);

        var first = strokes[0].Points;
        // Asking for about a third of the points must return fewer than half while still ending on
        // the same final point.
        var light = engine.SnapshotStrokesForRender(first.Count / 3)[0].Points;
        Assert.True(light.Count < first.Count / 2);
        Assert.Equal(first[^1].Position, light[^1].Position);
    }

    [Fact]
    public void Stepper_ClampsRoundsAndRevertsBadText()
    {
        // A dispatcher is installed before the control is built so the test can run without a
        // platform host.
        DispatcherProvider.SetCurrent(new HeadlessDispatcher());
        var stepper = new MmStepper { Minimum = 0.5, Maximum = 10, Step = 0.5, DecimalPlaces = 1 };
        var committed = new List<double>();
        stepper.ValueCommitted += (_, v) => committed.Add(v);
        var parts = ((Grid)stepper.Content).Children;
        var entry = (Entry)parts[1];

        // 25 clamps to 10 and 3.14 rounds to 3.1, giving two commits. Setting 3.1 again changes
        // nothing and commits nothing.
        stepper.Value = 25;
        stepper.Value = 3.14;
        stepper.Value = 3.1;
        Assert.Equal(new[] { 10, 3.1 }, committed);
        Assert.Equal("3.1", entry.Text);

        ((Button)parts[2]).SendClicked();
        Assert.Equal(3.6, stepper.Value);

        // Empty, non-numeric and NaN text revert the entry to 3.6 without committing. The count of
        // 3 covers 10, 3.1 and 3.6.
        foreach (var text in new[] { "", "abc", "NaN" })
        {
            entry.Text = text;
            entry.SendCompleted();
            Assert.Equal("3.6", entry.Text);
        }
        Assert.Equal(3, committed.Count);

        // Typed text below the minimum is clamped up to 0.5.
        entry.Text = "0.04";
        entry.SendCompleted();
        Assert.Equal(0.5, stepper.Value);
    }

    /// <summary>An engine at 20x after that many 50 ms steps of drawing.</summary>
    private static SpiralEngine Drawn(int steps, bool drawForever = false)
    {
        // At a speed of 20, each 0.05 s tick advances the drawing. The same helper with zero steps
        // gives an engine that has started but not yet drawn.
        var engine = new SpiralEngine { Speed = 20, DrawForever = drawForever };
        engine.PlayForward();
        for (int i = 0; i < steps; i++)
            engine.Update(0.05);
        return engine;
    }

    private static void RunUntilStopped(SpiralEngine engine)
    {
        // Ticking stops either when playback ends or when the 10 000-tick cap is reached.
        for (int i = 0; i < 10_000 && engine.IsPlaying; i++)
            engine.Update(0.05);
    }

    /// <summary>
    /// A 1e-3 tolerance absorbs float rounding in the Vector2 results.
    /// </summary>
    private static void AssertNear(Vector2 expected, Vector2 actual) =>
        Assert.True(Vector2.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");
}
