using Pelnetra.Calculators.Maui.Pages;
using Pelnetra.Calculators.Maui.Services;

namespace Pelnetra.Calculators.Maui;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // App and the pages share one LicenseManager; the Shell's templates resolve the pages.
        builder.Services.AddSingleton<LicenseManager>();
        builder.Services.AddSingleton<SpatialApiClient>();
        builder.Services.AddTransient<MainPage>();
        builder.Services.AddTransient<WelcomeActivationPage>();

        return builder.Build();
    }
}
