/*
 * Hosts an MCP endpoint over HTTP with Kestrel and exposes the serial, monitor and CoTrace tool
 * methods to MCP clients, backed by an IPelrelorControlSurface. StartAsync validates the options,
 * builds the web application, adds a request-checking middleware in front of the MCP route, starts
 * it and only then publishes it as the running app. StartAsync, StopAsync and disposal all run
 * under one semaphore, so only one lifecycle change happens at a time. Disposal first cancels a
 * shared token linked into any start or stop in progress, then waits for the semaphore and shuts
 * down whatever app is still running.
 */
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using PELRELOR.Contracts.Control;
using PELRELOR.Mcp.Properties;
using PELRELOR.Mcp.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using System.Security.Cryptography;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace PELRELOR.Mcp;

/// <summary>
/// Implements the host-facing control contract, where one instance can be started and stopped
/// repeatedly until it is disposed.
/// </summary>
public sealed class PelrelorMcpServer : IMcpServerControl, IAsyncDisposable
{
    /// <summary>
    /// Text handed to connecting MCP clients as the server instructions in BuildApplication; it
    /// describes tool behaviour that is implemented elsewhere, so it must be kept in step with the
    /// tools.
    /// </summary>
    private const string ServerInstructions =
        "PELRELOR is a serial port monitoring and control app. These tools act on the PELRELOR app running on this computer and on the real devices connected to it.\n"
        + "- Start with list_serial_ports or get_connection_status to see which ports exist and which are open.\n"
        + "- Read tools (list_*, get_*, calculate_serial_crc, search_serial_data) never change anything.\n"
        + "- Control tools (connect/disconnect/configure a port, send data, add/update/remove macros) affect real hardware. Confirm the target port and the exact payload with the user before calling them, and connect the port before sending.\n"
        + "- get_serial_data returns what the communication window shows; use format=\"hex\" for binary protocols.\n"
        + "- calculate_serial_crc does not send. reverseIntegrityBytes on calculation/send reverses only checksum bytes.\n"
        + "- Monitor configuration, clear, selection and annotations change the actual presentation. Check get_serial_monitor_state capabilities; unsupported host operations return unsupported. Clear retains file logs.\n"
        + "- Search uses the current displayed snapshot (maximum 200,000 characters), not historical logs. Use expectedText when navigating results to detect changed data.\n"
        + "- CoTrace tools share a communication document with external participants and can incur PELRELOR credit charges. start_cotrace_share defaults to HOST_PAY; use DUTCH_PAY only when the user explicitly requests it. In DUTCH_PAY the host still pays for unauthenticated guests. Report the applied mode and server-provided cost/settlement; do not invent rates or balances.\n"
        + "- Before creating a paid CoTrace share, start_cotrace_share may ask the user to confirm in this AI app. If the result status is user_declined, the user said no: do not start it again unless the user asks. If it is confirm_in_chat, this AI app could not show the confirmation and nothing was started: ask the user in the conversation, and only if they agree call start_cotrace_share again with the same arguments and the returned confirmationToken.\n"
        + "- CoTrace starts with participant device-command permissions off. Enable them only when requested. A running session's settlement mode cannot change; repeated start returns its existing settings rather than applying new ones.\n"
        + "- stop_cotrace_share (and disconnect_serial_port for a shared port) always ends the share within a short time limit: the server close request waits at most 10 seconds, then the realtime connection is released regardless. Status stopped or settlement_pending means the server confirmed the close; stopped_unconfirmed means the server did not confirm it (no answer in time or an error), but the share has still ended and the server settles it automatically when it detects the host disconnect. Do not retry stopping; a new share can start right away.\n"
        + "- All CoTrace tools, including get_cotrace_state, are local-only because invitation URLs and participant permissions are sensitive. get_cotrace_state does not start or stop sharing.\n"
        + "- Control tools are available only to MCP clients running on the same PC as PELRELOR.";

    private readonly IPelrelorControlSurface _surface;
    /// <summary>
    /// Copy of the options taken at construction, so later changes to the McpServerOptions instance
    /// do not affect this server.
    /// </summary>
    private readonly OptionsSnapshot _options;
    private readonly Action<WebApplicationBuilder>? _configureBuilder;
    private readonly bool _isWindows;
    /// <summary>
    /// Set only after a start fully succeeds and cleared by stop or dispose; IsRunning reads it
    /// without taking the semaphore.
    /// </summary>
    private WebApplication? _app;
    private string? _boundUrl;
    /// <summary>
    /// Set to 1 at the very start of disposal rather than at its end, so ThrowIfDisposed rejects
    /// new starts while shutdown is still running.
    /// </summary>
    private int _disposeRequested;
    /// <summary>
    /// Shared by every DisposeAsync call, so repeated or concurrent calls all await the same
    /// shutdown.
    /// </summary>
    private Task? _disposeTask;

