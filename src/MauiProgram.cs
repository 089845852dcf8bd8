namespace SpiralGraph;

/// <summary>
/// The one app setup that every head starts from (src/WinUI/App calls it on Windows).
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}
