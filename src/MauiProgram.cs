/*
 * Builds the MAUI app with App as its root and registers ApiService and both view models as
 * singletons, so every resolution returns the same instance for the app's lifetime.
 */
using DorvaRa.Services;
using DorvaRa.ViewModels;

namespace DorvaRa;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddSingleton<ApiService>();
        builder.Services.AddSingleton<LoginViewModel>();
        builder.Services.AddSingleton<DashboardViewModel>();
        return builder.Build();
    }
}
