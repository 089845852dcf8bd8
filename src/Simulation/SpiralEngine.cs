/*
 * Simulates a wheel rolling inside or outside a fixed ring, or around a bar, and records the pen's
 * path as colored ink strokes. A single lock serializes all state, so a UI timer can call Update
 * while other code reads snapshots. Update advances _sessionParam, and SampleCurrentUnlocked
 * places the pen through ComputeLocalUnlocked and appends points to the active stroke.
 * RecomputePeriod sets the parameter length of one closed pattern, where forward play stops unless
 * DrawForever is set. Reverse play moves the parameter back while TrimInkUnlocked removes later
 * ink. Stroke points are kept in local coordinates, and only SnapshotPose adds FixedOrigin.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using SkiaSharp;
using SpiralGraph.Catalog;
using SpiralGraph.Math;
using SpiralGraph.Models;

namespace SpiralGraph.Simulation;

public sealed class SpiralEngine
{
    /// <summary>
    /// Every public property and method takes this lock, and the private helpers are called with it
    /// already held.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Strokes are kept in drawing order, and a new one starts whenever the color, the geometry or
    /// the pass changes, so each stroke has a single color.
    /// </summary>
    private readonly List<InkStroke> _strokes = new();
    /// <summary>
    /// This is the stroke that receives new points, normally the last entry of _strokes.
    /// </summary>
    private InkStroke? _activeStroke;
    /// <summary>
    /// Index of the first stroke of the current pass. Reverse trims only from here on, so the ink
    /// of earlier completed passes stays.
    /// </summary>
    private int _passStart;

    private DrawingSetup _setup;
    private SKColor _inkColor;
    /// <summary>
    /// Position along the pattern in the current pass, starting at 0; it can exceed _totalParameter
    /// only while drawing forever. Each InkPoint stores it as Theta, which is what reverse trimming
    /// compares against.
    /// </summary>
    private double _sessionParam;
    /// <summary>
    /// Parameter length of one closed pattern: a ring period from SpiroMath, or the stadium
    /// perimeter for bar and rack setups.
    /// </summary>
    private double _totalParameter;
    private bool _isPlaying;
    private bool _isComplete;
    /// <summary>
    /// +1 for forward play and -1 for reverse.
    /// </summary>
    private int _direction = 1;
    private bool _drawForever;
    private double _speed = 1.0;
    /// <summary>
    /// Offset added to the center and pen only in SnapshotPose; stroke points never include it.
    /// </summary>
    private Vector2 _fixedOrigin = Vector2.Zero;

    /// <summary>
    /// Upper bound on the samples taken in one Update call.
    /// </summary>
    private const int MaxSubsteps = 24;
    /// <summary>
    /// Parameter units per second at Speed 1 for ring modes. Bar and rack modes use BaseBarSpeed
    /// instead, because their parameter runs along a perimeter length.
    /// </summary>
    private const double BaseOmega = 0.65;
    private const double BaseBarSpeed = 28.0;
    private const float MaxInkSpacing = 1.1f;

    /// <summary>
    /// Starts paused with a sanitized default setup and the first catalog ink, and with one stroke
    /// that already holds the pen's point at parameter 0.
    /// </summary>
    public SpiralEngine()
    {
        _setup = DimensionRules.Sanitize(new DrawingSetup());
        _inkColor = GearCatalog.InkColors[0].ToSkColor();
        RecomputePeriod();
        BeginStroke();
        SampleCurrentUnlocked(force: true);
        _isPlaying = false;
    }

    public DrawingSetup Setup { get { lock (_lock) return _setup.Clone(); } }
    public SKColor InkColor { get { lock (_lock) return _inkColor; } }
    /// <summary>
    /// Values are clamped to 1..20, so setting 25 stores 20 and setting 0 stores 1.
    /// </summary>
    public double Speed { get { lock (_lock) return _speed; } set { lock (_lock) _speed = System.Math.Clamp(value, 1.0, 20.0); } }
    public bool IsPlaying { get { lock (_lock) return _isPlaying; } }
    public bool IsComplete { get { lock (_lock) return _isComplete; } }
    public bool IsReversing { get { lock (_lock) return _direction < 0; } }
    public int Direction { get { lock (_lock) return _direction; } }
    public bool DrawForever
    {
        get { lock (_lock) return _drawForever; }
        // Clearing the completion flag lets PlayForward continue past the period instead of
        // starting a new pass.
        set { lock (_lock) { _drawForever = value; if (value) _isComplete = false; } }
    }
    public double SessionParameter { get { lock (_lock) return _sessionParam; } }
    /// <summary>
    /// This is the displayed parameter: wrapped into one period while drawing forever, otherwise
    /// clamped to 0..total.
    /// </summary>
    public double Parameter { get { lock (_lock) return DisplayParameterUnlocked(); } }
    public double TotalParameter { get { lock (_lock) return _totalParameter; } }
    public double Progress
    {
        get
        {
            lock (_lock)
            {
                if (_totalParameter <= 0) return 0;
                // For example, a displayed parameter of 3.0 with a total of 12.0 gives 0.25.
                return System.Math.Clamp(DisplayParameterUnlocked() / _totalParameter, 0.0, 1.0);
            }
        }
    }
    public Vector2 FixedOrigin { get { lock (_lock) return _fixedOrigin; } set { lock (_lock) _fixedOrigin = value; } }

    public MeshMode Mode { get { lock (_lock) return _setup.Mode; } }
    public FixedShapeKind FixedKind { get { lock (_lock) return _setup.Kind; } }

    public int LobeCount
    {
        get
        {
            lock (_lock)
            {
                if (_setup.Kind == FixedShapeKind.Bar || _setup.Mode == MeshMode.Rack)
                    return 0;
                // Diameters are truncated to int before the lobe math, so 52.7 mm counts as 52.
                int d = (int)_setup.WheelDiameterMm;
                return _setup.Mode == MeshMode.Outside
                    ? SpiroMath.LobeCountOutside((int)_setup.DonutOuterMm, d)
                    : SpiroMath.LobeCountInside((int)_setup.DonutInnerMm, d);
            }
        }
    }

    public int ClosureOrbits
    {
        get
        {
            lock (_lock)
            {
                // A bar or rack path closes after one trip around the stadium.
                if (_setup.Kind == FixedShapeKind.Bar || _setup.Mode == MeshMode.Rack)
                    return 1;
                int d = (int)_setup.WheelDiameterMm;
                return _setup.Mode == MeshMode.Outside
                    ? SpiroMath.ClosureOrbitsOutside((int)_setup.DonutOuterMm, d)
                    : SpiroMath.ClosureOrbitsInside((int)_setup.DonutInnerMm, d);
            }
        }
    }

    /// <summary>
    /// After a completed pass this resets to 0 and starts a new pass. _passStart marks the new pass
    /// so reverse never trims the ink of earlier passes. Otherwise it just resumes from the current
    /// parameter.
    /// </summary>
    public void PlayForward()
    {
        lock (_lock)
        {
            _direction = 1;
            if (_isComplete)
            {
                _sessionParam = 0;
                _isComplete = false;
                _passStart = _strokes.Count;
                BeginStroke();
                SampleCurrentUnlocked(force: true);
            }
            _isComplete = false;
            _isPlaying = true;
        }
    }

    public void PlayReverse()
    {
        lock (_lock)
        {
            // At the start there is nothing to undo, so only the direction is recorded and
            // playback stays paused.
            if (_sessionParam <= 1e-9)
            {
                _sessionParam = 0;
                _isPlaying = false;
                _direction = -1;
                return;
            }
            _direction = -1;
            _isComplete = false;
            _isPlaying = true;
        }
    }

    public void Pause()
    {
        lock (_lock) { _isPlaying = false; }
    }

    /// <summary>
    /// Pausing keeps the current direction. Resuming always plays forward, with the same restart
    /// rule as PlayForward.
    /// </summary>
    public void TogglePlayPause()
    {
        lock (_lock)
        {
            if (_isPlaying)
            {
                _isPlaying = false;
                return;
            }
            _direction = 1;
            if (_isComplete)
            {
                _sessionParam = 0;
                _isComplete = false;
                _passStart = _strokes.Count;
                BeginStroke();
                SampleCurrentUnlocked(force: true);
            }
            _isComplete = false;
            _isPlaying = true;
        }
    }

    /// <summary>
    /// Drops all ink and returns to parameter 0. Setup, color, speed and origin are kept.
    /// </summary>
    public void ClearAndReset()
    {
        lock (_lock)
        {
            _strokes.Clear();
            _activeStroke = null;
            _passStart = 0;
            _sessionParam = 0;
            _isComplete = false;
            _isPlaying = false;
            _direction = 1;
            BeginStroke();
            SampleCurrentUnlocked(force: true);
        }
    }

    public void SetInkColor(SKColor color)
    {
        lock (_lock)
        {
            // Setting the same color again is ignored, so no empty strokes pile up.
            if (_inkColor.Equals(color)) return;
            _inkColor = color;
            // A new stroke keeps the earlier ink in its old color. The forced point makes the new
            // stroke begin exactly at the pen.
            BeginStroke();
            SampleCurrentUnlocked(force: true);
        }
    }

    public void SetSetup(DrawingSetup setup)
    {
        lock (_lock)
        {
            var s = DimensionRules.Sanitize(setup);
            // Setups with the same geometry are ignored, so the stroke and the parameter stay
            // unchanged.
            if (_setup.SameGeometry(s)) return;
            _setup = s;
            RecomputePeriod();
            // The parameter is clamped into the new period and completion is re-derived. For
            // example, a parameter of 40 with a new total of 30 becomes 30 and is marked complete.
            if (!_drawForever && _sessionParam > _totalParameter)
                _sessionParam = _totalParameter;
            _isComplete = !_drawForever && _sessionParam >= _totalParameter - 1e-9 && _totalParameter > 0;
            // A fresh stroke keeps the line from joining the pen's old position under the previous
            // geometry to its new position.
            BeginStroke();
            SampleCurrentUnlocked(force: true);
        }
    }

    public void Update(double dt)
    {
        if (dt <= 0) return;
        lock (_lock)
        {
            if (!_isPlaying) return;
            // Long frames are capped at 0.05 s (0.2 s becomes 0.05 s), so a stall cannot jump the
            // pen far ahead.
            dt = System.Math.Min(dt, 0.05);

            double omega = (_setup.Kind == FixedShapeKind.Bar || _setup.Mode == MeshMode.Rack)
                ? BaseBarSpeed
                : BaseOmega;
            // For example, a ring at speed 2 with dt 0.05 gives 0.65 × 2 × 0.05 = 0.065.
            double step = omega * _speed * dt * _direction;
            // Reverse adds no ink; it only moves the parameter and trims. Reaching 0 pauses
            // without marking the pass complete.
            if (_direction < 0)
            {
                double next = _sessionParam + step;
                if (next <= 0)
                {
                    _sessionParam = 0;
                    _isPlaying = false;
                    _isComplete = false;
                    TrimInkUnlocked();
                    return;
                }
                _sessionParam = next;
                TrimInkUnlocked();
                return;
            }

            double target = _sessionParam + step;
            // Without DrawForever, the target stops at exactly one period and playback ends as
            // complete.
            if (!_drawForever && target >= _totalParameter)
            {
                target = _totalParameter;
                _isComplete = true;
                _isPlaying = false;
            }

            double advance = System.Math.Abs(target - _sessionParam);
            // Substeps come from ceil(advance / 0.02 × speed), clamped to 2..24. The example above
            // gives 0.065 / 0.02 × 2 = 6.5, so 7 substeps; a bar step at speed 1 (1.4) gives 70,
            // which caps at 24.
            int steps = System.Math.Max(2, (int)System.Math.Ceiling(advance / 0.02 * _speed));
            steps = System.Math.Clamp(steps, 2, MaxSubsteps);
        double from = _sessionParam;
        // Each substep is sampled without force, so the spacing filter in SampleCurrentUnlocked
        // decides which points are kept.
        for (int i = 1; i <= steps; i++)
        {
            _sessionParam = from + (target - from) * ((double)i / steps);
            SampleCurrentUnlocked(force: false);
        }
        // Setting the target directly avoids rounding drift from the interpolation.
        _sessionParam = target;
        }
    }

    // maxPoints > 0 downsamples polylines for lighter rendering during play.
    public IReadOnlyList<InkStroke> SnapshotStrokes()
        => SnapshotStrokesForRender(int.MaxValue);

    /// <summary>
    /// Returns copies, so a renderer on another thread can read them without the lock. Every stroke
    /// is thinned by one factor, ceil(total / maxPoints): 10000 points with maxPoints 4000 keeps
    /// every third point. Each stroke's last point is appended when the stride skips it, and
    /// strokes left with fewer than two points are omitted.
    /// </summary>
    public IReadOnlyList<InkStroke> SnapshotStrokesForRender(int maxPoints)
    {
        lock (_lock)
        {
            if (_strokes.Count == 0)
                return Array.Empty<InkStroke>();

            int total = 0;
            foreach (var s in _strokes) total += s.Points.Count;
            int decimate = 1;
            if (maxPoints > 0 && total > maxPoints)
                decimate = System.Math.Max(1, (int)System.Math.Ceiling(total / (double)maxPoints));

            var copies = new List<InkStroke>(_strokes.Count);
            foreach (var s in _strokes)
            {
                if (s.Points.Count == 0) continue;
                var copy = new InkStroke(s.Color);
                int n = s.Points.Count;
                // n / decimate + 2 leaves room for the stride points plus an appended last point.
                copy.Points.Capacity = n / decimate + 2;
                for (int i = 0; i < n; i += decimate)
                    copy.Points.Add(s.Points[i]);
                if (n > 0 && (n - 1) % decimate != 0)
                    copy.Points.Add(s.Points[n - 1]);
                if (copy.Points.Count >= 2)
                    copies.Add(copy);
            }
            return copies;
        }
    }

    /// <summary>
    /// Gathers geometry and playback state under one lock, so the renderer sees a single consistent
    /// instant. Radii are half the stored diameters.
    /// </summary>
    public GearPose SnapshotPose()
    {
        lock (_lock)
        {
            ComputeLocalUnlocked(out var center, out var pen, out var spin);
            double wheelR = _setup.WheelDiameterMm * 0.5;
            var chips = DimensionRules.HoleChips(_setup.WheelDiameterMm);
            return new GearPose(
                _fixedOrigin,
                _fixedOrigin + center,
                spin,
                _fixedOrigin + pen,
                wheelR,
                _setup.DonutInnerMm * 0.5,
                _setup.DonutOuterMm * 0.5,
                _setup.BarLengthMm,
                _setup.BarWidthMm,
                _setup.HoleDistanceMm,
                chips,
                DimensionRules.VisualTeeth(_setup.WheelDiameterMm),
                DimensionRules.VisualTeeth(_setup.DonutInnerMm),
                DimensionRules.VisualTeeth(_setup.DonutOuterMm),
                _setup.Mode,
                _setup.Kind,
                DisplayParameterUnlocked(),
                _totalParameter,
                _sessionParam,
                _isPlaying,
                _isComplete,
                _direction < 0,
                _inkColor);
        }
    }

    /// <summary>
    /// Returns a radius around the origin that contains the drawing, for fitting the view. Bars use
    /// the half diagonal plus wheel radius, hole distance and an 8 mm margin. Inside mode also
    /// covers the ring's outer edge, and both ring modes add a fraction of the wheel radius.
    /// </summary>
    public double PatternExtent()
    {
        lock (_lock)
        {
            double wheelR = _setup.WheelDiameterMm * 0.5;
            double d = _setup.HoleDistanceMm;
            if (_setup.Kind == FixedShapeKind.Bar || _setup.Mode == MeshMode.Rack)
            {
                double hx = _setup.BarLengthMm * 0.5;
                double hy = _setup.BarWidthMm * 0.5;
                return System.Math.Sqrt(hx * hx + hy * hy) + wheelR + d + 8;
            }

            if (_setup.Mode == MeshMode.Outside)
            {
                double R = _setup.DonutOuterMm * 0.5;
                return SpiroMath.MaxRadiusOutside(R, wheelR, d) + wheelR * 0.2;
            }

            double ri = _setup.DonutInnerMm * 0.5;
            return System.Math.Max(_setup.DonutOuterMm * 0.5, SpiroMath.MaxRadiusInside(ri, wheelR, d)) + wheelR * 0.15;
        }
    }

    /// <summary>
    /// ComputeLocalUnlocked also uses this value, so while drawing forever the pen retraces the
    /// same period while _sessionParam keeps growing.
    /// </summary>
    private double DisplayParameterUnlocked()
    {
        if (_totalParameter <= 1e-9)
            return 0;
        if (_drawForever)
            return SpiroMath.Wrap(_sessionParam, _totalParameter);
        return System.Math.Clamp(_sessionParam, 0.0, _totalParameter);
    }

    private void BeginStroke()
    {
        _activeStroke = new InkStroke(_inkColor);
        _strokes.Add(_activeStroke);
    }

    /// <summary>
    /// The checks below restore an active stroke, or re-add it to the list, when it is missing.
    /// </summary>
    private void SampleCurrentUnlocked(bool force)
    {
        if (_activeStroke is null)
            _activeStroke = new InkStroke(_inkColor);
        if (!_strokes.Contains(_activeStroke))
            _strokes.Add(_activeStroke);

        ComputeLocalUnlocked(out _, out var pen, out _);
        var point = new InkPoint(pen, _inkColor, _sessionParam);

        // Distances are compared squared. Moves shorter than sqrt(0.012) ≈ 0.11 are skipped, and
        // moves longer than sqrt(4.84) = 2.2 get a midpoint first. The midpoint carries the
        // current parameter, so trimming removes it together with the new point.
        if (!force && _activeStroke.Points.Count > 0)
        {
            var last = _activeStroke.Points[^1].Position;
            float dx = pen.X - last.X, dy = pen.Y - last.Y;
            float dist = dx * dx + dy * dy;
            if (dist < 0.012f) return;

            if (dist > 4.84f)
            {
                var mid = new Vector2((last.X + pen.X) * 0.5f, (last.Y + pen.Y) * 0.5f);
                _activeStroke.Points.Add(new InkPoint(mid, _inkColor, _sessionParam));
            }
        }
        _activeStroke.Points.Add(point);
    }

    /// <summary>
    /// Walks the current pass from its last stroke back to _passStart, popping points whose Theta
    /// lies past the parameter and removing strokes that empty out.
    /// </summary>
    private void TrimInkUnlocked()
    {
        for (int i = _strokes.Count - 1; i >= _passStart; i--)
        {
            var s = _strokes[i];
            // Drops points of this pass sampled beyond the current position and removes strokes
            // that become empty.
            while (s.Points.Count > 0 && s.Points[^1].Theta > _sessionParam + 1e-9)
                s.Points.RemoveAt(s.Points.Count - 1);
            if (s.Points.Count == 0)
                _strokes.RemoveAt(i);
        }
        // Continues on the pass's last stroke when one is left in the current color. Otherwise it
        // opens a new stroke at the pen, so the next forward play joins on.
        _activeStroke = _strokes.Count > _passStart ? _strokes[^1] : null;
        if (_activeStroke is null || !_activeStroke.Color.Equals(_inkColor))
        {
            BeginStroke();
            SampleCurrentUnlocked(force: true);
        }
    }

    /// <summary>
    /// Computes wheel center, pen and wheel spin relative to the fixed shape's center: along a
    /// stadium for bar and rack setups, as an epitrochoid outside the ring, and as a hypotrochoid
    /// inside it.
    /// </summary>
    private void ComputeLocalUnlocked(out Vector2 center, out Vector2 pen, out double spin)
    {
        double wheelR = _setup.WheelDiameterMm * 0.5;
        double d = _setup.HoleDistanceMm;
        double theta = DisplayParameterUnlocked();

        if (_setup.Kind == FixedShapeKind.Bar || _setup.Mode == MeshMode.Rack)
        {
            var pose = SpiroMath.StadiumAround(_setup.BarLengthMm, _setup.BarWidthMm, wheelR, d, theta);
            center = pose.Center;
            pen = pose.Pen;
            spin = pose.Spin;
            return;
        }

        if (_setup.Mode == MeshMode.Outside)
        {
            double R = _setup.DonutOuterMm * 0.5;
            center = SpiroMath.RollingCenterOutside(R, wheelR, theta);
            spin = SpiroMath.RollingSpinOutside(R, wheelR, theta);
            pen = SpiroMath.Epitrochoid(R, wheelR, d, theta);
        }
        else
        {
            double Ri = _setup.DonutInnerMm * 0.5;
            center = SpiroMath.RollingCenterInside(Ri, wheelR, theta);
            spin = SpiroMath.RollingSpinInside(Ri, wheelR, theta);
            pen = SpiroMath.Hypotrochoid(Ri, wheelR, d, theta);
        }
    }

    private void RecomputePeriod()
    {
        if (_setup.Kind == FixedShapeKind.Bar || _setup.Mode == MeshMode.Rack)
        {
            _totalParameter = SpiroMath.StadiumPerimeter(_setup.BarLengthMm, _setup.BarWidthMm);
            return;
        }

        // Diameters are truncated to int here as well, matching LobeCount and ClosureOrbits.
        int d = (int)_setup.WheelDiameterMm;
        if (_setup.Mode == MeshMode.Outside)
            _totalParameter = SpiroMath.TotalThetaOutside((int)_setup.DonutOuterMm, d);
        else
            _totalParameter = SpiroMath.TotalThetaInside((int)_setup.DonutInnerMm, d);
    }
}
