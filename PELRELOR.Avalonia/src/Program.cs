/*
 * Program entry point. On macOS it can run a keychain self-test or a keyboard self-test and exit
 * with that test's code instead of starting the UI. Otherwise it applies language and string
 * settings and starts the Avalonia desktop app.
 */
using Avalonia;
using Avalonia.Logging;
using System;
using PELRELOR.Avalonia.Services;
using PELRELOR.Platform.Desktop.Keychain;

namespace PELRELOR.Avalonia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (OperatingSystem.IsMacOS() && KeychainSelfTest.IsRequested())
        {
            Environment.ExitCode = KeychainSelfTest.Run();
            return;
        }

        // A non-null result means the keyboard self-test ran; its code becomes the exit code.
        if (MacKeyboardSelfTest.RunIfRequested(
            OperatingSystem.IsMacOS(),
            Environment.GetEnvironmentVariable,
            () => OperatingSystem.IsMacOS() ? MacKeyboardSelfTest.Run() : 1) is { } exitCode)
        {
            Environment.ExitCode = exitCode;
            return;
        }

        if (OperatingSystem.IsMacOS())
             MacUiLanguage.Apply();
        // Applied before the app is built and started.
        ActiproStrings.Apply();

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Builds the app with platform detection, the Inter font, trace logging at Warning level, and
    /// the default macOS menu items turned off.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = true })
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
