/*
 * Each test starts a fresh app through HeadlessApp.Start, drives MainPage by control names, and
 * checks label texts, control values or pixels of the JPEG frame the canvas last presented. Time
 * passes only while the test thread runs the dispatcher, so drawing advances only inside Wait,
 * RunUntil and FrameBytes. Frames are decoded with SkiaSharp and compared either by counting
 * pixels within a colour tolerance, or byte for byte once FrameBytes has let the canvas's frame
 * timer settle. Byte-for-byte checks rely on the same settings giving identical encoded frames.
 */
using HeadlessHost;
using SkiaSharp;
using SpiralGraph.Views;

// The app, its dispatcher and Application.Current are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpiralGraph.Tests;

/// <summary>
/// One test a job of shared/JOBS.md: each starts the app as the host does and drives MainPage as a
/// user would, then checks what the user sees.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The ink colours are matched through Near, so JPEG artefacts around the lines still count.
    /// </summary>
    private static readonly SKColor RedInk = new(237, 10, 63);
    private static readonly SKColor BlueInk = new(0, 102, 255);
    private static readonly SKColor RingEdge = new(46, 90, 116);

    [Fact]
    public void Start_ShowsReadyAndPresentsAFrameOnTanPaper()
    {
        var app = HeadlessApp.Start();

        Assert.Equal("Ready · 11 lobes · 9 trips", Text(app, "StatusLabel"));
        Assert.Equal("11 lobes · 9 trip(s) · inside", Text(app, "PatternInfoLabel"));
        using var frame = Frame(app);
        // A pixel near the corner is taken to show the paper, not the ring or ink.
        Assert.True(Near(frame.GetPixel(3, 3), new SKColor(232, 213, 183)));
        // Once the start's resize settles, the frame is drawn at the canvas's full size.
        Assert.Equal(app.Canvas.Width, frame.Width);
    }

    [Fact]
    public void Draw_PausesResumesAndEndsDone()
    {
        var app = ShortPatternAtTopSpeed();
        // A baseline, because the starting frame may already hold pixels close to RedInk.
        int inkAtStart = Count(Frame(app), RedInk);

        app.Click("PlayBtn");
        Assert.Equal("Drawing · 1 lobes · 1 trips", Text(app, "StatusLabel"));
        Wait(app, 0.15);
        app.Click("PauseBtn");
        Assert.Equal("Paused · 1 lobes · 1 trips", Text(app, "StatusLabel"));
        Assert.Equal("Resume", ToolTipProperties.GetText(Find<Button>(app, "PlayBtn")));
        app.Click("PlayBtn");
        // Taken after resuming, so FrameBytes waits until the canvas's timers fall to one and one
        // further frame lands, or until ten seconds pass.
        using var done = Frame(app);
        RunUntil(app, () => Text(app, "StatusLabel").StartsWith("Done"));

        Assert.Equal("Done · 1 lobes · 1 trips", Text(app, "StatusLabel"));
        Assert.True(Count(done, RedInk) > inkAtStart + 1000);
    }

    [Fact]
    public void Reverse_IsOffAtTheStartAndRewindsErasingInk()
    {
        var app = StartSettled();
        // Click reports a disabled button in its returned text instead of throwing, so the check
        // looks for that word.
        Assert.Contains("disabled", app.Click("ReverseBtn"));
        var atStart = app.Frame();
        app.Slide("SpeedSlider", 20);
        app.Click("PlayBtn");
        Wait(app, 0.8);
        app.Click("PauseBtn");
        Assert.True(Count(Frame(app), RedInk) > Count(SKBitmap.Decode(atStart), RedInk) + 300);

        app.Click("ReverseBtn");
        Assert.Equal("Reverse · 11 lobes · 9 trips", Text(app, "StatusLabel"));
        // Rewinding to the start must restore exactly the frame seen before drawing, which the
        // byte comparison below checks.
        var rewound = FrameBytes(app);
        RunUntil(app, () => Text(app, "StatusLabel").StartsWith("Ready"));

        Assert.Equal("Ready · 11 lobes · 9 trips", Text(app, "StatusLabel"));
        Assert.False(Find<Button>(app, "ReverseBtn").IsEnabled);
        Assert.Equal(atStart, rewound);
    }

    [Fact]
    public void Reverse_KeepsTheInkOfAnEarlierFinishedPass()
    {
        var app = ShortPatternAtTopSpeed();
        int inkAtStart = Count(Frame(app), RedInk);
        app.Click("PlayBtn");
        RunUntil(app, () => Text(app, "StatusLabel").StartsWith("Done"));
        app.Click("PlayBtn");
        Wait(app, 0.2);
        app.Click("PauseBtn");

        app.Click("ReverseBtn");
        RunUntil(app, () => Text(app, "StatusLabel").StartsWith("Ready"));
        // The pass that finished earlier keeps its ink, so the count stays well above the starting
        // baseline even after the second pass is fully rewound.
        Assert.True(Count(Frame(app), RedInk) > inkAtStart + 200);
    }

    [Fact]
    public void Speed_SnapsToAWholeStepAndDrawsFaster()
    {
        var app = StartSettled();
        app.Slide("SpeedSlider", 7.6);

        // The slider snaps to whole steps: 7.6 rounds to 8.
        Assert.Equal(8, Find<Slider>(app, "SpeedSlider").Value);
        Assert.Equal("8×", Text(app, "SpeedLabel"));

        // One second at 8x fills about a tenth of the progress bar under the canvas; at 1x it
        // would be a sixtieth.
        app.Click("PlayBtn");
        Wait(app, 1);
        app.Click("PauseBtn");
        using var frame = Frame(app);
        // Counts ink-coloured pixels in the four rows from Height−13 to Height−10, where the
        // progress bar sits.
        int filled = Enumerable.Range(frame.Height - 13, 4).Sum(y => Enumerable.Range(0, frame.Width).Count(x => Near(frame.GetPixel(x, y), RedInk)));
        Assert.True(filled > 50, $"{filled} pixels of the progress bar filled");
    }

    [Fact]
    public void DrawForever_KeepsDrawingPastThePeriod()
    {
        var app = ShortPatternAtTopSpeed();
        app.Click("ForeverBtn");
        app.Click("PlayBtn");
        Wait(app, 2);

        // The short pattern would close within half a second at 20×, so still drawing after two
        // seconds shows that ∞ carries on past the close.
        Assert.Equal("Drawing ∞ · 1 lobes · 1 trips", Text(app, "StatusLabel"));
    }

    [Fact]
    public void PatternPreview_OffAndOnChangesTheFrame()
    {
        var app = StartSettled();
        // The preview is on at start, so two clicks turn it off and then back on.
        app.Click("PreviewBtn");
        var off = FrameBytes(app);
        app.Click("PreviewBtn");

        Assert.NotEqual(off, FrameBytes(app));
    }

    [Fact]
    public void Clear_ErasesInkAndGoesBackToReady()
    {
        var app = StartSettled();
        var atStart = app.Frame();
        app.Slide("SpeedSlider", 20);
        app.Click("PlayBtn");
        Wait(app, 0.4);
        // Clear is found by its button text, since the label matches Text as well as StyleId.
        app.Click("Clear");

        Assert.Equal("Ready · 11 lobes · 9 trips", Text(app, "StatusLabel"));
        Assert.Equal(atStart, FrameBytes(app));
    }

    [Fact]
    public void DragMovesTheFixedPieceAndCenterPutsItBack()
    {
        var app = StartSettled();
        var centered = app.Frame();
        // Centroid averages the positions of the ring-edge pixels, and it throws if no pixel
        // matches, because Average of an empty list has no value.
        var ringBefore = Centroid(SKBitmap.Decode(centered), RingEdge);

        app.Drag(200, -100);
        var ringAfter = Centroid(Frame(app), RingEdge);
        // The drag goes 200 right and 100 up, and image y grows downward, so the ring's centre
        // must move more than 100 right and more than 50 up.
        Assert.True(ringAfter.X > ringBefore.X + 100 && ringAfter.Y < ringBefore.Y - 50, $"ring {ringBefore} -> {ringAfter}");

        app.Click("Center");
        // Center must bring back the exact frame seen before the drag.
        Assert.Equal(centered, FrameBytes(app));
    }

    [Fact]
    public void FixedPieceAndMode_SetThePatternLine()
    {
        var app = HeadlessApp.Start();
        app.Click("Bar");
        Assert.Equal("Bar · around the outside", Text(app, "PatternInfoLabel"));
        Assert.Equal("Ready · bar", Text(app, "StatusLabel"));

        app.Click("Donut");
        app.Click("Outside");
        Assert.Equal("11 lobes · 3 trip(s) · outside", Text(app, "PatternInfoLabel"));
        Assert.Equal("Ready · 11 lobes · 3 trips", Text(app, "StatusLabel"));
    }

    [Fact]
    public void RingAndBarSizes_AreCorrectedAndBadTextReverts()
    {
        var app = HeadlessApp.Start();
        // 20 mm is too small an opening for the wheel with Inside, so the page raises it to 37.
        app.Type("InnerStepper", "20");
        Assert.Equal(37, Find<MmStepper>(app, "InnerStepper").Value);
        Assert.Equal("1 lobes · 36 trip(s) · inside", Text(app, "PatternInfoLabel"));

        // Both the empty text and the non-number revert, so Outer keeps its value.
        app.Type("OuterStepper", "");
        app.Type("OuterStepper", "abc");
        Assert.Equal(96, Find<MmStepper>(app, "OuterStepper").Value);

        app.Click("Bar");
        // A bar is never shorter than it is wide, so width 90 pushes the length up to 90.
        app.Type("WidthStepper", "90");
        Assert.Equal(90, Find<MmStepper>(app, "LengthStepper").Value);
    }

    [Fact]
    public void WheelAndHole_FollowTheSteppersAndTheRuler()
    {
        var app = HeadlessApp.Start();
        app.Type("WheelStepper", "30");
        Assert.Equal("5 lobes · 3 trip(s) · inside", Text(app, "PatternInfoLabel"));

        // The slash scopes the search to the hole stepper's own + button, which adds one 0.5 mm
        // step.
        app.Click("HoleStepper/+");
        Assert.Equal(12.5, Find<MmStepper>(app, "HoleStepper").Value);
        // The ruler's dots are found by their tooltip text.
        app.Click("HoleRuler/5.0 mm from center");
        Assert.Equal(5, Find<MmStepper>(app, "HoleStepper").Value);
        // 99 is clamped for a 30 mm wheel: radius 15 minus the 0.5 mm margin gives 14.5.
        app.Type("HoleStepper", "99");
        Assert.Equal(14.5, Find<MmStepper>(app, "HoleStepper").Value);

        // An empty wheel field reverts to 30, so the pattern line stays the same.
        app.Type("WheelStepper", "");
        Assert.Equal("5 lobes · 3 trip(s) · inside", Text(app, "PatternInfoLabel"));
    }

    [Fact]
    public void InkColour_NewInkTakesTheSwatchOldInkKeepsItsOwn()
    {
        var app = StartSettled();
        app.Slide("SpeedSlider", 20);
        app.Click("PlayBtn");
        Wait(app, 0.5);
        app.Click("PauseBtn");
        app.Click("ColorPalette/Blue");
        // A baseline, so only blue added by the second run is counted.
        int blueBeforeDrawing = Count(Frame(app), BlueInk);
        app.Click("PlayBtn");
        Wait(app, 1);
        app.Click("PauseBtn");

        using var frame = Frame(app);
        // Red drawn before the switch must still be on the paper.
        Assert.True(Count(frame, RedInk) > 100);
        Assert.True(Count(frame, BlueInk) > blueBeforeDrawing + 250);
    }

    [Fact]
    public void Paper_SwatchChangesTheBackground()
    {
        var app = HeadlessApp.Start();
        app.Click("BackgroundPalette/Navy");

        using var frame = Frame(app);
        Assert.True(Near(frame.GetPixel(3, 3), new SKColor(10, 22, 46)));
    }

    [Fact]
    public void InkKeptHint_ShowsWhenPausedMidDrawingThenHides()
    {
        var app = HeadlessApp.Start();
        app.Slide("SpeedSlider", 20);
        app.Click("PlayBtn");
        Wait(app, 0.2);
        app.Click("PauseBtn");
        // A size change while paused partway through a drawing is what brings up the hint.
        app.Type("WheelStepper", "30");

        var hint = Find<Label>(app, "HintLabel");
        Assert.True(hint.IsVisible);
        Assert.Equal("Ink kept · new 30 mm wheel", hint.Text);
        // The hint hides on its own, but only while the dispatcher runs.
        RunUntil(app, () => !hint.IsVisible);
        Assert.False(hint.IsVisible);
    }

    [Fact]
    public void UserGuide_OpensAndCloses()
    {
        var app = HeadlessApp.Start();
        app.Click("?");
        // TopPage is the top modal page, so a different page means the guide is open.
        Assert.NotSame(app.Page, app.TopPage);
        Assert.Contains("User guide", app.Show());

        app.Click("Close");
        Assert.Same(app.Page, app.TopPage);
    }

    [Fact]
    public void PhoneLayout_MovesTheControlsUnderTheCanvas()
    {
        var app = HeadlessApp.Start();
        app.Resize(600, 900);

        // The phone layout moves the control column to row 2 and switches to the compact sizes.
        Assert.Equal(2, Grid.GetRow(Find<Grid>(app, "ControlColumn")));
        Assert.Equal(26, Find<MmStepper>(app, "WheelStepper").HeightRequest);
        Assert.Equal(28, ((Button)Find<FlexLayout>(app, "ColorPalette").Children[0]).WidthRequest);
        Assert.Equal(600, Frame(app).Width);
    }

    /// <summary>
    /// The first frames after a resize are drawn small; this waits for the full-size frame the
    /// canvas settles on, so later frames compare at the same size.
    /// </summary>
    private static HeadlessApp StartSettled()
    {
        var app = HeadlessApp.Start();
        // Called only to wait for the settled frame; the bytes are thrown away.
        FrameBytes(app);
        return app;
    }

    /// <summary>A 40 mm wheel in the 80 mm ring closes in one trip, so a pattern ends in half a second at 20×.</summary>
    private static HeadlessApp ShortPatternAtTopSpeed()
    {
        var app = StartSettled();
        app.Type("WheelStepper", "40");
        app.Slide("SpeedSlider", 20);
        // The wheel and speed changes restart the frame timer, so this waits again before the
        // test's own baseline frame.
        FrameBytes(app);
        return app;
    }

    private static void Wait(HeadlessApp app, double seconds) => app.Dispatcher.RunFor(TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Looks names up on MainPage itself, not on TopPage, so it still finds controls while a modal
    /// page is open.
    /// </summary>
    private static T Find<T>(HeadlessApp app, string name) => (T)app.Page.FindByName(name);

    private static string Text(HeadlessApp app, string label) => Find<Label>(app, label).Text;

    private static void RunUntil(HeadlessApp app, Func<bool> done)
    {
        // RunUntil gives up quietly after ten seconds; the assertion that follows reports the
        // failure.
        var giveUp = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < giveUp)
            app.Dispatcher.RunFor(TimeSpan.FromMilliseconds(20));
    }

    /// <summary>
    /// The frame the user is left with. Each change restarts the canvas's frame timer, and the tick
    /// that queues the last frame also stops it, so once it has stopped one more frame lands. Called
    /// with the timer already stopped, it returns the frame shown.
    /// </summary>
    private static byte[] FrameBytes(HeadlessApp app)
    {
        var image = app.CanvasImage;
        // If one timer or fewer is already running, the loop is skipped and the frame shown now is
        // returned.
        bool running = app.Dispatcher.RunningTimers > 1, stopped = false;
        ImageSource? shownAtStop = null;
        var giveUp = DateTime.UtcNow.AddSeconds(10);
        while (running && DateTime.UtcNow < giveUp)
        {
            app.Dispatcher.RunPending();
            // Whenever more than one timer runs again, the wait starts over; the first poll at one
            // or fewer records the shown source, and a later change of source means the final
            // frame has landed.
            if (app.Dispatcher.RunningTimers > 1)
                stopped = false;
            else if (!stopped)
                (stopped, shownAtStop) = (true, image.Source);
            else if (image.Source != shownAtStop)
                break;
            // The short sleep lets the clock advance so timers come due on later polls.
            Thread.Sleep(1);
        }
        // Frame returns null before any frame has been presented, which the null-forgiving
        // operator does not guard.
        return app.Frame()!;
    }

    private static SKBitmap Frame(HeadlessApp app) => SKBitmap.Decode(FrameBytes(app));

    /// <summary>
    /// Alpha is ignored. For example, (237,10,63) against (220,30,70) gives 17+20+7=44, which is
    /// under 60, so they count as near.
    /// </summary>
    private static bool Near(SKColor a, SKColor b) =>
        System.Math.Abs(a.Red - b.Red) + System.Math.Abs(a.Green - b.Green) + System.Math.Abs(a.Blue - b.Blue) < 60;

    private static int Count(SKBitmap frame, SKColor colour) => frame.Pixels.Count(p => Near(p, colour));

    private static (double X, double Y) Centroid(SKBitmap frame, SKColor colour)
    {
        var pixels = frame.Pixels;
        // A flat pixel index maps to x = i % width and y = i / width: with width 1280, index 2565
        // gives (5, 2).
        var points = Enumerable.Range(0, pixels.Length)
            .Where(i => Near(pixels[i], colour))
            .Select(i => (X: i % frame.Width, Y: i / frame.Width)).ToList();
        return (points.Average(p => p.X), points.Average(p => p.Y));
    }
}
