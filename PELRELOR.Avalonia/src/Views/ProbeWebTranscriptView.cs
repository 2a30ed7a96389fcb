/*
 * Hosts a native browser that shows a local chat page and connects it to the assistant view model
 * through a presenter. Navigation handlers allow only trusted page URIs, and a move to any other
 * document resets the page state and schedules a return to the trusted page, up to three times in
 * a row. When the page posts "ready" after a trusted navigation has completed, InitializePageAsync
 * injects a random nonce for that load and then tells the presenter the page is ready. Every later
 * script is wrapped so it runs only while that nonce matches, and page requests to copy, open
 * links or log in must carry the nonce. A generation counter is bumped on each navigation, detach
 * or adapter loss, so async work started for an older page sees it is stale and stops. A 20-second
 * timer shows a runtime diagnostic if the page does not become ready in time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using PELRELOR.ViewModel.AI;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed class ProbeWebTranscriptView : UserControl, IDisposable
{
    /// <summary>
    /// Limits consecutive automatic returns to the trusted page. The counter resets on attach and
    /// after a successful initialization.
    /// </summary>
    private const int MaxTrustedReloads = 3;

    private readonly IProbeWebTranscriptBrowser _browser;
    private readonly ProbeWebTranscriptPresenter _presenter;
    /// <summary>
    /// These three callbacks default to the clipboard, the shell and a file check when the internal
    /// constructor receives null.
    /// </summary>
    private readonly Func<string, Task> _copyText;
    private readonly Func<Uri, Task> _openLink;
    private readonly Func<bool> _pageExists;
    private readonly TextBlock _diagnostic;
    private readonly bool _powerShellSupported;
    /// <summary>
    /// Holds the timer only while a load is pending. StartTimeout replaces it and StopTimeout
    /// clears it to null.
    /// </summary>
    private DispatcherTimer? _loadTimeout;
    private bool _attached;
    private bool _disposed;
    /// <summary>
    /// Becomes true only after a trusted navigation completes successfully. A new navigation,
    /// adapter loss, an untrusted document or a failure clears it.
    /// </summary>
    private bool _trustedDocument;
    /// <summary>
    /// Records that the page posted "ready". Initialization needs both this flag and
    /// _trustedDocument, and the two can arrive in either order.
    /// </summary>
    private bool _readySignaled;
    /// <summary>
    /// Async work captures this value and compares it through Current, so any increment invalidates
    /// that work.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Starts at -1 so that generation 0 still initializes. It stops a repeated ready message or
    /// completion for the same generation from injecting a second nonce.
    /// </summary>
    private long _initializedGeneration = -1;
    private int _trustedReloads;
    /// <summary>
    /// Stays null whenever the page is not initialized. In that state ExecuteScriptAsync does
    /// nothing and TryOpenBridgeEnvelope rejects every message.
    /// </summary>
    private string? _bridgeNonce;
    private Uri? _currentDocument;
    /// <summary>
    /// Remembers an untrusted request that NavigationStarting already handled, so its completion
    /// does not trigger a second reload.
    /// </summary>
    private Uri? _leftAtStart;

    public event EventHandler? LoginRequested;

    internal bool IsPageReady { get; private set; }

    internal string? FailureMessage { get; private set; }

    internal ProbeWebTranscriptPresenter Presenter => _presenter;

    internal IProbeWebTranscriptBrowser Browser => _browser;

    public ProbeWebTranscriptView(AIAssistantVM assistant, bool powerShellSupported = true)
        : this(assistant, powerShellSupported, new NativeProbeWebTranscriptBrowser())
    {
    }

    internal ProbeWebTranscriptView(
        AIAssistantVM assistant,
        bool powerShellSupported,
        IProbeWebTranscriptBrowser browser,
        Func<string, Task>? copyText = null,
        Func<Uri, Task>? openLink = null,
        Func<bool>? pageExists = null)
    {
        ArgumentNullException.ThrowIfNull(assistant);
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _powerShellSupported = powerShellSupported;
        _copyText = copyText ?? CopyTextAsync;
        _openLink = openLink ?? OpenExternalAsync;
        // By default, the check looks for the chat page file on disk.
        _pageExists = pageExists ?? (() => File.Exists(ProbeChatPagePolicy.PagePath));
        // The presenter sends its scripts through ExecuteScriptAsync, so each of them is wrapped
        // in the nonce guard.
        _presenter = new ProbeWebTranscriptPresenter(assistant, ExecuteScriptAsync);
        _presenter.ScriptFailed += ScriptFailed;

        Name = "ProbeWebTranscript";
        _diagnostic = new TextBlock
        {
            Name = "ProbeWebDiagnostic",
            Text = ProbeChatLocalization.HostLoading,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(18),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        WorkspaceDesign.UseResource(_diagnostic, TextBlock.ForegroundProperty, "ProbeSubTextBrush");

        // Row 0 stretches to hold the browser, with the diagnostic text overlaid in the same cell.
        // Row 1 is sized to its content and holds the optional notice.
        var root = new Grid { RowDefinitions = RowDefinitions.Parse("*,Auto"), ClipToBounds = true };
        root.Children.Add(new NativeViewportHost(_browser.View) { Name = "ProbeWebViewport" });
        root.Children.Add(_diagnostic);
        if (!powerShellSupported)
        {
            var notice = new TextBlock
            {
                Name = "ProbeToolsNotice",
                Text = ProbeChatLocalization.PowerShellUnavailable,
                FontSize = 11,
                Margin = new Thickness(12, 6),
                TextWrapping = TextWrapping.Wrap
            };
            WorkspaceDesign.UseResource(notice, TextBlock.ForegroundProperty, "ProbeSubTextBrush");
            Grid.SetRow(notice, 1);
            root.Children.Add(notice);
        }
        Content = root;

        _browser.NavigationStarting += NavigationStarting;
        _browser.NavigationCompleted += NavigationCompleted;
        _browser.NewWindowRequested += NewWindowRequested;
        _browser.MessageReceived += MessageReceived;
        _browser.AdapterCreated += AdapterCreated;
        _browser.AdapterDestroyed += AdapterDestroyed;
        // Loading starts only when the control enters the visual tree, and page state is dropped
        // when it leaves.
        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
        ActualThemeVariantChanged += ThemeChanged;
    }

    /// <summary>
    /// After disposal, this returns a no-op scope instead of calling into the disposed browser.
    /// </summary>
    public IDisposable BeginReparenting() =>
        _disposed ? EmptyScope.Instance : _browser.BeginReparenting();

    private void Attach()
    {
        if (_disposed || _attached)
            return;
        _attached = true;
        // Each attach gets a fresh reload budget.
        _trustedReloads = 0;
        if (!_pageExists())
        {
            ShowFailure(ProbeChatLocalization.HostPageMissing + "\nResources/WebView/AIChat/chat.html");
            return;
        }

        FailureMessage = null;
        _diagnostic.Text = ProbeChatLocalization.HostLoading;
        _diagnostic.IsVisible = true;
        _browser.View.IsVisible = true;
        StartTimeout();
        // If the browser still holds the trusted page from before a detach, it is reused instead
        // of reloaded. Detach bumped the generation, so _initializedGeneration no longer matches
        // and a new nonce is injected.
        if (_browser.IsCreated && _trustedDocument && Trusted(_currentDocument) && Trusted(_browser.Source))
        {
            _readySignaled = true;
            _ = InitializePageAsync(_generation);
            return;
        }
        NavigateToTrustedPage();
    }

    private void NavigateToTrustedPage()
    {
        try
        {
            // The page path is turned into a file URI, which the trust policy must accept.
            _browser.Navigate(new Uri(ProbeChatPagePolicy.PagePath));
        }
        catch (Exception)
        {
            ShowFailure(RuntimeDiagnostic());
        }
    }

    private void Detach()
    {
        if (!_attached)
            return;
        _attached = false;
        IsPageReady = false;
        _bridgeNonce = null;
        // Bumping the generation makes in-flight initialization, copy and link work from this
        // attachment stop at their next Current check.
        _generation++;
        _presenter.PageUnavailable();
        StopTimeout();
    }

    private void AdapterCreated()
    {
        if (!_attached || _disposed || !_pageExists())
            return;
        StartTimeout();
    }

    private void AdapterDestroyed()
    {
        // Losing the native adapter discards all page state. While attached, the timer restarts so
        // a page that never comes back ends in the diagnostic.
        _generation++;
        IsPageReady = false;
        _trustedDocument = false;
        _readySignaled = false;
        _bridgeNonce = null;
        _presenter.PageUnavailable();
        if (_attached && !_disposed)
            StartTimeout();
    }

    private void NavigationStarting(object? sender, ProbeBrowserNavigationStartingEventArgs args)
    {
        args.Cancel = !Trusted(args.Request);
        if (args.Cancel)
        {
            // The browser may not cancel reliably. In that case the document is treated as already
            // left: state is reset, a reload is queued, and the request is remembered so its
            // completion is skipped.
            if (!_browser.CancelsNavigationReliably)
            {
                LeaveUntrustedDocument(args.Request);
                _leftAtStart = args.Request;
            }
            return;
        }
        // A trusted navigation starts a new generation. The page must complete loading and send
        // "ready" again before it is used.
        _generation++;
        _currentDocument = args.Request;
        _trustedDocument = false;
        _readySignaled = false;
        IsPageReady = false;
        _bridgeNonce = null;
        _presenter.PageUnavailable();
        if (_attached)
            StartTimeout();
    }

    private void NavigationCompleted(object? sender, ProbeBrowserNavigationCompletedEventArgs args)
    {
        if (_disposed)
            return;
        if (!Trusted(args.Request))
        {
            // Skips the completion of a request already handled at start, as long as no trusted
            // document has loaded since then.
            if (!_trustedDocument && args.Request is not null && args.Request == _leftAtStart)
            {
                _leftAtStart = null;
                return;
            }
            // Any other untrusted completion means the browser is showing a foreign document, so
            // it is reset and sent back to the trusted page.
            LeaveUntrustedDocument(args.Request);
            return;
        }
        // Trusted completions that arrive while detached are ignored; the next Attach decides
        // whether to reuse the page or reload it.
        if (!_attached)
            return;
        if (!args.IsSuccess)
        {
            // A failed navigation does not tear down a page that is already trusted and ready.
            if (_trustedDocument && IsPageReady)
                return;
            ShowFailure(ProbeChatLocalization.HostLoadFailed);
            return;
        }
        _currentDocument = args.Request;
        _trustedDocument = true;
        _leftAtStart = null;
        // If "ready" arrived before this completion, initialization runs now; otherwise
        // MessageReceived starts it when "ready" arrives.
        if (_readySignaled)
            _ = InitializePageAsync(_generation);
    }

    private void LeaveUntrustedDocument(Uri? document)
    {
        _generation++;
        _currentDocument = document;
        _leftAtStart = null;
        _trustedDocument = false;
        _readySignaled = false;
        IsPageReady = false;
        _bridgeNonce = null;
        _presenter.PageUnavailable();
        // While detached, only the state is reset; no reload is queued.
        if (!_attached)
            return;

        // The browser stays hidden while a foreign document may be on screen.
        _browser.View.IsVisible = false;
        // Example: untrusted departures one to three each queue a reload. The fourth raises the
        // counter to 4 and shows the load failure instead.
        if (++_trustedReloads > MaxTrustedReloads)
        {
            ShowFailure(ProbeChatLocalization.HostLoadFailed);
            return;
        }

        FailureMessage = null;
        _diagnostic.Text = ProbeChatLocalization.HostLoading;
        _diagnostic.IsVisible = true;
        StartTimeout();
        var generation = _generation;
        // The reload runs later on the UI thread. The captured generation drops it if another
        // navigation, a detach or a disposal happened first.
        Dispatcher.UIThread.Post(() =>
        {
            if (!_disposed && _attached && generation == _generation)
                NavigateToTrustedPage();
        });
    }

    /// <summary>
    /// Every new-window request is marked handled. External links reach the shell only through the
    /// openExternal message.
    /// </summary>
    private static void NewWindowRequested(
        object? sender,
        ProbeBrowserNewWindowEventArgs args) => args.Handled = true;

    private void MessageReceived(string body)
    {
        if (_disposed || !_attached || !Trusted(_currentDocument))
            return;
        // A page may post a JSON string, which is unwrapped to its text. A nonce envelope is
        // unwrapped too, and nativeOnly marks that message as authenticated.
        var message = NormalizeMessage(body);
        var nativeOnly = TryOpenBridgeEnvelope(message, _bridgeNonce, out var inner);
        if (nativeOnly)
            message = inner;

        // "ready" is accepted without an envelope, because the nonce is injected only after this
        // signal.
        if (message == "ready")
        {
            _readySignaled = true;
            if (_trustedDocument)
                _ = InitializePageAsync(_generation);
            return;
        }
        // Every other request needs the nonce envelope, a finished initialization and a browser
        // still on a trusted source.
        if (!nativeOnly || !_trustedDocument || !IsPageReady || !Trusted(_browser.Source))
            return;
        // The two login message kinds are passed on to listeners as LoginRequested with a provider
        // name; the view does no login itself.
        if (message is "googleLogin" or "facebookLogin")
        {
            LoginRequested?.Invoke(
                this,
                new ProbeWebLoginRequestedEventArgs(message == "googleLogin" ? "Google" : "Facebook"));
            return;
        }

        // The remaining requests are JSON objects with a string "type". Malformed JSON and unknown
        // types are dropped silently.
        try
        {
            using var envelope = JsonDocument.Parse(message);
            var root = envelope.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var typeElement))
                return;
            if (typeElement.ValueKind != JsonValueKind.String)
                return;
            // copyCode needs a string text and a request id that passes ValidCopyRequest. The
            // captured generation keeps the reply from reaching a later page.
            if (typeElement.GetString() == "copyCode"
                && root.TryGetProperty("requestId", out var idElement)
                && idElement.ValueKind == JsonValueKind.String
                && root.TryGetProperty("text", out var textElement)
                && textElement.ValueKind == JsonValueKind.String
                && ValidCopyRequest(idElement.GetString()))
            {
                _ = CopyCodeAsync(idElement.GetString()!, textElement.GetString()!, _generation);
            }
            else if (typeElement.GetString() == "openExternal"
                     && root.TryGetProperty("url", out var urlElement)
                     && urlElement.ValueKind == JsonValueKind.String
                     && ProbeChatPagePolicy.CanOpenExternalLink(
                         _currentDocument?.AbsoluteUri,
                         urlElement.GetString(),
                         true))
            {
                _ = OpenLinkAsync(new Uri(urlElement.GetString()!), _generation);
            }
        }
        catch (JsonException)
        {
        }
    }

    private async Task InitializePageAsync(long generation)
    {
        try
        {
            if (!Current(generation) || !_trustedDocument || !_readySignaled ||
                _initializedGeneration == generation || !Trusted(_browser.Source))
                return;
            // The generation is marked before the first await, so a second ready message during
            // the await cannot start another initialization.
            _initializedGeneration = generation;
            // Each initialized page gets a fresh 16-byte random value, written as 32 hex
            // characters.
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _bridgeNonce = nonce;
            // This script runs directly rather than through ExecuteScriptAsync, because
            // GuardScript compares window.pelrelorBridgeNonce, which this script is the one to
            // set.
            await _browser.ExecuteScriptAsync(
                "if(location.protocol===\"file:\"){" +
                "window.pelrelorBridgeNonce=" + JsonSerializer.Serialize(nonce) + ";" +
                "window.pelrelorNativeLinkBridge=true;" +
                "window.pelrelorPowerShellSupported=" +
                (_powerShellSupported ? "true" : "false") + ";}");
            // Navigation, detach or failure during an await invalidates this generation, so the
            // check is repeated after each await.
            if (!Current(generation))
                return;
            // Any variant other than Light, including Default, is sent as dark.
            await _presenter.PageReadyAsync(
                ActualThemeVariant != ThemeVariant.Light,
                ProbeChatLocalization.Current);
            if (!Current(generation))
                return;
            IsPageReady = true;
            FailureMessage = null;
            _trustedReloads = 0;
            _browser.View.IsVisible = true;
            _diagnostic.IsVisible = false;
            StopTimeout();
        }
        catch (Exception)
        {
            // Errors from an outdated generation are ignored so they cannot disturb the newer
            // page.
            if (Current(generation))
                ShowFailure(RuntimeDiagnostic());
        }
    }

    /// <summary>
    /// When any condition fails, this returns a completed task and sends nothing, so presenter
    /// updates are dropped rather than queued.
    /// </summary>
    private Task ExecuteScriptAsync(string script) =>
        _attached && !_disposed && _trustedDocument
            && _bridgeNonce is { } nonce && Trusted(_browser.Source)
            ? _browser.ExecuteScriptAsync(GuardScript(nonce, script))
            : Task.CompletedTask;

    /// <summary>
    /// Example: for nonce "AB" and script "f()", this yields the file-protocol check, then
    /// window.pelrelorBridgeNonce==="AB", then {f()\n}. The newline keeps a trailing line comment
    /// in the script from hiding the closing brace.
    /// </summary>
    internal static string GuardScript(string? nonce, string script) =>
        "if(location.protocol===\"file:\"&&window.pelrelorBridgeNonce===" +
        JsonSerializer.Serialize(nonce) + "){" + script + "\n}";

    private async Task CopyCodeAsync(string requestId, string text, long generation)
    {
        // success stays false if the page is not ready or the copy throws, and the page is still
        // told the result.
        var success = false;
        try
        {
            if (Current(generation) && IsPageReady)
            {
                await _copyText(text);
                success = true;
            }
        }
        catch (Exception)
        {
        }
        // The page is answered only if the same generation is still ready; a newer page would not
        // know this request id.
        if (!Current(generation) || !IsPageReady)
            return;
        try
        {
            // The typeof check keeps a page without this callback from throwing.
            await ExecuteScriptAsync(
                "if(typeof completeNativeCopy==='function')" +
                $"completeNativeCopy({JsonSerializer.Serialize(requestId)},{(success ? "true" : "false")});");
        }
        catch (Exception)
        {
        }
    }

    private async Task OpenLinkAsync(Uri uri, long generation)
    {
        if (!Current(generation) || !IsPageReady)
            return;
        try
        {
            await _openLink(uri);
        }
        catch (Exception)
        {
        }
    }

    private async Task CopyTextAsync(string text)
    {
        // This throws when the control has no TopLevel; CopyCodeAsync catches the error and
        // reports false.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard ?? throw new InvalidOperationException("Clipboard unavailable.");
        await clipboard.SetTextAsync(text);
    }

    private static Task OpenExternalAsync(Uri uri)
    {
        // Shell execution hands the URL to the operating system's default handler.
        Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        return Task.CompletedTask;
    }

    /// <summary>
    /// This is an async void event handler, so every exception is caught here instead of escaping.
    /// </summary>
    private async void ThemeChanged(object? sender, EventArgs args)
    {
        try
        {
            await _presenter.SetThemeAsync(ActualThemeVariant != ThemeVariant.Light);
        }
        catch (Exception)
        {
            if (_attached && !_disposed)
                ShowFailure(RuntimeDiagnostic());
        }
    }

    private void ScriptFailed(object? sender, Exception error)
    {
        if (_attached && !_disposed)
            ShowFailure(ProbeChatLocalization.HostCommunicationFailed);
    }

    /// <summary>
    /// Clearing readiness, the nonce and the trusted flag makes later messages and scripts be
    /// ignored. Because _trustedDocument is false, the next Attach navigates again instead of
    /// reusing the page.
    /// </summary>
    private void ShowFailure(string message)
    {
        FailureMessage = message;
        IsPageReady = false;
        _trustedDocument = false;
        _readySignaled = false;
        _bridgeNonce = null;
        _presenter.PageUnavailable();
        StopTimeout();
        _browser.View.IsVisible = false;
        _diagnostic.Text = message;
        _diagnostic.IsVisible = true;
    }

    private void StartTimeout()
    {
        StopTimeout();
        // Restarting replaces any running timer, so the 20 seconds count from the latest load
        // step.
        _loadTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _loadTimeout.Tick += LoadingTimedOut;
        _loadTimeout.Start();
    }

    private void StopTimeout()
    {
        if (_loadTimeout is null)
            return;
        _loadTimeout.Stop();
        _loadTimeout.Tick -= LoadingTimedOut;
        _loadTimeout = null;
    }

    /// <summary>
    /// ShowFailure stops the timer when it fires before the page is ready.
    /// </summary>
    private void LoadingTimedOut(object? sender, EventArgs args)
    {
        if (_attached && !IsPageReady)
            ShowFailure(RuntimeDiagnostic());
    }

    /// <summary>
    /// Current also requires a trusted document, so ShowFailure or any untrusted navigation voids
    /// all pending work.
    /// </summary>
    private bool Current(long generation) => !_disposed && _attached &&
        generation == _generation && _trustedDocument;

    private static bool Trusted(Uri? uri) =>
        ProbeChatPagePolicy.IsTrustedPage(uri?.AbsoluteUri);

    /// <summary>
    /// Example: "probe-copy-1" has 12 characters and passes, while "probe-copy-" alone has 11 and
    /// fails. Ids may be at most 80 characters of ASCII letters, digits and hyphens.
    /// </summary>
    private static bool ValidCopyRequest(string? id) =>
        id is { Length: > 11 and <= 80 }
           && id.StartsWith("probe-copy-", StringComparison.Ordinal)
           && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>
    /// Example: the body "\"ready\"" becomes ready. An object, a number or text that is not JSON
    /// comes back unchanged.
    /// </summary>
    internal static string NormalizeMessage(string message)
    {
        try
        {
            using var document = JsonDocument.Parse(message);
            return document.RootElement.ValueKind == JsonValueKind.String
                ? document.RootElement.GetString() ?? string.Empty
                : message;
        }
        catch (JsonException)
        {
            return message;
        }
    }

    /// <summary>
    /// Accepts only an object whose string pelrelorBridge equals the nonce and whose message is a
    /// string. Without a nonce, or for text not starting with '{', it returns false without
    /// parsing.
    /// </summary>
    internal static bool TryOpenBridgeEnvelope(string message, string? nonce, out string inner)
    {
        inner = string.Empty;
        if (string.IsNullOrEmpty(nonce) || !message.StartsWith('{'))
            return false;
        try
        {
            using var envelope = JsonDocument.Parse(message);
            var root = envelope.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("pelrelorBridge", out var marker)
                || marker.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("message", out var payload)
                || payload.ValueKind != JsonValueKind.String)
                return false;
            var actual = Encoding.UTF8.GetBytes(marker.GetString()!);
            var expected = Encoding.UTF8.GetBytes(nonce);
            // The comparison takes the same time wherever the bytes differ.
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                return false;
            inner = payload.GetString()!;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any platform other than Windows or Linux gets the macOS text.
    /// </summary>
    private static string RuntimeDiagnostic()
    {
        if (OperatingSystem.IsWindows())
            return ProbeChatLocalization.HostRuntimeWindows;
        if (OperatingSystem.IsLinux())
            return ProbeChatLocalization.HostRuntimeLinux;
        return ProbeChatLocalization.HostRuntimeMac;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Detach runs while _disposed is still false, so state resets and the timer stops before
        // the handlers are removed and the presenter and browser are disposed.
        Detach();
        _disposed = true;
        _browser.NavigationStarting -= NavigationStarting;
        _browser.NavigationCompleted -= NavigationCompleted;
        _browser.NewWindowRequested -= NewWindowRequested;
        _browser.MessageReceived -= MessageReceived;
        _browser.AdapterCreated -= AdapterCreated;
        _browser.AdapterDestroyed -= AdapterDestroyed;
        ActualThemeVariantChanged -= ThemeChanged;
        _presenter.ScriptFailed -= ScriptFailed;
        _presenter.Dispose();
        _browser.Dispose();
    }

    private sealed class EmptyScope : IDisposable
    {
        public static readonly EmptyScope Instance = new();
        public void Dispose()
        {
        }
    }
}

public sealed class ProbeWebLoginRequestedEventArgs : EventArgs
{
    public ProbeWebLoginRequestedEventArgs(string provider) => Provider = provider;

    public string Provider { get; }
}

internal sealed class ProbeBrowserNavigationStartingEventArgs : EventArgs
{
    public ProbeBrowserNavigationStartingEventArgs(Uri request) => Request = request;

    public Uri Request { get; }

    /// <summary>
    /// A handler sets this to block the navigation.
    /// </summary>
    public bool Cancel { get; set; }
}

internal sealed class ProbeBrowserNavigationCompletedEventArgs : EventArgs
{
    public ProbeBrowserNavigationCompletedEventArgs(Uri request, bool success)
    {
        Request = request;
        IsSuccess = success;
    }

    public Uri Request { get; }

    public bool IsSuccess { get; }
}

internal sealed class ProbeBrowserNewWindowEventArgs : EventArgs
{
    public ProbeBrowserNewWindowEventArgs(Uri request) => Request = request;

    public Uri Request { get; }

    public bool Handled { get; set; }
}
