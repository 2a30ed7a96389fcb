/*
 * Embeds a credit checkout page in a browser control whose lifetime follows AccountCommerceVM's
 * IsCheckoutOpen, CheckoutUri and CheckoutGeneration. Synchronize creates a browser through a
 * factory only while the view is attached, checkout is open and the address passes
 * IsOfficialCheckout; otherwise any browser is closed. Each navigation, completion and popup from
 * the current browser goes through CreditCheckoutNavigationPolicy. Success or cancel callback
 * addresses are cancelled and handed to the workspace on a posted task. Other allowed addresses
 * load, and the rest are blocked with a message. A 30-second timer shows a slow-loading note.
 * DisposeAsync also waits for any callback handling still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel.Accounts;
using AvaloniaGrid = Avalonia.Controls.Grid;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Raised before the browser loads an address; a handler sets Cancel to stop that load.
/// </summary>
internal sealed class CreditCheckoutNavigationEventArgs : EventArgs
{
    public CreditCheckoutNavigationEventArgs(Uri request)
    {
        Request = request;
    }

    public Uri Request { get; }
    public bool Cancel { get; set; }
}

/// <summary>
/// Carries the address a load ended on and whether the load succeeded.
/// </summary>
internal sealed class CreditCheckoutCompletedEventArgs : EventArgs
{
    public CreditCheckoutCompletedEventArgs(Uri request, bool success)
    {
        Request = request;
        IsSuccess = success;
    }

    public Uri Request { get; }
    public bool IsSuccess { get; }
}

/// <summary>
/// Raised when the page asks for a new window; setting Handled keeps the browser from opening one
/// itself.
/// </summary>
internal sealed class CreditCheckoutPopupEventArgs : EventArgs
{
    public CreditCheckoutPopupEventArgs(Uri request)
    {
        Request = request;
    }

    public Uri Request { get; }
    public bool Handled { get; set; }
}

public sealed class NativeCreditCheckoutView : UserControl, IDisposable, IAsyncDisposable
{
    private readonly AccountCommerceVM _workspace;
    private readonly Func<ICreditCheckoutBrowser> _createBrowser;
    private readonly global::Avalonia.Controls.Grid _browserHost;
    private readonly TextBlock _diagnostic;
    /// <summary>
    /// One task per callback being handled; each removes itself when done, and DisposeAsync awaits
    /// what remains.
    /// </summary>
    private readonly HashSet<Task> _navigationTasks = [];
    private ICreditCheckoutBrowser _browser;
    private DispatcherTimer _timeout;
    /// <summary>
    /// Address the current browser was created for; Synchronize compares against it to skip
    /// recreating the browser.
    /// </summary>
    private Uri _requestedUri;
    /// <summary>
    /// Workspace generation captured when the current browser was set up; passed with callbacks and
    /// checked by posted popup navigation.
    /// </summary>
    private long _checkoutGeneration;
    private bool _attached;
    private bool _disposed;

    /// <summary>
    /// Last failure text shown in the diagnostic; set back to null when an allowed page loads.
    /// </summary>
    internal string? FailureMessage { get; private set; }

    public NativeCreditCheckoutView(AccountCommerceVM workspace)
        : this(workspace, static () => new NativeCreditCheckoutBrowser())
    {
    }

    /// <summary>
    /// Task for the most recent callback, completed after the workspace has handled it.
    /// </summary>
    internal Task NavigationTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The browser factory is injectable; the public constructor supplies
    /// NativeCreditCheckoutBrowser.
    /// </summary>
    internal NativeCreditCheckoutView(AccountCommerceVM workspace, Func<ICreditCheckoutBrowser> createBrowser)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _createBrowser = createBrowser ?? throw new ArgumentNullException(nameof(createBrowser));
        Name = "CommerceEmbeddedCheckout";
        DataContext = workspace;

        var root = new AvaloniaGrid
        {
            RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"),
            RowSpacing = 8,
        };
        var header = new AvaloniaGrid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"), ColumnSpacing = 12 };
        header.Children.Add(CommandButton(Strings.Macro_BackToProducts, "CommerceBackToProducts", nameof(AccountCommerceVM.CloseCheckoutCommand)));
        var title = new TextBlock { Text = Strings.Macro_CreditCheckoutTitle, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        AvaloniaGrid.SetColumn(title, 1);
        header.Children.Add(title);
        var external = CommandButton(
            Strings.Macro_OpenInDefaultBrowser,
            "CommerceExternalCheckout",
            nameof(AccountCommerceVM.OpenCheckoutExternallyCommand));
        AvaloniaGrid.SetColumn(external, 2);
        header.Children.Add(external);
        root.Children.Add(header);

        _browserHost = new AvaloniaGrid
        {
            Name = "CommerceCheckoutBrowserHost",
            ClipToBounds = true,
        };
        _diagnostic = new TextBlock
        {
            Name = "CommerceCheckoutDiagnostic",
            Margin = new Thickness(18),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false,
        };
        // The diagnostic is added first and the browser view is later inserted at index 0, so the
        // diagnostic draws above it; hit-testing is off so it does not take clicks.
        _browserHost.Children.Add(_diagnostic);
        AvaloniaGrid.SetRow(_browserHost, 1);
        root.Children.Add(_browserHost);

        var status = new TextBlock { Name = "CommerceCheckoutStatus", TextWrapping = TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new Binding(nameof(AccountCommerceVM.CheckoutStatus)));
        AvaloniaGrid.SetRow(status, 2);
        root.Children.Add(status);
        Content = root;

        // Stays subscribed for the control's lifetime and is removed only in Dispose.
        _workspace.PropertyChanged += WorkspaceChanged;
        AttachedToVisualTree += (_, _) =>
        {
            _attached = true;
            Synchronize();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _attached = false;
            // Detaching disposes the browser; attaching again makes Synchronize create a new one.
            CloseBrowser();
        };
    }

    private static Button CommandButton(string caption, string name, string command) => new()
    {
        Name = name,
        Content = caption,
        [!Button.CommandProperty] = new Binding(command),
    };

    private void WorkspaceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(AccountCommerceVM.IsCheckoutOpen) or nameof(AccountCommerceVM.CheckoutUri))
        {
            Synchronize();
        }
    }

    private void Synchronize()
    {
        if (_disposed)
        {
            return;
        }
        // Any state that does not call for a browser, such as a closed checkout, a missing address
        // or a detached view, tears the current one down.
        if (!_attached || !_workspace.IsCheckoutOpen || _workspace.CheckoutUri is not { } requested)
        {
            CloseBrowser();
            return;
        }
        // A change notice that leaves the address unchanged, such as IsCheckoutOpen raised again,
        // keeps the loaded page instead of reloading it.
        if (_browser is not null && _requestedUri == requested)
        {
            return;
        }

        CloseBrowser();
        // The address is checked before any browser exists, so a rejected address only shows a
        // message.
        if (!CreditCheckoutNavigationPolicy.IsOfficialCheckout(requested.AbsoluteUri))
        {
            ShowFailure(Strings.Macro_CheckoutAddressUnverified);
            return;
        }

        _requestedUri = requested;
        var generation = _workspace.CheckoutGeneration;
        _checkoutGeneration = generation;
        FailureMessage = null;
        _diagnostic.Text = Strings.Macro_CheckoutLoading;
        _diagnostic.IsVisible = true;

        try
        {
            var browser = _createBrowser();
            // The factory may take time or trigger other work; if the checkout changed, the view
            // was detached or disposed, or another browser was installed meanwhile, this one is
            // disposed unused.
            if (_disposed || !_attached || !_workspace.IsCheckoutOpen || _workspace.CheckoutGeneration != generation
                || _workspace.CheckoutUri != requested || _browser is not null)
            {
                try
                {
                    browser.Dispose();
                }
                catch (Exception ex)
                {
                    _ = ex;
                }
                return;
            }

            _browser = browser;
            browser.NavigationStarting += NavigationStarting;
            browser.NavigationCompleted += NavigationCompleted;
            browser.NewWindowRequested += NewWindowRequested;
            // Inserted under the diagnostic, which shows the loading text until a completed load
            // hides it.
            _browserHost.Children.Insert(0, browser.View);
            // Adding the view to the tree can change state; navigation starts only if this browser
            // is still current.
            if (!Current(browser))
            {
                return;
            }

            // The timeout only replaces the text with a slow-loading note; it does not stop the
            // load.
            _timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _timeout.Tick += LoadingTimedOut;
            _timeout.Start();
            browser.Navigate(requested);
        }
        catch (Exception ex)
        {
            _ = ex;
            // A creation or navigation error is shown only if the same checkout is still open.
            if (!_disposed && _workspace.IsCheckoutOpen && _workspace.CheckoutGeneration == generation)
            {
                ShowFailure(RuntimeDiagnostic());
            }
        }
    }

    /// <summary>
    /// Events from a browser that has been replaced or closed, or that arrive after detach or
    /// dispose, are treated as stale.
    /// </summary>
    private bool Current(object sender)
        => !_disposed && _attached && _workspace.IsCheckoutOpen && _browser is not null && ReferenceEquals(sender, _browser);

    private void NavigationStarting(object sender, CreditCheckoutNavigationEventArgs args)
    {
        if (!Current(sender))
        {
            // Stale browsers may not navigate at all.
            args.Cancel = true;
            return;
        }
        // Callback addresses never load; the app handles them instead.
        if (TryComplete(args.Request))
        {
            args.Cancel = true;
            return;
        }

        args.Cancel = !CanNavigate(args.Request);
        if (args.Cancel)
        {
            ShowFailure(Strings.Macro_CheckoutLinkBlocked);
        }
    }

    private void NavigationCompleted(object sender, CreditCheckoutCompletedEventArgs args)
    {
        if (!Current(sender))
        {
            return;
        }
        if (TryComplete(args.Request))
        {
            return;
        }

        // Any completed load of a non-callback address ends the wait, successful or not.
        StopTimeout();
        if (!args.IsSuccess)
        {
            ShowFailure(RuntimeDiagnostic());
            return;
        }

        // The view is shown again only if the page it landed on is allowed; a blocked target
        // leaves the failure text in place.
        if (CanNavigate(args.Request))
        {
            FailureMessage = null;
            _diagnostic.IsVisible = false;
            if (_browser is not null)
            {
                _browser.View.IsVisible = true;
            }
        }
    }

    private void NewWindowRequested(object sender, CreditCheckoutPopupEventArgs args)
    {
        // Set before any check, so no separate window opens, even from a stale browser.
        args.Handled = true;
        if (!Current(sender) || TryComplete(args.Request))
        {
            return;
        }

        if (CanNavigate(args.Request))
        {
            var browser = _browser;
            var generation = _checkoutGeneration;
            // Navigation is posted to run after this handler returns; the browser and generation
            // are checked again because either may have changed by then.
            Dispatcher.UIThread.Post(() =>
            {
                if (!Current(browser!) || generation != _checkoutGeneration)
                {
                    return;
                }
                try
                {
                    browser.Navigate(args.Request);
                }
                catch (Exception ex)
                {
                    _ = ex;
                    ShowFailure(RuntimeDiagnostic());
                }
            });
            return;
        }
        ShowFailure(Strings.Macro_CheckoutLinkBlocked);
    }

    private bool TryComplete(Uri uri)
    {
        // A null or relative address cannot be a callback and falls through to ordinary policy
        // checks.
        if (uri is null || !uri.IsAbsoluteUri)
        {
            return false;
        }
        var value = uri.AbsoluteUri;
        if (!CreditCheckoutNavigationPolicy.IsSuccessCallback(value)
            && !CreditCheckoutNavigationPolicy.IsCancel(value))
        {
            return false;
        }

        StopTimeout();
        var generation = _checkoutGeneration;
        // Continuations run asynchronously, so code awaiting NavigationTask does not run inside
        // TrySetResult in the finally block.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        NavigationTask = completion.Task;
        _navigationTasks.Add(completion.Task);
        // Return allowed navigations to the framework before any account refresh.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await HandleCompletionAsync(value, generation);
            }
            finally
            {
                _navigationTasks.Remove(completion.Task);
                // Completes in finally, so DisposeAsync and NavigationTask waiters are released
                // even if handling throws.
                completion.TrySetResult();
            }
        });
        return true;
    }

    private async Task HandleCompletionAsync(string uri, long generation)
    {
        try
        {
            // Passes the generation captured when the callback address was seen, not the value
            // current when the post runs.
            await _workspace.HandleCheckoutNavigationAsync(uri, generation);
        }
        catch (Exception ex)
        {
            _ = ex;
            if (!_disposed)
            {
                // Skipped after dispose so no UI change follows a closed view.
                ShowFailure(Strings.Macro_CheckoutResultCheckFailed);
            }
        }
    }

    /// <summary>
    /// Null or relative addresses are rejected before the policy sees them.
    /// </summary>
    internal static bool CanNavigate(Uri? uri)
        => uri is not null && uri.IsAbsoluteUri && CreditCheckoutNavigationPolicy.CanNavigate(uri.AbsoluteUri);

    private void LoadingTimedOut(object? sender, EventArgs args)
    {
        StopTimeout();
        // With no browser left, for example after it was closed, the slow-loading note would be
        // meaningless.
        if (_browser is not null)
        {
            _diagnostic.Text = Strings.Macro_CheckoutLoadingSlow;
            _diagnostic.IsVisible = true;
        }
    }

    /// <summary>
    /// Picks a message naming the runtime the browser uses on this platform: WebView2 on Windows,
    /// WebKit on Linux, generic elsewhere.
    /// </summary>
    private static string RuntimeDiagnostic()
    {
        if (OperatingSystem.IsWindows())
        {
            return Strings.Macro_CheckoutLoadFailedWebView2;
        }
        if (OperatingSystem.IsLinux())
        {
            return Strings.Macro_CheckoutLoadFailedWebKit;
        }
        return Strings.Macro_CheckoutLoadFailed;
    }

    private void ShowFailure(string text)
    {
        StopTimeout();
        FailureMessage = text;
        _diagnostic.Text = text;
        _diagnostic.IsVisible = true;
        if (_browser is not null)
        {
            // The view is hidden so the message is not covered by a partial or blocked page.
            _browser.View.IsVisible = false;
        }
    }

    private void StopTimeout()
    {
        var timer = _timeout;
        // The field is cleared before stopping so re-entry sees no timer; the Tick handler is also
        // removed so the old timer cannot fire LoadingTimedOut.
        _timeout = null;
        if (timer is not null)
        {
            timer.Stop();
            timer.Tick -= LoadingTimedOut;
        }
    }

    private void CloseBrowser()
    {
        StopTimeout();
        // Cleared so the next Synchronize creates a browser even for the same address.
        _requestedUri = null;
        var browser = _browser;
        if (browser is null)
        {
            return;
        }

        // Cleared before unsubscribing and disposing, so Current rejects any events the browser
        // raises while shutting down.
        _browser = null;
        browser.NavigationStarting -= NavigationStarting;
        browser.NavigationCompleted -= NavigationCompleted;
        browser.NewWindowRequested -= NewWindowRequested;
        _browserHost.Children.Remove(browser.View);
        try
        {
            browser.Dispose();
        }
        catch (Exception ex)
        {
            _ = ex;
            // A dispose failure is only recorded in FailureMessage; the diagnostic text is not
            // changed.
            FailureMessage = Strings.Macro_CheckoutCleanupFailed;
        }
    }

    /// <summary>
    /// Repeat calls do nothing; after this Synchronize returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _workspace.PropertyChanged -= WorkspaceChanged;
        CloseBrowser();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        // The set is copied because each callback task removes itself when it finishes; an empty
        // set gives a completed task.
        return new ValueTask(Task.WhenAll(_navigationTasks.ToArray()));
    }
}
