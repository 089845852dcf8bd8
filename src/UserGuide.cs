/*
 * Builds the guide page anew on each ShowAsync call and pushes it as a modal page over the
 * window's page. The page has a fixed header row holding the title and a Close button, above a
 * scrolling column of bold-heading and text label pairs taken from Sections in order. Colours and
 * the Close button's style are looked up by key in the application's resources at build time, so
 * App's resources must already be loaded and must hold those keys. Close pops the modal through
 * the guide's own Navigation, which leaves the drawing page untouched underneath.
 */
namespace SpiralGraph;

/// <summary>
/// The "?" guide. It is a modal page rather than an alert, because the text is long and scrolls,
/// and Close brings the user back to the drawing as it was.
/// </summary>
public static class UserGuide
{
    /// <summary>
    /// One heading and its text for each group of controls, in the order they stand on screen.
    /// </summary>
    private static readonly (string Heading, string Text)[] Sections =
    [
        ("Status line", "The top bar says what the pen is doing (Ready, Drawing, Drawing ∞, Paused, Reverse or Done) and the pattern: its lobes and trips, or bar."),
        ("◀  ⏸  ▶", "▶ Draw rolls the wheel and the pen inks the paper; after a pause the same button resumes. ⏸ Pause stops the wheel and keeps the ink. ◀ Reverse rolls the wheel back and erases the ink it passes; it is off at the start of a drawing. When the pattern closes the status says Done, and ▶ draws it again over the old ink. The bar under the canvas shows how far the pattern has come."),
        ("Speed", "Sets how fast the wheel rolls, in whole steps from 1× to 20×."),
        ("∞  ◎  Clear  Center", "∞ Draw forever keeps rolling past the point where the pattern closes. ◎ shows or hides the faint preview of the whole pattern. Clear erases all ink and puts the pen back at the start. Drag on the canvas to move the fixed piece across the paper; Center puts it back in the middle."),
        ("Fixed piece", "Donut is a ring: with Inside the wheel rolls around the ring's inner edge, with Outside around its outer edge. Bar is a straight piece with round ends, and the wheel rolls around its outside."),
        ("Sizes", "Inner Ø and Outer Ø size the donut, Length and Width the bar, and Ø the wheel, in whole millimetres from 1 to 100. Use − and +, or type a value and press Enter. Sizes that cannot fit are corrected: the outer edge stays at least 1 mm past the inner one, a bar is never shorter than it is wide, and for Inside the ring's opening stays at least 1 mm wider than the wheel. An empty field, or one that is not a number, goes back to its value."),
        ("Hole", "How far the pen sits from the wheel's centre, in 0.5 mm steps, kept at least 0.5 mm inside the wheel's edge. The row of dots under it is the hole ruler: tap one to put the pen in that hole. The line below gives the lobes of the pattern and the trips the wheel makes around the ring before it closes."),
        ("Ink and paper", "An ink swatch sets the colour of new ink; ink already drawn keeps its own colour. A paper swatch sets the colour of the paper."),
        ("Ink kept", "Change a setting while paused partway through a drawing and the ink drawn so far stays on the paper; a short \"Ink kept\" note says what changed, and ▶ goes on with the new setting."),
    ];

    public static async Task ShowAsync()
    {
        // The guide is pushed onto the first window's page, so a window with a page must exist
        // before this runs.
        Page owner = Application.Current!.Windows[0].Page!;
        var body = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(16, 12) };
        // Each section adds two labels, and the 6-unit top margin on the heading separates it from
        // the previous section's text.
        foreach (var (heading, text) in Sections)
        {
            body.Add(new Label { Text = heading, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Resource("AccentSoft"), Margin = new Thickness(0, 6, 0, 0) });
            body.Add(new Label { Text = text, FontSize = 12, TextColor = Resource("PrimaryText") });
        }

        // A fresh page on every call means nothing, such as the scroll position, carries over from
        // an earlier opening.
        var guide = new ContentPage { BackgroundColor = Resource("PageBackground") };
        var close = new Button { Text = "Close", Style = (Style)Application.Current.Resources["CompactAccentButton"], HorizontalOptions = LayoutOptions.End };
        // PopModalAsync removes whichever modal page is on top, which is this guide as long as
        // nothing has been pushed over it.
        close.Clicked += async (_, _) => await guide.Navigation.PopModalAsync();

        // The header colour is a literal here, not a resource key, so changing the palette in
        // App's resources does not reach it.
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Padding = new Thickness(16, 10), BackgroundColor = Color.FromArgb("#152536") };
        header.Add(new Label { Text = "User guide", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Resource("PrimaryText"), VerticalOptions = LayoutOptions.Center }, 0);
        header.Add(close, 1);

        // The Auto row sizes to the header and the Star row takes the remaining height, which
        // bounds the ScrollView so the long text scrolls while the header stays in place.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        root.Add(header, 0, 0);
        root.Add(new ScrollView { Content = body }, 0, 1);
        guide.Content = root;

        // The await ends once the page is pushed, not when the user closes it.
        await owner.Navigation.PushModalAsync(guide);
    }

    /// <summary>
    /// The key must exist in the application resources and hold a Color, or the lookup and cast
    /// fail.
    /// </summary>
    private static Color Resource(string key) => (Color)Application.Current!.Resources[key];
}
