// Stand-in for the WinUI host: it starts the app as src/WinUI/App does, through
// MauiProgram.CreateMauiApp, gives the page and the canvas the sizes the platform's layout would,
// and passes on clicks, typing, slider moves and drags as the platform would deliver them.
using Microsoft.Maui.Dispatching;
using SpiralGraph;
using SpiralGraph.Views;

namespace HeadlessHost;

public sealed class HeadlessApp
{
    /// <summary>MainPage's top bar: a 28-high button in 6 padding on each side.</summary>
    private const double TopBar = 40;
    private int _gestureId;

    private HeadlessApp(HeadlessDispatcher dispatcher, Window window)
    {
        Dispatcher = dispatcher;
        Page = (MainPage)window.Page!;
    }

    public HeadlessDispatcher Dispatcher { get; }
    public MainPage Page { get; }

    /// <summary>The page the user looks at: the open modal page, else MainPage.</summary>
    public Page TopPage => Page.Navigation.ModalStack.LastOrDefault() ?? Page;

    public View Canvas => ((ContentView)Page.FindByName("CanvasHost")).Content;

    public static HeadlessApp Start(double width = 1280, double height = 800)
    {
        var dispatcher = new HeadlessDispatcher();
        DispatcherProvider.SetCurrent(dispatcher);
        var mauiApp = MauiProgram.CreateMauiApp();
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
        var app = new HeadlessApp(dispatcher, window);
        app.Resize(width, height);
        app.Page.SendAppearing();
        dispatcher.RunPending();
        return app;
    }

    public void Stop() => Page.SendDisappearing();

    public void Resize(double width, double height)
    {
        ((IView)Page).Arrange(new Rect(0, 0, width, height));
        // The canvas fills RootGrid's row 1: beside the side column, or above the control strip
        // once MainPage has moved to the phone layout.
        var root = (Grid)Page.FindByName("RootGrid");
        var controls = (View)Page.FindByName("ControlColumn");
        bool phone = Grid.GetRow(controls) == 2;
        double canvasWidth = phone ? width : width - root.ColumnDefinitions[1].Width.Value;
        double canvasHeight = height - TopBar - (phone ? controls.HeightRequest : 0);
        ((IView)Canvas).Arrange(new Rect(0, TopBar, canvasWidth, canvasHeight));
        Dispatcher.RunPending();
    }

    public string Click(string target)
    {
        int slash = target.IndexOf('/');
        Element scope = slash > 0 ? Named<Element>(target[..slash]) : TopPage;
        string label = slash > 0 ? target[(slash + 1)..] : target;
        var button = Shown(scope).OfType<Button>().FirstOrDefault(b =>
            b.StyleId == label || b.Text == label || ToolTipProperties.GetText(b) as string == label)
            ?? throw new ArgumentException($"no button '{label}' in {scope.StyleId ?? scope.GetType().Name}");
        if (!button.IsEnabled)
            return $"{target} is disabled: not clicked";
        button.SendClicked();
        Dispatcher.RunPending();
        return $"clicked {target}";
    }

    /// <summary>Types into the stepper's field and presses Enter.</summary>
    public string Type(string stepperName, string text)
    {
        var stepper = Named<MmStepper>(stepperName);
        var entry = Shown(stepper).OfType<Entry>().First();
        entry.Text = text;
        entry.SendCompleted();
        Dispatcher.RunPending();
        return $"{stepperName}: {stepper.Value}";
    }

    public string Slide(string sliderName, double value)
    {
        var slider = Named<Slider>(sliderName);
        slider.Value = value;
        Dispatcher.RunPending();
        return $"{sliderName}: {slider.Value}";
    }

    /// <summary>A pan on the canvas: started, running in five steps to (dx, dy), completed.</summary>
    public string Drag(double dx, double dy)
    {
        var view = Shown(Canvas).OfType<View>().First(v => v.GestureRecognizers.OfType<PanGestureRecognizer>().Any());
        IPanGestureController pan = view.GestureRecognizers.OfType<PanGestureRecognizer>().First();
        int id = ++_gestureId;
        pan.SendPanStarted(view, id);
        for (int i = 1; i <= 5; i++)
        {
            pan.SendPan(view, dx * i / 5, dy * i / 5, id);
            Dispatcher.RunPending();
        }
        pan.SendPanCompleted(view, id);
        Dispatcher.RunPending();
        return $"dragged {dx} {dy}";
    }

    /// <summary>The text of each visible label on the top page, then each visible stepper's value.</summary>
    public IEnumerable<string> Show()
    {
        var shown = Shown(TopPage).ToList();
        foreach (var label in shown.OfType<Label>().Where(l => !string.IsNullOrEmpty(l.Text)))
            yield return label.Text;
        foreach (var stepper in shown.OfType<MmStepper>())
            yield return $"{stepper.StyleId}: {stepper.Value}";
    }

    /// <summary>The Image that shows the canvas's frames.</summary>
    public Image CanvasImage => Shown(Canvas).OfType<Image>().First();

    /// <summary>The JPEG frame the canvas last presented, or null before the first one.</summary>
    public byte[]? Frame()
    {
        if (CanvasImage.Source is not StreamImageSource source)
            return null;
        using var stream = source.Stream(CancellationToken.None).GetAwaiter().GetResult();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private T Named<T>(string name) where T : Element =>
        Shown(TopPage).OfType<T>().FirstOrDefault(e => e.StyleId == name)
        ?? throw new ArgumentException($"no {typeof(T).Name} named '{name}'");

    /// <summary>The element and what is inside it, leaving out whatever is hidden.</summary>
    private static IEnumerable<Element> Shown(Element root)
    {
        if (root is VisualElement { IsVisible: false })
            yield break;
        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var element in Shown(child))
                yield return element;
    }
}
