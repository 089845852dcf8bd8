using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace SpiralGraph.WinUI;

/// <summary>
/// Desktop entry point: boots the MAUI app on WinUI 3.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Startup goes through the shared MauiProgram, so every platform uses one app setup.
    /// </summary>
    protected override MauiApp CreateMauiApp()
        => MauiProgram.CreateMauiApp();
}
