/*
 * Connects the page's controls to one SpiralEngine and the SpiralCanvasView that draws it. Setup
 * edits from the steppers, hole chips and piece or mode buttons read the engine's Setup, change
 * one field and go through ApplySetup. ApplySetup hands the setup to the engine, reads it back
 * into the controls, refreshes the labels and asks the canvas to redraw. Transport buttons call
 * the engine's play, pause, reverse and clear methods. While the page is shown, a 100 ms
 * dispatcher timer restyles the transport, refreshes the status line and hides the "ink kept" hint
 * when it expires. Below 720 units of width the page switches to a stacked phone layout with
 * larger swatches and chips.
 */
using Microsoft.Maui.Dispatching;
using System.Numerics;
using SpiralGraph.Catalog;
using SpiralGraph.Math;
using SpiralGraph.Models;
using SkiaSharp;
using SpiralGraph.Simulation;
using SpiralGraph.Views;

namespace SpiralGraph;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The canvas takes this same instance, so setup, ink colour, origin and playback state all
    /// live here, and the page reads them back through the engine.
    /// </summary>
    private readonly SpiralEngine _engine = new();
    private readonly SpiralCanvasView _canvas;
    private IDispatcherTimer? _uiTimer;
    private Button? _selectedColorButton;
    private Button? _selectedBackgroundButton;
    /// <summary>
    /// Set while PushSetupToUi writes stepper values. Any Committed events raised during those
    /// writes are then ignored rather than fed back into ApplySetup.
    /// </summary>
    private bool _suppressSteppers;
    /// <summary>
    /// Kept in step with _engine.DrawForever. Only OnForeverClicked changes it.
    /// </summary>
    private bool _forever;
    /// <summary>
    /// Starts true. OnPreviewClicked is the only place it is pushed to the canvas's
    /// ShowGhostPreview.
    /// </summary>
    private bool _preview = true;
    /// <summary>
    /// Starts false, so the first size change with width under 720 counts as a layout change and
    /// rebuilds the palettes and ruler at phone size.
    /// </summary>
    private bool _phone;
    /// <summary>
    /// A non-empty value means the hint label is showing. The UI tick clears it once
    /// DateTime.UtcNow passes _hintUntil.
    /// </summary>
    private string _inkKeptHint = "";
    private DateTime _hintUntil = DateTime.MinValue;

    public MainPage()
    {
        InitializeComponent();

        // The canvas needs the engine instance, so it is created here; a field initializer cannot
        // refer to _engine.
        _canvas = new SpiralCanvasView(_engine);
        CanvasHost.Content = _canvas;

        // These first builds run with _phone false, so swatches and chips use desktop sizes until
        // OnPageSizeChanged decides otherwise.
        BuildColorPalette();
        BuildBackgroundPalette();
        PushSetupToUi(_engine.Setup);
        RefreshPieceUi();
        RefreshHoleRuler();
        RefreshToggles();
        UpdatePatternInfo();
        UpdateStatus();
        StyleTransport();

        SizeChanged += OnPageSizeChanged;
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        // Skips sizes reported before layout has measured the page, such as -1.
        if (Width <= 1 || Height <= 1)
            return;

        // For example, a width of 600 gives the phone layout and a width of 1024 gives the
        // two-column layout.
        bool phone = Width < 720;
        bool layoutChanged = phone != _phone;
        _phone = phone;

        // Phone layout collapses column 1 to zero width and stacks the canvas in row 1 above the
        // controls in row 2, both spanning the two columns.
        if (phone)
        {
            RootGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            RootGrid.ColumnDefinitions[1].Width = new GridLength(0);
            Grid.SetRow(ControlColumn, 2);
            Grid.SetColumn(ControlColumn, 0);
            Grid.SetColumnSpan(ControlColumn, 2);
            Grid.SetRow(CanvasHost, 1);
            Grid.SetColumn(CanvasHost, 0);
            Grid.SetColumnSpan(CanvasHost, 2);
            // The controls take 28% of the height, kept between 176 and 220. A height of 700 gives
            // 196, 500 gives 140 raised to 176, and 1000 gives 280 lowered to 220.
            ControlColumn.HeightRequest = System.Math.Clamp(Height * 0.28, 176, 220);
        }
        else
        {
            RootGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            RootGrid.ColumnDefinitions[1].Width = new GridLength(248);
            Grid.SetRow(ControlColumn, 1);
            Grid.SetColumn(ControlColumn, 1);
            Grid.SetColumnSpan(ControlColumn, 1);
            Grid.SetRow(CanvasHost, 1);
            Grid.SetColumn(CanvasHost, 0);
            Grid.SetColumnSpan(CanvasHost, 1);
            // -1 clears the fixed height so the control column sizes itself in the side column.
            ControlColumn.HeightRequest = -1;
        }

        // Only crossing the 720 threshold rebuilds, since rebuilding recreates every swatch and
        // chip button at the new size.
        if (layoutChanged)
        {
            SetStepperCompact(phone);
            RebuildPalettes();
            RefreshHoleRuler();
        }
    }

    private void SetStepperCompact(bool phone)
    {
        WheelStepper.SetCompact(phone);
        HoleStepper.SetCompact(phone);
        InnerStepper.SetCompact(phone);
        OuterStepper.SetCompact(phone);
        LengthStepper.SetCompact(phone);
        WidthStepper.SetCompact(phone);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _canvas.Start();
        // Applies the layout for the current size at once instead of waiting for the next
        // SizeChanged.
        OnPageSizeChanged(this, EventArgs.Empty);

        // A new timer is made on every appearance. OnDisappearing stops it, detaches the handler
        // and drops it, so repeated visits do not stack tick handlers.
        _uiTimer = Dispatcher.CreateTimer();
        _uiTimer.Interval = TimeSpan.FromMilliseconds(100);
        _uiTimer.Tick += OnUiTick;
        _uiTimer.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _canvas.Stop();
        if (_uiTimer is not null)
        {
            _uiTimer.Stop();
            _uiTimer.Tick -= OnUiTick;
            _uiTimer = null;
        }
    }

    private void OnUiTick(object? sender, EventArgs e)
    {
        // Hides the hint once the 2.5 second window set in NoteInkKept has passed.
        if (!string.IsNullOrEmpty(_inkKeptHint) && DateTime.UtcNow > _hintUntil)
        {
            _inkKeptHint = "";
            HintLabel.IsVisible = false;
        }

        // Runs on every tick because playback state can change, for example on completion, without
        // any button being pressed.
        StyleTransport();
        UpdateStatus();
    }

    private void RebuildPalettes()
    {
        BuildColorPalette();
        BuildBackgroundPalette();
    }

    private void BuildColorPalette()
    {
        int size = _phone ? 28 : 20;
        ColorPalette.Children.Clear();
        // The old buttons are cleared, so the selection is reset and chosen again below.
        _selectedColorButton = null;
        SKColor current = _engine.InkColor;

        foreach (var choice in GearCatalog.InkColors)
        {
            Color color = Color.FromRgb(choice.R, choice.G, choice.B);
            // Each channel runs 0–255, so the sum is at most 765. A swatch of (250, 240, 230) sums
            // to 720 and is "light", so it gets a grey outline; darker swatches have none.
            bool light = choice.R + choice.G + choice.B > 600;
            Button btn = new()
            {
                BackgroundColor = color,
                WidthRequest = size,
                HeightRequest = size,
                CornerRadius = size / 2,
                Margin = 2,
                Padding = 0,
                BorderWidth = 2,
                BorderColor = light ? Color.FromArgb("#667788") : Colors.Transparent,
                Text = " ",
                MinimumHeightRequest = size,
                MinimumWidthRequest = size,
            };
            ToolTipProperties.SetText(btn, choice.Name);
            // HighlightColorButton reads this tag to restore the right outline when the selection
            // moves away.
            btn.ClassId = light ? "light" : "dark";
            var captured = choice;
            btn.Clicked += (_, _) =>
            {
                _engine.SetInkColor(captured.ToSkColor());
                HighlightColorButton(btn);
                // The hint appears only when paused part way through a drawing; see NoteInkKept.
                NoteInkKept($"Ink kept · {captured.Name}");
                UpdateStatus();
                _canvas.RequestRender();
            };

            ColorPalette.Children.Add(btn);
            // The null check highlights the first swatch, so something is always selected. A later
            // swatch matching the current ink then takes the highlight. With colours A, B, C and
            // ink B, A is marked first and then B; if no swatch matches, A stays marked.
            if (captured.ToSkColor().Equals(current) || _selectedColorButton is null)
                HighlightColorButton(btn);
        }
    }

    private void HighlightColorButton(Button btn)
    {
        // Puts the previous button's outline back to its resting look, grey if light and none if
        // dark.
        if (_selectedColorButton is not null)
            _selectedColorButton.BorderColor = _selectedColorButton.ClassId == "light"
                ? Color.FromArgb("#667788")
                : Colors.Transparent;
        _selectedColorButton = btn;
        btn.BorderColor = Colors.White;
    }

    private void BuildBackgroundPalette()
    {
        int size = _phone ? 28 : 20;
        BackgroundPalette.Children.Clear();
        // ClassId holds the paper name, so the choice made before a layout-change rebuild can be
        // found again by name.
        string? prevId = _selectedBackgroundButton?.ClassId;
        _selectedBackgroundButton = null;

        foreach (var choice in GearCatalog.PaperColors)
        {
            Color color = Color.FromRgb(choice.R, choice.G, choice.B);
            bool light = choice.R + choice.G + choice.B > 600;
            Button btn = new()
            {
                BackgroundColor = color,
                WidthRequest = size,
                HeightRequest = size,
                CornerRadius = size / 2,
                Margin = 2,
                Padding = 0,
                BorderWidth = 2,
                BorderColor = light ? Color.FromArgb("#667788") : Colors.Transparent,
                Text = " ",
                MinimumHeightRequest = size,
                MinimumWidthRequest = size,
                ClassId = choice.Name,
            };
            ToolTipProperties.SetText(btn, choice.Name);
            var captured = choice;
            btn.Clicked += (_, _) =>
            {
                _canvas.PaperColor = captured.ToSkColor();
                HighlightBackgroundButton(btn);
            };

            BackgroundPalette.Children.Add(btn);
            // On the first build there is no previous choice, so "Tan" is highlighted. This only
            // marks the button and does not set the canvas's PaperColor.
            if (choice.Name == prevId || (prevId is null && choice.Name == "Tan"))
                HighlightBackgroundButton(btn);
        }

        // Falls back to the first swatch when neither the previous name nor "Tan" is in the
        // catalog.
        if (_selectedBackgroundButton is null && BackgroundPalette.Children.FirstOrDefault() is Button first)
            HighlightBackgroundButton(first);
    }

    private void HighlightBackgroundButton(Button btn)
    {
        if (_selectedBackgroundButton is not null)
        {
            // MAUI Color channels run from 0 to 1, so 600 / 255 here matches the 600/765 light
            // threshold used when the buttons are built.
            bool light = _selectedBackgroundButton.BackgroundColor.Red + _selectedBackgroundButton.BackgroundColor.Green
                + _selectedBackgroundButton.BackgroundColor.Blue > 600 / 255.0;
            _selectedBackgroundButton.BorderColor = light ? Color.FromArgb("#667788") : Colors.Transparent;
        }
        _selectedBackgroundButton = btn;
        // Paper selection uses a cyan outline, while ink selection uses white.
        btn.BorderColor = Color.FromArgb("#4CC9F0");
    }

    private void PushSetupToUi(DrawingSetup s)
    {
        _suppressSteppers = true;
        WheelStepper.Value = s.WheelDiameterMm;
        InnerStepper.Value = s.DonutInnerMm;
        OuterStepper.Value = s.DonutOuterMm;
        LengthStepper.Value = s.BarLengthMm;
        WidthStepper.Value = s.BarWidthMm;
        // The hole limit is half the wheel diameter minus HoleMinMm, never below HoleMinMm. For a
        // 64 mm wheel it is 32 − HoleMinMm. It is set before Value so the limit matches the new
        // wheel when the hole value is written.
        HoleStepper.Maximum = System.Math.Max(DimensionRules.HoleMinMm, s.WheelDiameterMm / 2.0 - DimensionRules.HoleMinMm);
        HoleStepper.Value = s.HoleDistanceMm;
        _suppressSteppers = false;
    }

    private void RefreshPieceUi()
    {
        DrawingSetup s = _engine.Setup;
        // A bar hides the donut sizes and the inside/outside row, and leaves both mode segments
        // unhighlighted.
        bool isBar = s.Kind == FixedShapeKind.Bar;
        StyleSegment(DonutBtn, !isBar);
        StyleSegment(BarBtn, isBar);
        DonutDims.IsVisible = !isBar;
        BarDims.IsVisible = isBar;
        ModeRow.IsVisible = !isBar;
        StyleSegment(ModeInsideBtn, !isBar && s.Mode == MeshMode.Inside);
        StyleSegment(ModeOutsideBtn, !isBar && s.Mode == MeshMode.Outside);
    }

    private void RefreshToggles()
    {
        StyleChip(ForeverBtn, _forever);
        StyleChip(PreviewBtn, _preview);
    }

    private void RefreshHoleRuler()
    {
        HoleRuler.Children.Clear();
        DrawingSetup s = _engine.Setup;
        // The chip positions depend only on the wheel diameter, so the ruler is rebuilt after
        // every setup change.
        IReadOnlyList<double> chips = DimensionRules.HoleChips(s.WheelDiameterMm);
        int size = _phone ? 36 : 24;

        foreach (double mm in chips)
        {
            // Within 0.26 mm counts as selected and within 1.01 mm as near. With the hole at 10.0,
            // a chip at 10.2 is selected, one at 11.0 is near and one at 11.5 is neither.
            bool selected = System.Math.Abs(mm - s.HoleDistanceMm) < 0.26;
            bool near = !selected && System.Math.Abs(mm - s.HoleDistanceMm) < 1.01;
            Button btn = new()
            {
                WidthRequest = size,
                HeightRequest = size,
                MinimumHeightRequest = size,
                MinimumWidthRequest = size,
                CornerRadius = size / 2,
                Padding = 0,
                BorderWidth = selected ? 2 : 1,
                BorderColor = selected ? Colors.White : Color.FromArgb("#8BA3B8"),
                BackgroundColor = selected
                    ? Color.FromRgb(_engine.InkColor.Red, _engine.InkColor.Green, _engine.InkColor.Blue)
                    : near ? Color.FromArgb("#3D6F8C") : Colors.Transparent,
                Text = " ",
            };
            ToolTipProperties.SetText(btn, $"{mm:0.0} mm from center");
            double captured = mm;
            // A chip click sets the hole distance through the same ApplySetup path as the stepper.
            btn.Clicked += (_, _) => ApplyHole(captured);
            HoleRuler.Children.Add(btn);
        }
    }

    private void ApplyHole(double mm)
    {
        DrawingSetup s = _engine.Setup;
        s.HoleDistanceMm = mm;
        ApplySetup(s, $"Ink kept · hole {mm:0.0} mm");
    }

    private void OnWheelCommitted(object? sender, double value)
    {
        // Each Committed handler follows this pattern: ignore writes made by PushSetupToUi, change
        // one field, then apply.
        if (_suppressSteppers) return;
        DrawingSetup s = _engine.Setup;
        s.WheelDiameterMm = value;
        ApplySetup(s, $"Ink kept · new {value:0} mm wheel");
    }

    private void OnHoleCommitted(object? sender, double value)
    {
        if (_suppressSteppers) return;
        DrawingSetup s = _engine.Setup;
        s.HoleDistanceMm = value;
        ApplySetup(s, $"Ink kept · hole {value:0.0} mm");
    }

    private void OnInnerCommitted(object? sender, double value)
    {
        if (_suppressSteppers) return;
        DrawingSetup s = _engine.Setup;
        s.DonutInnerMm = value;
        ApplySetup(s, "Ink kept · new inner Ø");
    }

    private void OnOuterCommitted(object? sender, double value)
    {
        if (_suppressSteppers) return;
        DrawingSetup s = _engine.Setup;
        s.DonutOuterMm = value;
        ApplySetup(s, "Ink kept · new outer Ø");
    }

    private void OnLengthCommitted(object? sender, double value)
    {
        if (_suppressSteppers) return;
        DrawingSetup s = _engine.Setup;
        s.BarLengthMm = value;
        ApplySetup(s, "Ink kept · new bar length");
    }

    private void OnWidthCommitted(object? sender, double value)
    {
        if (_suppressSteppers) return;
        DrawingSetup s = _engine.Setup;
        s.BarWidthMm = value;
        ApplySetup(s, "Ink kept · new bar width");
    }

    private void OnDonutClicked(object? sender, EventArgs e)
    {
        DrawingSetup s = _engine.Setup;
        s.Kind = FixedShapeKind.Ring;
        // Rack goes with the bar, so returning to the donut from a bar picks Inside. An existing
        // Inside or Outside mode is kept.
        if (s.Mode == MeshMode.Rack)
            s.Mode = MeshMode.Inside;
        ApplySetup(s, "Ink kept · donut");
    }

    private void OnBarClicked(object? sender, EventArgs e)
    {
        DrawingSetup s = _engine.Setup;
        s.Kind = FixedShapeKind.Bar;
        // A bar always meshes in Rack mode.
        s.Mode = MeshMode.Rack;
        ApplySetup(s, "Ink kept · bar");
    }

    private void OnModeInside(object? sender, EventArgs e)
    {
        DrawingSetup s = _engine.Setup;
        // The mode buttons also force the ring shape, so choosing a mode while on a bar switches
        // back to the donut.
        s.Kind = FixedShapeKind.Ring;
        s.Mode = MeshMode.Inside;
        ApplySetup(s, "Ink kept · inside");
    }

    private void OnModeOutside(object? sender, EventArgs e)
    {
        DrawingSetup s = _engine.Setup;
        s.Kind = FixedShapeKind.Ring;
        s.Mode = MeshMode.Outside;
        ApplySetup(s, "Ink kept · outside");
    }

    private void ApplySetup(DrawingSetup s, string hint)
    {
        // The engine takes the setup first. The controls are then filled from _engine.Setup, so
        // they show what the engine holds after SetSetup and not just the requested values.
        _engine.SetSetup(s);
        PushSetupToUi(_engine.Setup);
        RefreshPieceUi();
        RefreshHoleRuler();
        UpdatePatternInfo();
        NoteInkKept(hint);
        UpdateStatus();
        _canvas.RequestRender();
    }

    private void NoteInkKept(string hint)
    {
        // Nothing shows while playing or before any drawing has happened (parameter at or near
        // zero). The hint only appears for a paused drawing in progress.
        if (_engine.IsPlaying || _engine.SessionParameter <= 1e-6)
            return;
        _inkKeptHint = hint;
        // OnUiTick compares against this UTC time to hide the label.
        _hintUntil = DateTime.UtcNow.AddSeconds(2.5);
        HintLabel.Text = hint;
        HintLabel.IsVisible = true;
    }

    private void OnPlayForward(object? sender, EventArgs e)
    {
        _engine.PlayForward();
        // Once drawing resumes the change has been taken up, so the hint goes away.
        ClearHint();
        StyleTransport();
        UpdateStatus();
        _canvas.RequestRender();
    }

    private void OnPause(object? sender, EventArgs e)
    {
        _engine.Pause();
        StyleTransport();
        UpdateStatus();
        _canvas.RequestRender();
    }

    private void OnReverse(object? sender, EventArgs e)
    {
        _engine.PlayReverse();
        ClearHint();
        StyleTransport();
        UpdateStatus();
        _canvas.RequestRender();
    }

    private void OnClear(object? sender, EventArgs e)
    {
        _engine.ClearAndReset();
        ClearHint();
        StyleTransport();
        UpdateStatus();
        _canvas.RequestRender();
    }

    private void OnCenterStator(object? sender, EventArgs e)
    {
        // Puts the fixed piece back at the canvas origin without changing the drawing.
        _engine.FixedOrigin = Vector2.Zero;
        _canvas.RequestRender();
    }

    private void OnForeverClicked(object? sender, EventArgs e)
    {
        _forever = !_forever;
        _engine.DrawForever = _forever;
        RefreshToggles();
        UpdateStatus();
        _canvas.RequestRender();
    }

    private void OnPreviewClicked(object? sender, EventArgs e)
    {
        _preview = !_preview;
        _canvas.ShowGhostPreview = _preview;
        RefreshToggles();
        _canvas.RequestRender();
    }

    private void OnSpeedChanged(object? sender, ValueChangedEventArgs e)
    {
        // Snaps to a whole number from 1 to 20; 7.6 becomes 8. Writing the snapped value back
        // raises ValueChanged again. On that second pass the value already matches, so the 0.01
        // check ends the loop.
        double snapped = System.Math.Clamp(System.Math.Round(e.NewValue), 1, 20);
        if (System.Math.Abs(SpeedSlider.Value - snapped) > 0.01)
            SpeedSlider.Value = snapped;
        _engine.Speed = snapped;
        SpeedLabel.Text = $"{snapped:0}×";
    }

    private async void OnHelpClicked(object? sender, EventArgs e) =>
        await UserGuide.ShowAsync();

    private void ClearHint()
    {
        _inkKeptHint = "";
        HintLabel.IsVisible = false;
    }

    private void StyleTransport()
    {
        // A flag is set for each state the buttons show. Reversing counts only while playing, and
        // forward is playing without reversing.
        bool playing = _engine.IsPlaying;
        bool rev = _engine.IsReversing && playing;
        bool fwd = playing && !rev;
        bool startOfDraw = _engine.SessionParameter <= 1e-6;
        // A pending change is a visible "ink kept" hint while stopped. It marks the Draw button as
        // the next step.
        bool hasPending = !playing && !string.IsNullOrEmpty(_inkKeptHint);

        // Reverse button is the rewind button. Active look while reversing.
        ReverseBtn.IsEnabled = !startOfDraw || rev;
        ReverseBtn.Opacity = ReverseBtn.IsEnabled ? 1.0 : 0.40;
        StyleSegment(ReverseBtn, rev);

        // Pause button. Active look whenever not playing.
        StyleSegment(PauseBtn, !playing);

        // Draw button is the play button. Red while drawing forward, with a pending change, or when done.
        bool redActive = fwd || (!playing && _engine.IsComplete);
        StyleSegment(PlayBtn, redActive || hasPending);
        // The fill is red while stopped at the start or when complete, even if the segment is not
        // active. Paused mid-draw with no hint gives the dark fill; Ready or Done gives red.
        PlayBtn.BackgroundColor = redActive || hasPending || (!playing && (_engine.IsComplete || startOfDraw))
            ? Color.FromArgb("#E63946")
            : Color.FromArgb("#1B3A4B");

        // Tooltip switches to Resume when paused mid-draw, otherwise Draw.
        string label = (!playing && !startOfDraw) ? "Resume" : "Draw";
        ToolTipProperties.SetText(PlayBtn, label);
        SemanticProperties.SetDescription(PlayBtn, label);
    }

    private static void StyleSegment(Button btn, bool active)
    {
        btn.BackgroundColor = active ? Color.FromArgb("#E63946") : Color.FromArgb("#1B3A4B");
        btn.TextColor = Colors.White;
    }

    private static void StyleChip(Button btn, bool active)
    {
        // FromRgba takes 0–255 here, so alpha 77 gives the red tint at about 30% opacity.
        btn.BackgroundColor = active ? Color.FromRgba(230, 57, 70, 77) : Color.FromArgb("#1B3A4B");
        btn.BorderColor = active ? Color.FromArgb("#E63946") : Colors.Transparent;
        btn.BorderWidth = active ? 1 : 0;
        btn.TextColor = Colors.White;
    }

    private void UpdatePatternInfo()
    {
        // Lobe and trip counts apply only to the ring. Either a bar shape or Rack mode shows the
        // fixed bar text.
        if (_engine.FixedKind == FixedShapeKind.Bar || _engine.Mode == MeshMode.Rack)
        {
            PatternInfoLabel.Text = "Bar · around the outside";
            return;
        }

        int lobes = _engine.LobeCount;
        int trips = _engine.ClosureOrbits;
        string where = _engine.Mode == MeshMode.Inside ? "inside" : "outside";
        PatternInfoLabel.Text = $"{lobes} lobes · {trips} trip(s) · {where}";
    }

    private void UpdateStatus()
    {
        string mode;
        // Checks run in order: reverse, then drawing, then done, then paused with progress, then
        // Ready at the start.
        if (_engine.IsPlaying && _engine.IsReversing)
            mode = "Reverse";
        else if (_engine.IsPlaying)
            mode = _engine.DrawForever ? "Drawing ∞" : "Drawing";
        else if (_engine.IsComplete)
            mode = "Done";
        else if (_engine.SessionParameter > 1e-6)
            mode = "Paused";
        else
            mode = "Ready";

        // The bar label depends only on the shape kind. Other shapes show the engine's lobe and
        // trip counts.
        string pattern = _engine.FixedKind == FixedShapeKind.Bar
            ? "bar"
            : $"{_engine.LobeCount} lobes · {_engine.ClosureOrbits} trips";

        StatusLabel.Text = $"{mode} · {pattern}";
    }
}
