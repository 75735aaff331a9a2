/*
 * Keeps the injected service provider in a static property so any code can resolve services, and
 * builds each new window around a fresh AppShell.
 */
namespace DorvaRa;

public partial class App : Application
{
    public App(IServiceProvider services)
    {
        Services = services;
        InitializeComponent();
    }

    public static IServiceProvider Services { get; private set; } = null!;

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell());
    }
}
