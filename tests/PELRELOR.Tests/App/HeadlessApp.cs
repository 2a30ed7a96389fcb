using Avalonia;
using Avalonia.Headless;
using PELRELOR.Tests.App;

[assembly: AvaloniaTestApplication(typeof(HeadlessApp))]

namespace PELRELOR.Tests.App;

/// <summary>
/// The app the [AvaloniaFact] tests run in: the program's own App (its Initialize loads App.axaml
/// with the themes and styles the views read) on Avalonia's headless platform, drawn with Skia so
/// a test can capture frames. Each test gets a fresh App; plain [Fact] tests are not touched.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<PELRELOR.Avalonia.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont();
}
