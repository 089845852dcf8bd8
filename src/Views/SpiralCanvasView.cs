/*
 * Shows an engine's drawing in a MAUI view by rendering frames off the UI thread and displaying
 * each one as a JPEG image. A dispatcher timer runs only while the engine plays or _dirty is set.
 * Each tick advances the engine by the elapsed time, and when no frame is pending QueueRender
 * snapshots strokes and pose and renders them on a background task. The finished image is posted
 * back to the main thread. _frameSerial and _presentedSerial count queued and handled frames, so
 * ticks skip rendering while a frame is pending, and a resize or Dispose discards stale ones.
 * Panning moves the engine's FixedOrigin, and no timer runs until Start is called.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.ApplicationModel;
using SkiaSharp;
using System.IO;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using SpiralGraph.Models;
using SpiralGraph.Rendering;
using SpiralGraph.Simulation;

namespace SpiralGraph.Views;

public sealed class SpiralCanvasView : ContentView, IDisposable
{
    private readonly SpiralEngine _engine;
    private readonly Grid _host;
    private readonly Image _image;
    /// <summary>
    /// Incremented for each queued frame, and also on resize and Dispose so that frames already
    /// rendering are discarded.
    /// </summary>
    private int _frameSerial;
    /// <summary>
    /// Highest frame serial whose completion has been handled on the main thread.
    /// </summary>
    private int _presentedSerial;
    private bool _isRunning;
    private bool _disposed;
    private bool _draggingFixed;
    private IDispatcherTimer? _frameTimer;

    // Track last rendered host size
    private double _hostW;
    private double _hostH;
    private double _panLastX;
    private double _panLastY;
    /// <summary>
    /// For 450 ms after a resize the view counts as settling, and it renders smaller frames less
    /// often.
    /// </summary>
    private DateTime _lastSizeChange = DateTime.MinValue;
    private DateTime _lastFrame = DateTime.UtcNow;
    private DateTime _startTime = DateTime.UtcNow;

    // Render when dirty even while engine is not playing (add/remove wheel, color, etc.)
    private bool _dirty = true;
    private bool _showGhostPreview = true;
    /// <summary>
    /// Same color as the #E8D5B7 background of the host and the image (232, 213, 183).
    /// </summary>
    private SKColor _paperColor = new SKColor(232, 213, 183);

    public SpiralCanvasView(SpiralEngine engine)
    {
        _engine = engine;
        _host = new Grid { BackgroundColor = Color.FromArgb("#E8D5B7"), IsClippedToBounds = true };
        // Aspect.Fill stretches the backbuffer, which may be smaller than the view, to the full
        // size. InputTransparent lets pans reach the host grid.
        _image = new Image
        {
            Aspect = Aspect.Fill,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = Color.FromArgb("#E8D5B7"),
            InputTransparent = true,
        };
        _host.Children.Add(_image);

        var pan = new PanGestureRecognizer();
        pan.PanUpdated += OnPanUpdated;
        _host.GestureRecognizers.Add(pan);
        Content = _host;

        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
        IsClippedToBounds = true;
        SizeChanged += OnHostSizeChanged;
    }

    public bool ShowGhostPreview
    {
        get => _showGhostPreview;
        set
        {
            if (_showGhostPreview == value) return;
            _showGhostPreview = value;
            _dirty = true;
            EnsureTimerForWork();
        }
    }

    public SKColor PaperColor
    {
        get => _paperColor;
        set
        {
            if (_paperColor.Equals(value)) return;
            _paperColor = value;
            try
            {
                _host.BackgroundColor = Color.FromRgb(value.Red, value.Green, value.Blue);
                _image.BackgroundColor = _host.BackgroundColor;
            }
            catch { }
            // The flag is set even when the color update throws, so the next frame uses the new
            // paper.
            _dirty = true;
            EnsureTimerForWork();
        }
    }

    public void Start()
    {
        if (_isRunning || _disposed) return;
        _isRunning = true;
        // Resetting the clock keeps the first tick's dt from covering the whole time since
        // construction.
        _lastFrame = DateTime.UtcNow;
        _startTime = DateTime.UtcNow;
        _dirty = true;
        EnsureTimerForWork();
    }

    public void Stop()
    {
        _isRunning = false;
        StopTimer();
    }

    public void RequestRender()
    {
        _dirty = true;
        EnsureTimerForWork();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop leaves _dirty as it is; Start sets it again anyway, so a restart redraws.
        Stop();
        SizeChanged -= OnHostSizeChanged;
        // The background task and the main-thread callback also check _disposed before doing any
        // work.
        Interlocked.Increment(ref _frameSerial);
    }

    /// <summary>
    /// Runs only between Start and Stop, and stops the timer once the engine is idle with nothing
    /// dirty. Otherwise it keeps exactly one repeating timer and refreshes its interval.
    /// </summary>
    private void EnsureTimerForWork()
    {
        if (_disposed || !_isRunning)
            return;
        if (!_engine.IsPlaying && !_dirty)
        {
            // Stop idle polling when fully settled
            StopTimer();
            return;
        }
        if (_frameTimer != null)
        {
            _frameTimer.Interval = GetFrameInterval();
            return;
        }
        _frameTimer = Dispatcher.CreateTimer();
        _frameTimer.Interval = GetFrameInterval();
        _frameTimer.IsRepeating = true;
        _frameTimer.Tick += OnFrameTick;
        _frameTimer.Start();
    }

    private void StopTimer()
    {
        if (_frameTimer == null) return;
        _frameTimer.Stop();
        _frameTimer.Tick -= OnFrameTick;
        _frameTimer = null;
    }

    /// <summary>
    /// 100 ms while settling, 45 ms for small windows, and 66 ms once the longest edge reaches
    /// 1100, where frames cost more.
    /// </summary>
    private TimeSpan GetFrameInterval()
    {
        if (IsSettling()) return TimeSpan.FromMilliseconds(100);
        if (!IsLargeWindow()) return TimeSpan.FromMilliseconds(45);
        return TimeSpan.FromMilliseconds(66);
    }

    private bool IsLargeWindow()
    {
        double hostEdge = System.Math.Max(_hostW, _hostH);
        double viewEdge = System.Math.Max(Width, Height);
        return System.Math.Max(hostEdge, viewEdge) >= 1100;
    }

    private bool IsSettling()
    {
        return (DateTime.UtcNow - _lastSizeChange).TotalMilliseconds < 450;
    }

    /// <summary>
    /// Caps the long edge of the backbuffer at 640 while settling, 1280 for small windows and 960
    /// for large ones.
    /// </summary>
    private int GetMaxBackbufferEdge()
    {
        if (IsSettling()) return 640;
        if (!IsLargeWindow()) return 1280;
        return 960;
    }

    private void OnHostSizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 1 || Height <= 1) return;
        // Changes under 8 units on both axes are ignored.
        if (System.Math.Abs(Width - _hostW) < 8 && System.Math.Abs(Height - _hostH) < 8) return;
        _hostW = Width;
        _hostH = Height;
        _dirty = true;
        _lastSizeChange = DateTime.UtcNow;
        Interlocked.Increment(ref _frameSerial);
        // Marking the newest serial as presented discards any frame of the old size and sets
        // inFlight to 0, so the next tick renders at once.
        _presentedSerial = Volatile.Read(ref _frameSerial);
        EnsureTimerForWork();
    }

    private void OnFrameTick(object? sender, EventArgs e)
    {
        if (!_isRunning || _disposed) return;
        if (Width <= 1 || Height <= 1) return;
        if (_frameTimer != null) _frameTimer.Interval = GetFrameInterval();

        var now = DateTime.UtcNow;
        double dt = (now - _lastFrame).TotalSeconds;
        _lastFrame = now;
        // dt is held to 0..0.1 s here, and Update caps it further at 0.05 s.
        if (dt > 0.1) dt = 0.1;
        if (dt < 0) dt = 0;

        bool playing = _engine.IsPlaying;
        // Exceptions from Update are swallowed so the timer keeps ticking.
        try { if (playing) _engine.Update(dt); } catch { }

        // Drop frame if a prior background encode hasn't presented yet.
        int latest = Volatile.Read(ref _frameSerial);
        int shown = Volatile.Read(ref _presentedSerial);
        int inFlight = latest - shown;
        // Only one background render is pending at a time. While one is, inFlight is positive and
        // the tick only advances the engine.
        if (inFlight == 0 && (playing || _dirty))
            QueueRender();

        // With the engine stopped, nothing dirty and no frame pending, the timer ends, and
        // EnsureTimerForWork restarts it.
        if (!_engine.IsPlaying && !_dirty && inFlight == 0)
            StopTimer();
    }

    private void QueueRender()
    {
        if (_disposed) return;
        // Cleared before snapshotting, so a change made during this render sets the flag again and
        // gets its own frame. While a resize settles it stays set, so the timer runs on and a
        // full-size frame follows the small ones.
        _dirty = IsSettling();

        // Uses the last recorded host size, or the current size when none is recorded. For
        // example, a 1600×900 host in a large window caps at 960, so the scale is 0.6 and the
        // backbuffer is 960×540.
        int bbW = System.Math.Max(2, (int)System.Math.Round(_hostW > 1 ? _hostW : Width));
        int bbH = System.Math.Max(2, (int)System.Math.Round(_hostH > 1 ? _hostH : Height));
        if (bbW < 2) bbW = 400;
        if (bbH < 2) bbH = 300;
        int maxEdge = GetMaxBackbufferEdge();
        double scale = 1.0;
        int longEdge = System.Math.Max(bbW, bbH);
        if (longEdge > maxEdge) scale = (double)maxEdge / longEdge;
        bbW = System.Math.Max(2, (int)System.Math.Round(bbW * scale));
        bbH = System.Math.Max(2, (int)System.Math.Round(bbH * scale));

        IReadOnlyList<InkStroke> strokes;
        GearPose pose;
        try
        {
            // Point budgets follow the edge cap: 640 gives 2500, 960 gives 4000 and 1280 gives
            // 6000.
            int maxPts = maxEdge <= 700 ? 2500 : (maxEdge <= 1000 ? 4000 : 6000);
            strokes = _engine.SnapshotStrokesForRender(maxPts);
            pose = _engine.SnapshotPose();
        }
        catch { return; }

        float time = (float)(DateTime.UtcNow - _startTime).TotalSeconds;
        bool showGhost = _showGhostPreview;
        SKColor paper = _paperColor;
        // The serial is taken after the snapshot. If a resize or Dispose bumps the counter before
        // the task starts, the task skips rendering.
        int serial = Interlocked.Increment(ref _frameSerial);

        _ = Task.Run(() =>
        {
            if (_disposed) return;
            if (serial != Volatile.Read(ref _frameSerial)) return;
            byte[]? jpeg = null;
            try
            {
                var info = new SKImageInfo(bbW, bbH, SKColorType.Bgra8888, SKAlphaType.Premul);
                using var bmp = new SKBitmap(bbW, bbH, SKColorType.Bgra8888, SKAlphaType.Premul);
                using var canvas = new SKCanvas(bmp);
                using var renderer = new SpiralRenderer { ShowGhostPreview = showGhost, PaperColor = paper };
                renderer.Draw(canvas, info, strokes, pose, time);
                using var img = SKImage.FromBitmap(bmp);
                using var data = img.Encode(SKEncodedImageFormat.Jpeg, 90);
                if (data != null) jpeg = data.ToArray();
            }
            catch { }

            // The image is set only if this is still the newest frame. _presentedSerial is raised
            // even for failed or stale frames, so inFlight drops back and rendering continues.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_disposed) return;
                if (serial == Volatile.Read(ref _frameSerial) && jpeg != null)
                {
                    try
                    {
                        var bytes = jpeg;
                        // The factory builds a new MemoryStream over the captured bytes each time
                        // it is called.
                        _image.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                    }
                    catch { }
                }
                if (serial > Volatile.Read(ref _presentedSerial))
                    Interlocked.Exchange(ref _presentedSerial, serial);
            });
        });
    }

    // Nudge-only: drag the fixed shape to reposition its origin.
    private void OnPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        // TotalX and TotalY are cumulative from the start of the gesture, so the last totals are
        // reset at its start and end.
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _draggingFixed = true;
                _panLastX = _panLastY = 0;
                break;
            case GestureStatus.Running:
                if (_draggingFixed)
                    NudgeOrigin((float)e.TotalX, (float)e.TotalY);
                break;
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                _draggingFixed = false;
                _panLastX = _panLastY = 0;
                break;
        }
    }

    /// <summary>
    /// Converts cumulative totals into per-event deltas scaled by 0.45. For example, totals of 10
    /// and then 30 give a delta of 20, which moves the origin 9 units.
    /// </summary>
    private void NudgeOrigin(float totalX, float totalY)
    {
        float dx = (float)(totalX - _panLastX);
        float dy = (float)(totalY - _panLastY);
        _panLastX = totalX;
        _panLastY = totalY;
        const float scale = 0.45f;
        var origin = _engine.FixedOrigin;
        _engine.FixedOrigin = new Vector2(origin.X + dx * scale, origin.Y + dy * scale);
        _dirty = true;
        EnsureTimerForWork();
    }

}
