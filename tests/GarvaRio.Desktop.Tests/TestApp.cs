using Avalonia;
using Avalonia.Headless;
using GarvaRio.Desktop;

[assembly: AvaloniaTestApplication(typeof(GarvaRio.Desktop.Tests.TestApp))]

namespace GarvaRio.Desktop.Tests;

/// <summary>The desktop's own App (its theme and styles) on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
