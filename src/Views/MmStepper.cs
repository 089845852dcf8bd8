using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SpiralGraph.Views;

/// <summary>
/// A millimetre field with − and + buttons. Every way of setting Value goes through one clamp and
/// round, so MainPage only ever receives values inside Minimum..Maximum with DecimalPlaces
/// decimals, and hears of them once, through ValueCommitted.
/// </summary>
public sealed class MmStepper : ContentView
{
    private readonly Button _minus;
    private readonly Button _plus;
    private readonly Entry _entry;
    private double _value;
    private int _decimalPlaces;

    public MmStepper()
    {
        _minus = MakeButton("−", -1);
        _plus = MakeButton("+", 1);
        _entry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            BackgroundColor = Color.FromArgb("#152536"),
            TextColor = Color.FromArgb("#E8F1F8"),
        };
        // Typed text counts once the user is done with it: Enter, or leaving the field.
        _entry.Completed += (_, _) => CommitText();
        _entry.Unfocused += (_, _) => CommitText();

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 4,
        };
        grid.Add(_minus, 0);
        grid.Add(_entry, 1);
        grid.Add(_plus, 2);
        Content = grid;

        SetCompact(false);
        ShowValue();
    }

    /// <summary>
    /// Raised with the new value whenever Value changes, including writes from code; MainPage
    /// ignores its own writes with _suppressSteppers.
    /// </summary>
    public event EventHandler<double>? ValueCommitted;

    public double Minimum { get; set; }

    public double Maximum { get; set; } = 100;

    public double Step { get; set; } = 1;

    public int DecimalPlaces
    {
        get => _decimalPlaces;
        set
        {
            _decimalPlaces = value;
            ShowValue();
        }
    }

    public double Value
    {
        get => _value;
        set
        {
            double v = System.Math.Round(System.Math.Clamp(value, Minimum, Maximum), _decimalPlaces, MidpointRounding.AwayFromZero);
            // The field is rewritten even when the value stays, so rejected or unrounded text
            // never lingers in it.
            bool changed = v != _value;
            _value = v;
            ShowValue();
            if (changed)
                ValueCommitted?.Invoke(this, v);
        }
    }

    /// <summary>
    /// The phone layout's control strip is short, so its steppers get a smaller height and font.
    /// </summary>
    public void SetCompact(bool compact)
    {
        double height = compact ? 26 : 32;
        double font = compact ? 11 : 13;
        foreach (var button in new[] { _minus, _plus })
        {
            button.WidthRequest = height;
            button.HeightRequest = height;
            button.MinimumHeightRequest = height;
            button.MinimumWidthRequest = height;
            button.FontSize = font + 2;
        }
        _entry.HeightRequest = height;
        _entry.FontSize = font;
        HeightRequest = height;
    }

    private Button MakeButton(string text, int direction)
    {
        var button = new Button
        {
            Text = text,
            Padding = 0,
            CornerRadius = 6,
            BackgroundColor = Color.FromArgb("#1B3A4B"),
            TextColor = Colors.White,
        };
        button.Clicked += (_, _) => Value = _value + direction * Step;
        return button;
    }

    private void CommitText()
    {
        // Text that is not a number puts the current value back and commits nothing.
        if (double.TryParse(_entry.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double typed) && double.IsFinite(typed))
            Value = typed;
        else
            ShowValue();
    }

    private void ShowValue() =>
        _entry.Text = _value.ToString("F" + _decimalPlaces, CultureInfo.CurrentCulture);
}
