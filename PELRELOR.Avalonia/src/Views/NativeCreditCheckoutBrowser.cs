/*
 * Wraps a native web view as a credit checkout browser and re-raises its navigation, completion
 * and popup events as checkout event args for subscribers. When the view asks for its environment,
 * dev tools are turned off and each known platform gets non-persistent browsing storage. On
 * Windows, the view also gets its own user data folder under the cache root. Dispose stops the
 * view, then hides it.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform;
using PELRELOR.Contracts;
using PELRELOR.Platform.Desktop;
using PELRELOR.ViewModel.Accounts;

namespace PELRELOR.Avalonia.Views;

internal sealed class NativeCreditCheckoutBrowser : ICreditCheckoutBrowser
{
    private readonly NativeWebView _view = new() { Name = "CommerceNativeWebView" };

    public Control View => _view;

    public event EventHandler<CreditCheckoutNavigationEventArgs>? NavigationStarting;
    public event EventHandler<CreditCheckoutCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CreditCheckoutPopupEventArgs>? NewWindowRequested;

    public NativeCreditCheckoutBrowser()
    {
        _view.NavigationStarted += OnNavigationStarting;
        _view.NavigationCompleted += OnNavigationCompleted;
        _view.NewWindowRequested += OnNewWindowRequested;
        _view.EnvironmentRequested += OnEnvironmentRequested;
    }

    private void OnNavigationStarting(object? _, WebViewNavigationStartingEventArgs e)
    {
        // Only absolute URIs become a string; a relative or null request passes null to the policy
        // checks.
        var url = e.Request is { IsAbsoluteUri: true } uri ? uri.AbsoluteUri : null;
        if (CreditCheckoutNavigationPolicy.IsSuccessCallback(url) || CreditCheckoutNavigationPolicy.IsCancel(url))
            e.Cancel = true;

        var args = new CreditCheckoutNavigationEventArgs(e.Request);
        NavigationStarting?.Invoke(this, args);
        // The subscriber's Cancel value is copied back to the native event.
        e.Cancel = args.Cancel;
    }

    private void OnNavigationCompleted(object? _, WebViewNavigationCompletedEventArgs e)
        => NavigationCompleted?.Invoke(this, new CreditCheckoutCompletedEventArgs(e.Request, e.IsSuccess));

    private void OnNewWindowRequested(object? _, WebViewNewWindowRequestedEventArgs e)
    {
        NewWindowRequested?.Invoke(this, new CreditCheckoutPopupEventArgs(e.Request));
        // Marked handled even with no subscribers, so the native view never opens a window of its
        // own.
        e.Handled = true;
    }

    private static void OnEnvironmentRequested(object? _, WebViewEnvironmentRequestedEventArgs e)
    {
        // Applies on every platform, including ones the switch does not match.
        e.EnableDevTools = false;
        switch (e)
        {
            case WindowsWebView2EnvironmentRequestedEventArgs windows:
                ConfigureWindowsProfile(new DesktopStoragePaths(),
                    folder => windows.UserDataFolder = folder,
                    value => windows.IsInPrivateModeEnabled = value);
                break;
            case AppleWKWebViewEnvironmentRequestedEventArgs apple:
                apple.NonPersistentDataStore = true;
                break;
            case GtkWebViewEnvironmentRequestedEventArgs gtk:
                gtk.EphemeralDataManager = true;
                break;
        }
    }

    /// <summary>
    /// Folder and private mode are set before the directory is created, so both callbacks run even
    /// if creation fails. For example, a CacheRoot of C:\cache gives
    /// C:\cache\temp_files\CreditCheckout.WebView2. IO, access and security errors return false;
    /// any other exception propagates.
    /// </summary>
    internal static bool ConfigureWindowsProfile(IStoragePaths paths, Action<string> setFolder,
        Action<bool> setPrivate)
    {
        var folder = Path.GetFullPath(Path.Combine(paths.CacheRoot, "temp_files", "CreditCheckout.WebView2"));
        setFolder(folder);
        setPrivate(true);
        try
        {
            Directory.CreateDirectory(folder);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    public void Navigate(Uri uri) => _view.Navigate(uri);

    public void Dispose()
    {
        // The finally block hides the view even if Stop throws.
        try { _view.Stop(); }
        finally { _view.IsVisible = false; }
    }
}
