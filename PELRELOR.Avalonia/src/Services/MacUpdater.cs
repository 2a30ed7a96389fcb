using System;
using System.IO;
using System.Runtime.InteropServices;
using PELRELOR.Platform.Desktop;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// The Sparkle framework driven through the Objective-C runtime - no Sparkle bindings.
///
/// A machine where Sparkle cannot be loaded gets a null updater, and every caller treats
/// that as "feature unavailable", never an error.
/// </summary>
internal sealed class MacUpdater : IMacUpdater
{
    private readonly nint _controller;

    private MacUpdater(nint controller) => _controller = controller;

    /// <summary>
    /// Starts Sparkle's standard updater controller. Not started outside macOS, when the
    /// data root is overridden, or when the bundled framework is missing or cannot be loaded.
    /// </summary>
    internal static MacUpdater? Start(bool isMacOS)
    {
        // An overridden data root also turns updates off.
        if (!isMacOS || !string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("PELRELOR_AVALONIA_DATA_ROOT")))
        {
            return null;
        }

        // Contents/MacOS -> Contents/Frameworks/Sparkle.framework/Sparkle inside the bundle.
        var framework = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "Frameworks", "Sparkle.framework", "Sparkle"));

        if (!File.Exists(framework) || !NativeLibrary.TryLoad(framework, out _))
        {
            return null;
        }

        // The class exists only after the framework's load above, so the lookup has to come after
        // it.
        var controllerClass = MacObjC.Class("SPUStandardUpdaterController");
        if (controllerClass == 0)
        {
            return null;
        }

        var pool = MacObjC.PushPool();
        try
        {
            var allocated = MacObjC.Send(controllerClass, MacObjC.Selector("alloc"));
            // Passed as nint 1 because BOOL travels as an integer argument through objc_msgSend.
            var startingUpdater = 1; // YES: the updater starts right away
            var initialized = MacObjC.Send(
                allocated,
                MacObjC.Selector("initWithStartingUpdater:updaterDelegate:userDriverDelegate:"),
                startingUpdater, 0, 0);
            // The controller comes from alloc/init and is owned rather than autoreleased, so
            // draining the pool does not free it. It is kept for the object's lifetime.
            return initialized == 0 ? null : new MacUpdater(initialized);
        }
        finally
        {
            MacObjC.PopPool(pool);
        }
    }

    public bool CanCheckForUpdates
    {
        get
        {
            var pool = MacObjC.PushPool();
            try
            {
                var allocated = MacObjC.Send(_controller, MacObjC.Selector("updater"));
                return allocated != 0 && MacObjC.SendForBool(allocated, MacObjC.Selector("canCheckForUpdates"));
            }
            finally
            {
                MacObjC.PopPool(pool);
            }
        }
    }

    public void CheckForUpdates()
    {
        var pool = MacObjC.PushPool();
        try
        {
            // The argument is the action's sender, passed as nil.
            MacObjC.Send(_controller, MacObjC.Selector("checkForUpdates:"), 0);
        }
        finally
        {
            MacObjC.PopPool(pool);
        }
    }
}
