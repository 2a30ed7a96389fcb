using Avalonia.Controls;
using PELRELOR.Contracts;
using PELRELOR.Platform.Desktop;
using Avalonia.Platform;
using System.IO;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Thin adapter around Avalonia's documented native WebView.
/// Probe owns only browser-profile policy: private/ephemeral storage is
/// requested from the adapter and every app DevTools affordance is disabled.
/// </summary>
internal sealed class NativeProbeWebTranscriptBrowser : IProbeWebTranscriptBrowser
{
    /// <summary>Only the WebView2 and WKWebView adapters are treated as cancelling a navigation reliably.</summary>
    internal static bool CancelsReliably(WebViewAdapterType? type) => type is WebViewAdapterType.WebView2 or WebViewAdapterType.WkWebView;
    /// <summary>
    /// Reads the adapter type at call time; before the adapter exists the type is null and this
    /// reports false.
    /// </summary>
    public bool CancelsNavigationReliably => CancelsReliably(_view.AdapterInfo?.Type);
    private readonly NativeWebView _view;

    public NativeProbeWebTranscriptBrowser()
    {
        _view = new NativeWebView { Name = "ProbeNativeWebView" };
        _view.NavigationStarted += (_, e) =>
        {
            var starting = new ProbeBrowserNavigationStartingEventArgs(e.Request);
            NavigationStarting?.Invoke(this, starting);
            // Copies the subscribers' decision back so a handler setting Cancel actually stops the
            // native navigation.
            e.Cancel = starting.Cancel;
        };
        _view.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, new ProbeBrowserNavigationCompletedEventArgs(e.Request, e.IsSuccess));
        _view.NewWindowRequested += (_, e) =>
        {
            var opening = new ProbeBrowserNewWindowEventArgs(e.Request);
            NewWindowRequested?.Invoke(this, opening);
            // Always marked handled, so the native view never opens its own window; subscribers
            // only observe the request.
            e.Handled = true;
        };
        // A null message body reaches subscribers as an empty string, so handlers never see null.
        _view.WebMessageReceived += (_, e) => MessageReceived?.Invoke(e.Body ?? string.Empty);
        _view.AdapterCreated += (_, _) => { IsCreated = true; AdapterCreated?.Invoke(); };
        _view.AdapterDestroyed += (_, _) => { IsCreated = false; AdapterDestroyed?.Invoke(); };
        _view.EnvironmentRequested += (_, e) =>
        {
            // Set before any platform branch, so every adapter gets the inspector turned off,
            // including ones with no branch below.
            e.EnableDevTools = false;   // production app cannot request the inspector.
            if (e is WindowsWebView2EnvironmentRequestedEventArgs windows)
            {
                // The return value is ignored, so a failed folder creation still leaves the path
                // and private mode set.
                ConfigureWindowsProfile(new DesktopStoragePaths(), folder => windows.UserDataFolder = folder, value => windows.IsInPrivateModeEnabled = value);
            }
            else if (e is AppleWKWebViewEnvironmentRequestedEventArgs apple)
            {
                apple.NonPersistentDataStore = true;
            }
            else if (e is GtkWebViewEnvironmentRequestedEventArgs gtk)
            {
                gtk.EphemeralDataManager = true;
            }
        };
    }

    /// <summary>WebView2 user data is always an explicit cache path inside the PELRELOR
    /// locations contract; its private profile is incognito. No UseTemporaryFolder
    /// or WebView-managed fallback exists: if the cache folder cannot be created,
    /// the method reports false rather than walking back to AppData.</summary>
    internal static bool ConfigureWindowsProfile(
        IStoragePaths paths,
        Action<string> setUserDataFolder,
        Action<bool> setInPrivate)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The full path resolves a relative CacheRoot once, so the same absolute folder is both
        // handed to WebView2 and created.
        var folder = Path.GetFullPath(Path.Combine(paths.CacheRoot, "temp_files", "ProbeCopilot.WebView2"));
        // The folder and private mode are pushed to the adapter before creation is attempted, so
        // they apply even when this returns false.
        setUserDataFolder(folder);
        setInPrivate(true);
        try { Directory.CreateDirectory(folder); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    public event EventHandler<ProbeBrowserNavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<ProbeBrowserNavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<ProbeBrowserNewWindowEventArgs>? NewWindowRequested;
    public event Action<string>? MessageReceived;
    public event Action? AdapterCreated;
    public event Action? AdapterDestroyed;

    public Control View => _view;
    public bool IsCreated { get; private set; }
    public Uri? Source => _view.Source;

    public void Navigate(Uri uri) => _view.Navigate(uri);

    public async Task ExecuteScriptAsync(string script) => await _view.InvokeScript(script);

    public IDisposable BeginReparenting() => _view.BeginReparenting(true);

    public void Dispose()
    {
        // Dispose only stops and hides the view; the control itself stays owned by whatever parent
        // hosts it.
        _view.Stop();
        _view.IsVisible = false;
    }
}
