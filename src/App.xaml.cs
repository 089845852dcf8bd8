namespace SpiralGraph;

/// <summary>
/// Holds the colours and button styles that MainPage.xaml looks up as StaticResources, so they
/// must be loaded before the first page is built.
/// </summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The app has one window, and MainPage is all of it; the guide opens as a modal page on top.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage());
}