    public PelrelorMcpServer(IPelrelorControlSurface surface, McpServerOptions options)
        : this(surface, options, null, null) { }

            /// <summary>
            /// Serialises StartAsync, StopAsync and the shutdown in DisposeCoreAsync; it is created
            /// with a count of one.
            /// </summary>
            private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
        /// <summary>
        /// Linked into start and stop tokens, so cancelling it during disposal aborts a start or
        /// stop in progress and releases the semaphore for the shutdown.
        /// </summary>
        private readonly CancellationTokenSource _disposeCancellation = new();
        /// <summary>
        /// Guards both the publishing of a newly started app and the dispose flag, so a start that
        /// finishes while disposal begins cannot publish its app.
        /// </summary>
        private readonly object _disposeSync = new();

    /// <summary>
    /// The builder callback runs last, just before Build, so it can override any registration, and
    /// isWindows replaces the platform check that picks the website link.
    /// </summary>
    internal PelrelorMcpServer(
        IPelrelorControlSurface surface,
        McpServerOptions options,
        Action<WebApplicationBuilder>? configureBuilder,
        bool? isWindows = null)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        ArgumentNullException.ThrowIfNull(options);
        _options = new(
            options.BindAddress,
            options.Port,
            options.Path,
            options.AuthToken);
        _configureBuilder = configureBuilder;
        _isWindows = isWindows ?? OperatingSystem.IsWindows();
    }

    /// <summary>
    /// A website link is reported to clients only on Windows; other platforms send null.
    /// </summary>
    internal static string? WebsiteUrlFor(bool isWindows)
        => isWindows
            ? StoreUrl
            : null;

    internal const string StoreUrl =
        "https://apps.microsoft.com/detail/9NF2H969R452";
    public bool IsRunning => Volatile.Read(ref _app) is not null;
    /// <summary>
    /// After a successful start this returns the address Kestrel actually bound, which differs from
    /// the configured one when Port is 0; because stop clears only _app, the last bound address is
    /// still returned afterwards.
    /// </summary>
    public string? Url => Volatile.Read(ref _boundUrl) ?? ConfiguredUrl;
    private string ConfiguredUrl
    {
        get
        {
            var host = _options.BindAddress.Contains(':')
                ? "[" + _options.BindAddress.Trim('[', ']') + "]"
                : _options.BindAddress;
            return $"http://{host}:{_options.Port}{_options.Path}";
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, because disposal may have started while this call was
            // queued on the semaphore.
            ThrowIfDisposed();
            // Starting a running server is a no-op, so the first caller's app is kept.
            if (_app is not null)
                return;
            cancellationToken.ThrowIfCancellationRequested();
            using var startCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _disposeCancellation.Token);
            WebApplication? candidate = null;
            try
            {
                // Validation errors from BuildApplication are thrown from here, before any
                // listener is opened, and candidate is still null.
                candidate = BuildApplication();
                ConfigureRequestPipeline(candidate);
                // Kestrel reports a cancellation during startup as a failure, which the catch
                // below handles by tearing the candidate down.
                await candidate.StartAsync(startCancellation.Token).ConfigureAwait(false);
                startCancellation.Token.ThrowIfCancellationRequested();
                    // Only one endpoint is ever configured, so Single holds; the path is replaced
                    // with the MCP route so Url points at the endpoint itself.
                    var bound = new UriBuilder(candidate.Urls.Single())
                    {
                        Path = _options.Path
                    }.Uri.AbsoluteUri;
                    lock (_disposeSync)
                    {
                        // If disposal began during startup, this throws into the catch, which
                        // stops the candidate instead of publishing it; DisposeAsync sets the flag
                        // under the same lock.
                        ThrowIfDisposed();
                        Volatile.Write(ref _boundUrl, bound);
                        Volatile.Write(ref _app, candidate);
                    }
            }
            catch (Exception startFailure)
            {
                if (candidate is not null)
                {
                    try
                    {
                        // Cleanup ignores the caller's token, so a cancelled start still releases
                        // its listener.
                        await StopAndDisposeAsync(candidate, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception cleanupFailure)
                    {
                        // Both failures are kept when cleanup also fails, with the start failure
                        // first.
                        throw new AggregateException(
                            McpStrings.Server_StartAndCleanupFailed,
                            startFailure,
                            cleanupFailure);
                    }
                }
                // A port conflict anywhere in the inner-exception chain becomes an IOException
                // whose localized message names the port; the original failure is kept as its
                // inner exception.
                if (IsAddressInUse(startFailure))
                    throw new IOException(string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        McpStrings.Server_PortInUse,
                        _options.Port), startFailure);
                throw;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private WebApplication BuildApplication()
    {
        // IPAddress.Parse accepts only IP literals, so a host name such as "localhost" fails here
        // with a FormatException.
        var bindAddress = IPAddress.Parse(_options.BindAddress);
        var loopbackOnly = IPAddress.IsLoopback(bindAddress);
        var authToken = _options.AuthToken;
        // Port 0 is allowed and lets the operating system choose a free port, which Url then
        // reports after start.
        if (_options.Port is < 0 or > 65535)
            throw new ArgumentOutOfRangeException(
                nameof(McpServerOptions.Port),
                "MCP port must be between 0 and 65535.");
        // The path must be a literal route: rooted, non-blank, with no query, fragment,
        // route-template braces, wildcard, backslash or control characters.
        if (string.IsNullOrWhiteSpace(_options.Path)
            || !_options.Path.StartsWith('/')
            || _options.Path.IndexOfAny(['?', '#', '{', '}', '*', '\\']) >= 0
            || _options.Path.Any(char.IsControl))
            throw new ArgumentException(
                "MCP Path must be a literal rooted HTTP endpoint path.",
                nameof(McpServerOptions.Path));

        // A server bound to any non-loopback address refuses to build without a bearer token.
        if (!loopbackOnly && string.IsNullOrWhiteSpace(authToken))
            throw new InvalidOperationException(
                "MCP 서버를 루프백이 아닌 주소에 바인딩하려면 AuthToken 이 필요합니다.");

        var builder = WebApplication.CreateSlimBuilder(
            new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });

        builder.WebHost.ConfigureKestrel(k =>
        {
            // Kestrel is given an empty configuration, so no endpoints come from configuration and
            // the Listen call below adds the only one.
            k.Configure(new ConfigurationBuilder().Build(), reloadOnChange: false);
            k.Listen(bindAddress, _options.Port);
        });

        builder.Services.AddSingleton(_surface);
        // The approval service uses a TimeProvider from the container when one is registered, for
        // example one added through the builder callback, and the system clock otherwise.
        builder.Services.AddSingleton(services => new CoTraceStartApproval(
            services.GetService<TimeProvider>() ?? TimeProvider.System));
        // Makes the current HTTP request reachable from the tool and filter services resolved
        // during a call.
        builder.Services.AddHttpContextAccessor();
        builder.Services
            .AddMcpServer(o =>
            {
                o.ServerInfo = new()
                {
                    Name = "PELRELOR",
                    Title = "PELRELOR",
                    Version = "2026.2.10.0",
                    Description = "Serial port monitoring and control for the PELRELOR app on this computer.",
                    WebsiteUrl = WebsiteUrlFor(_isWindows)
                };
                o.ServerInstructions = ServerInstructions;
            })
            .WithHttpTransport(o =>
            {
                // Stateless mode keeps no MCP session on the server between HTTP requests.
                o.SessionMode = HttpServerSessionMode.Stateless;
            })
            .WithRequestFilters(f =>
            {
                // Both listing and calling pass through ControlAccess, so a tool it removes from
                // the list can also be rejected when called.
                f.AddListToolsFilter(ControlAccess.FilterListTools);
                f.AddCallToolFilter(ControlAccess.FilterCallTool);
            });
        AddTools(builder.Services);

        _configureBuilder?.Invoke(builder);

        return builder.Build();
    }

    private static void AddTools(IServiceCollection services)
    {
        // Collects the public static methods of the four tool classes, and only those carrying
        // McpServerToolAttribute become tools.
        foreach (var method in new[]
            {
                typeof(SerialReadTools),
                typeof(SerialControlTools),
                typeof(SerialMonitorTools),
                typeof(CoTraceTools)
            }.SelectMany(type => type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)))
        {
            var attribute = method.GetCustomAttribute<McpServerToolAttribute>();
            if (attribute is not null)
            {
                // The title is resolved now rather than inside the factory, so a tool without a
                // title entry fails BuildApplication and therefore StartAsync.
                var title = ToolTitle(attribute.Name);
                // Each tool is registered as a singleton factory so it is created with the
                // application's service provider, which supplies the tool methods' injected
                // parameters.
                services.AddSingleton(provider => McpServerTool.Create(
                    method,
                    target: null,
                    new()
                    {
                        Services = provider,
                        Title = title
                    }));
            }
        }
    }

    /// <summary>
    /// Maps each tool name to its localized display title; adding a tool method requires a new
    /// entry here, or the default arm stops the server from starting.
    /// </summary>
    private static string ToolTitle(string name) => name switch
    {
        "list_serial_ports" => McpStrings.Tool_ListSerialPorts,
        "get_connection_status" => McpStrings.Tool_GetConnectionStatus,
        "get_serial_data" => McpStrings.Tool_GetSerialData,
        "list_macros" => McpStrings.Tool_ListMacros,
        "list_data_senders" => McpStrings.Tool_ListDataSenders,
        "connect_serial_port" => McpStrings.Tool_ConnectSerialPort,
        "disconnect_serial_port" => McpStrings.Tool_DisconnectSerialPort,
        "set_serial_port_config" => McpStrings.Tool_SetSerialPortConfig,
        "send_serial_data" => McpStrings.Tool_SendSerialData,
        "add_macro" => McpStrings.Tool_AddMacro,
        "remove_macro" => McpStrings.Tool_RemoveMacro,
        "update_macro" => McpStrings.Tool_UpdateMacro,
        "calculate_serial_crc" => McpStrings.Tool_CalculateSerialCrc,
        "get_serial_monitor_state" => McpStrings.Tool_GetSerialMonitorState,
        "configure_serial_monitor" => McpStrings.Tool_ConfigureSerialMonitor,
        "clear_serial_monitor" => McpStrings.Tool_ClearSerialMonitor,
        "search_serial_data" => McpStrings.Tool_SearchSerialData,
        "navigate_serial_monitor" => McpStrings.Tool_NavigateSerialMonitor,
        "manage_serial_annotations" => McpStrings.Tool_ManageSerialAnnotations,
        "get_cotrace_state" => McpStrings.Tool_GetCoTraceState,
        "start_cotrace_share" => McpStrings.Tool_StartCoTraceShare,
        "configure_cotrace_share" => McpStrings.Tool_ConfigureCoTraceShare,
        "stop_cotrace_share" => McpStrings.Tool_StopCoTraceShare,
        _ => throw new InvalidOperationException($"The MCP tool {name} has no title in McpStrings.")
    };

    private void ConfigureRequestPipeline(WebApplication app)
    {
        // The loopback test and token are computed once here, outside the per-request delegate.
        var loopbackOnly = IPAddress.IsLoopback(IPAddress.Parse(_options.BindAddress));
        var expectedAuthorization = string.IsNullOrWhiteSpace(_options.AuthToken)
            ? null
            : Encoding.UTF8.GetBytes("Bearer " + _options.AuthToken);
        app.Use(async (context, next) =>
        {
            if (loopbackOnly)
            {
                // On a loopback-only server, requests whose Host header is not localhost or a
                // loopback IP are refused with 403.
                if (context.Request.Host.Host is not { } host
                    || !IsLoopbackHost(host))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
            }

            // The Origin check applies on every binding: a request with no Origin passes, while
            // one from any non-loopback http or https origin is refused.
            var origin = context.Request.Headers.Origin.ToString();
            if (origin.Length > 0 && !IsLoopbackOrigin(origin))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            // The 403 checks run first, so a bad host or origin is refused before the token is
            // looked at.
            if (expectedAuthorization is not null)
            {
                // A missing header gives an empty array, and FixedTimeEquals returns false when
                // lengths differ, so the request gets 401.
                var actual = Encoding.UTF8.GetBytes(
                    context.Request.Headers.Authorization.ToString());
                if (!CryptographicOperations.FixedTimeEquals(
                        actual,
                        expectedAuthorization))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }

            await next();
        });
        // The middleware is added before the MCP route is mapped, so it sees every MCP request
        // first.
        app.MapMcp(_options.Path);
    }

    public async Task StopAsync(
        CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Stopping a server that is not running, or is already disposed, returns without
            // error.
            if (_app is null)
                return;
            using var stopCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _disposeCancellation.Token);
            try
            {
                await StopAndDisposeAsync(_app, stopCancellation.Token).ConfigureAwait(false);
            }
            finally
            {
                // Cleared even when stop fails, so the next StartAsync builds a fresh app instead
                // of treating the failed one as running.
                Volatile.Write(ref _app, null);
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (_disposeSync)
        {
            // A repeated call returns the first call's task rather than starting a second
            // shutdown.
            if (_disposeTask is not null)
                return new(_disposeTask);
            Volatile.Write(ref _disposeRequested, 1);
            // Continuations run asynchronously, so callers awaiting disposal do not resume inline
            // on the thread that completes it.
            completion = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = completion.Task;
        }
        // Runs without being awaited here; DisposeCoreAsync catches every failure and reports it
        // through completion, so nothing is lost.
        _ = DisposeCoreAsync(completion);
        return new(completion.Task);
    }

    private async Task DisposeCoreAsync(TaskCompletionSource completion)
    {
        Exception? failure = null;
        try
        {
            Exception? cancellationFailure = null;
            try
            {
                // Cancelling first makes any start or stop holding the semaphore abort and release
                // it; otherwise the wait below could block until that operation finished on its
                // own.
                await _disposeCancellation.CancelAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                cancellationFailure = ex;
            }

            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_app is not null)
                {
                    try
                    {
                        // The final shutdown runs with no token, so a running app is always
                        // stopped and disposed, not abandoned.
                        await StopAndDisposeAsync(
                            _app,
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    finally
                    {
                        Volatile.Write(ref _app, null);
                    }
                }
            }
            catch (Exception ex) when (cancellationFailure is not null)
            {
                throw new AggregateException(
                    "MCP server cancellation and shutdown failed.",
                    cancellationFailure,
                    ex);
            }
            finally
            {
                _lifecycleGate.Release();
            }

            // If only cancellation failed, its exception is rethrown with its original stack
            // trace.
            if (cancellationFailure is not null)
                ExceptionDispatchInfo.Capture(cancellationFailure).Throw();
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        finally
        {
            // The token source is disposed after the semaphore is released, when no start or stop
            // can still be using it.
            _disposeCancellation.Dispose();
        }

        if (failure is null)
            completion.TrySetResult();
        else
            completion.TrySetException(failure);
    }

    private static async Task StopAndDisposeAsync(
        WebApplication app,
        CancellationToken cancellationToken)
    {
        Exception? stopFailure = null;
        try
        {
            // A stop failure is held so the app is still disposed after it.
            await app.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stopFailure = ex;
        }
        try
        {
            await app.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (stopFailure is not null)
        {
            // When both steps fail, the stop failure comes first; when only disposal fails, its
            // exception propagates as is.
            throw new AggregateException(
                McpStrings.Server_StopAndDisposeFailed,
                stopFailure,
                ex);
        }

        if (stopFailure is not null)
            ExceptionDispatchInfo.Capture(stopFailure).Throw();
    }

    /// <summary>
    /// Follows InnerException links only, matching Kestrel's AddressInUseException or a socket
    /// error of AddressAlreadyInUse at any depth.
    /// </summary>
    private static bool IsAddressInUse(Exception failure)
    {
        for (var current = failure; current is not null; current = current.InnerException)
        {
            if (current is AddressInUseException
                || current is SocketException
                {
                    SocketErrorCode: SocketError.AddressAlreadyInUse
                })
                return true;
        }

        return false;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(
        Volatile.Read(ref _disposeRequested) != 0,
        this);

    /// <summary>
    /// Holds copied option values; records compare by value, but nothing here relies on that.
    /// </summary>
    private sealed record OptionsSnapshot(
        string BindAddress,
        int Port,
        string Path,
        string? AuthToken);

    /// <summary>
    /// Host strings may carry brackets around an IPv6 address, so "[::1]" and "::1" both count as
    /// loopback, as does "LOCALHOST" in any case.
    /// </summary>
    private static bool IsLoopbackHost(string host)
        => string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(host.Trim('[', ']'), out var parsed)
                && IPAddress.IsLoopback(parsed));

    private static bool IsLoopbackOrigin(string origin)
        => Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp
                || uri.Scheme == Uri.UriSchemeHttps)
            && IsLoopbackHost(uri.Host);
}
