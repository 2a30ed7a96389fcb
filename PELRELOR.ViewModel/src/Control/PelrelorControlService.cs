/*
 * Serial ports, communication sessions, macros, monitor presentations and CoTrace sharing of a
 * workspace are exposed here as cancellable async control calls. Each public operation except
 * DisposeAsync goes through RequestAsync, which registers a pending task under the _lifetime lock
 * and runs the body on the UI dispatcher with a token linked to both the caller and the shutdown
 * source. Port calls add PortRequestAsync, which turns failures into PortActionResult values.
 * Monitor calls add MonitorRequestAsync, and CoTrace calls add CoTraceRequestAsync, which picks a
 * session by port name or by selection. Every session snapshot also records CoTrace owners, so
 * DisposeAsync can cancel pending requests, wait for them and dispose every owner it has
 * collected.
 */
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace PELRELOR.ViewModel.Control;

public class PelrelorControlService : IPelrelorControlSurface, IAsyncDisposable
{
    /// <summary>
    /// Upper bound on the characters of any snapshot or reply. CheckCharacters throws
    /// InvalidOperationException once a running total passes it, so a total of 200,000 is accepted
    /// and 200,001 fails.
    /// </summary>
    public const int MaximumSnapshotCharacters = 200_000;
    /// <summary>
    /// Cap on the ports, sessions and data senders read from the workspace. Each of those paths
    /// allows at most 512 entries and throws on the next one.
    /// </summary>
    public const int MaximumSnapshotItems = 512;
    /// <summary>
    /// GetSerialDataAsync clamps its requested line count into 0..1000.
    /// </summary>
    public const int MaximumRecentLines = 1_000;
    /// <summary>
    /// Here this is the length limit for a search query and for the expected text in navigation.
    /// </summary>
    public const int MaximumMacroFieldCharacters = 4096;
    /// <summary>
    /// Returned wherever ResolveSession reports ambiguity, or where more than one connected session
    /// shares a port name.
    /// </summary>
    private const string AmbiguousPortMessage = "Several communication documents use this port name and not exactly one of them is connected. Close the leftover document or connect the port, then retry.";
    private readonly IUiDispatcher _dispatcher;
    private readonly IPelrelorControlWorkspace _workspace;
    /// <summary>
    /// The macro service is built on first use of Macros. ExecutionAndPublication lets concurrent
    /// first calls share a single instance.
    /// </summary>
    private readonly Lazy<PelrelorMacroService> _macros;
    /// <summary>
    /// Cancelled only by disposal. Its token is linked into every request, so queued and running
    /// bodies observe shutdown.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards _requests, _disposed, _disposeTask and _coTraceOwners. Registration and the disposal
    /// snapshot share this lock, so a request is either in that snapshot or refused.
    /// </summary>
    private readonly object _lifetime = new();
    /// <summary>
    /// Pending request tasks. CompleteRequestAsync removes each one when it finishes, and disposal
    /// waits on a copy of this set.
    /// </summary>
    private readonly HashSet<Task> _requests = new();
    /// <summary>
    /// Shared by concurrent DisposeAsync calls. It is reset to null when owner cleanup fails, so a
    /// later DisposeAsync call starts a new cleanup run.
    /// </summary>
    private Task? _disposeTask;
    private bool _disposed;
    /// <summary>
    /// Every CoTrace owner seen through session snapshots or the workspace shutdown list. Reference
    /// equality keeps distinct instances apart even if a type overrides Equals. Disposed
    /// CoTraceHostSession entries are pruned in Sessions().
    /// </summary>
    private readonly HashSet<IPelrelorCoTraceSession> _coTraceOwners = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Gives each session object a random id without keeping it alive. A replaced document at the
    /// same port gets a new id, which is how StartReviewedCoTraceAsync detects that the target
    /// changed.
    /// </summary>
    private readonly ConditionalWeakTable<IPelrelorCoTraceSession, CoTraceTargetIdentity> _coTraceTargetIds = new();
    /// <summary>
    /// Port names are compared case-insensitively on Windows, so "COM3" and "com3" name the same
    /// port, and ordinally elsewhere. The same comparer is used for lookups, deduplication,
    /// Distinct and sorting.
    /// </summary>
    private readonly StringComparer _portNames = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    /// <summary>
    /// GetValue creates the identity on the first call for a session and returns the same Id on
    /// every later call for that object.
    /// </summary>
    private string TargetId(IPelrelorCoTraceSession session)
    {
        return _coTraceTargetIds.GetValue(
            session,
            static _ => new CoTraceTargetIdentity()).Id;
    }

    private sealed class CoTraceTargetIdentity
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// The "state" operation may fall back to orphaned owners when no document matches; see
    /// CoTraceRequestAsync.
    /// </summary>
    public Task<CoTraceResult> GetCoTraceStateAsync(string? portName = null, CancellationToken cancellationToken = default)
    {
        return CoTraceRequestAsync(portName,
            static (session, _, token) => session.GetAsync(token), cancellationToken, "state");
    }
    /// <summary>
    /// When options is null, a fixed default with HOST_PAY settlement is used. The same literal
    /// appears in the review path and the reviewed-start path, so changing one default means
    /// changing all three.
    /// </summary>
    public Task<CoTraceResult> StartCoTraceAsync(string? portName = null, CoTraceOptions? options = null, CancellationToken cancellationToken = default)
    {
        return CoTraceRequestAsync(portName,
            (session, _, token) => session.StartAsync(options ?? new CoTraceOptions("HOST_PAY", true, false, false, true, true, 10), token),
            cancellationToken, "start");
    }

    /// <summary>
    /// First step of a confirmed start. The lambda records the session's target id and asks the
    /// session to review the options. A null review makes it build a confirmation_required result
    /// and keep that exact instance in confirmation.
    /// </summary>
    public async Task<CoTraceStartReview> ReviewCoTraceStartAsync(string? portName = null, CoTraceOptions? options = null, CancellationToken cancellationToken = default)
    {
        var requested = options ?? new CoTraceOptions("HOST_PAY", true, false, false, true, true, 10);
        CoTraceResult? confirmation = null;
        string? targetId = null;
        // The "start" operation makes an ownership failure return state_unavailable and rules out
        // the orphan fallback.
        var resolved = await CoTraceRequestAsync(portName,
            async (session, matchedPort, token) =>
            {
                targetId = TargetId(session);
                return await session.ReviewStartAsync(requested, token) ?? (confirmation = new CoTraceResult(
                    "confirmation_required",
                    matchedPort,
                    DescribeCoTraceStartConfirmation(matchedPort, requested)));
            }, cancellationToken, "start");
        // Reference comparison separates the locally built confirmation, which yields a review
        // with its message and target id, from any other result. Other results, such as not_found,
        // ambiguous or a session's own reply, yield a review holding that result and no target id,
        // even when the status text is the same.
        return ReferenceEquals(resolved, confirmation) ? new CoTraceStartReview(resolved.PortName, null, resolved.Message, targetId) : new CoTraceStartReview(resolved.PortName, resolved, null);
    }

    /// <summary>
    /// Refuses with target_changed when the review already held a final result, has no target id,
    /// or its id differs from TargetId of the session now at that port. A document closed and
    /// reopened on COM3 gets a new Guid and is refused. Otherwise the start uses this call's
    /// options or the default.
    /// </summary>
    public Task<CoTraceResult> StartReviewedCoTraceAsync(CoTraceStartReview review, CoTraceOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        return CoTraceRequestAsync(review.PortName, (session, matchedPort, token) =>
            review.Result is not null ||
            review.TargetId is not { } reviewedTarget ||
            reviewedTarget != TargetId(session)
                ? Task.FromResult(new CoTraceResult(
                    "target_changed",
                    matchedPort,
                    "The reviewed communication document was replaced. Review and confirm sharing again; no session was created."))
                : session.StartAsync(options ?? new CoTraceOptions("HOST_PAY", true, false, false, true, true, 10), token),
            cancellationToken, "start");
    }

    /// <summary>
    /// Options are normalized first, so the text reflects the settlement mode that will actually
    /// apply. DUTCH_PAY selects the dutch-pay line and any other mode the host-pay line. The
    /// device-command line is added when member or guest commands are allowed, and lines are joined
    /// with '\n'.
    /// </summary>
    internal static string DescribeCoTraceStartConfirmation(string portName, CoTraceOptions options)
    {
        options = CoTraceHostSession.Normalize(options);
        var lines = new List<string>
        {
            string.Format(Resource.CoTraceConfirmStart, portName),
            options.SettlementMode == "DUTCH_PAY" ? Resource.CoTraceConfirmDutchPay : Resource.CoTraceConfirmHostPay
        };
        if (options.AllowMemberCommand || options.AllowGuestCommand)
        {
            lines.Add(Resource.CoTraceConfirmDeviceCommands);
        }
        return string.Join("\n", lines);
    }
    /// <summary>
    /// The "configure" operation aborts with state_unavailable if ownership cannot be collected,
    /// and it never uses orphaned owners.
    /// </summary>
    public Task<CoTraceResult> ConfigureCoTraceAsync(CoTraceOptionsPatch patch, string? portName = null, CancellationToken cancellationToken = default)
    {
        return CoTraceRequestAsync(portName,
            (session, _, token) => session.ConfigureAsync(patch, token), cancellationToken, "configure");
    }
    /// <summary>
    /// The stop itself never receives the caller's token; CoTraceRequestAsync checks cancellation
    /// only before the stop begins.
    /// </summary>
    public Task<CoTraceResult> StopCoTraceAsync(string? portName = null, CancellationToken cancellationToken = default)
    {
        return CoTraceRequestAsync(portName,
            static (session, _, token) => session.StopAsync(token), cancellationToken, "stop");
    }
    /// <summary>
    /// Builds the suffix appended to "Disconnected.". Statuses stopped or settlement_pending report
    /// a confirmed close, and stopped_unconfirmed reports an unconfirmed one. With no result, a
    /// failure text is reported and no failure at all gives an empty suffix. Any other status
    /// appends its message.
    /// </summary>
    private static string DescribeStoppedSharing(CoTraceResult? sharing, string? failure)
    {
        return sharing?.Status switch
        {
            "stopped" or "settlement_pending" => " Its CoTrace share was stopped first and the server confirmed the close.",
            "stopped_unconfirmed" => " Its CoTrace share was stopped first, but the server did not confirm the close; the server settles the session automatically when it detects the host disconnect.",
            null => failure is null ? string.Empty : " Stopping its CoTrace share failed (" + failure + "); the share still ends when the port closes.",
            _ => " CoTrace: " + sharing.Message
        };
    }
    /// <summary>
    /// Shared CoTrace pipeline. It validates the name, snapshots sessions and refreshes owners from
    /// the workspace shutdown list. It then picks matching windows, falls back to orphaned owners
    /// for stop and state, checks uniqueness and support, and finally runs action with the session,
    /// the matched port name and a token.
    /// </summary>
    private Task<CoTraceResult> CoTraceRequestAsync(
        string? portName,
        Func<IPelrelorCoTraceSession, string, CancellationToken, Task<CoTraceResult>> action,
        CancellationToken caller,
        string operation)
    {
        return RequestAsync(async token =>
        {
            ValidateMonitorPortName(portName);
            var sessions = Sessions();

            // A window counts as owned as soon as it can still be shared: creating, being
            // reviewed or shared. The serial UI still considers it disconnected in those
            // phases, so lifecycle-only operations cannot wait for the connected state.
            try
            {
                lock (_lifetime)
                {
                    foreach (var owner in _workspace.GetCoTraceSessionsForShutdown())
                    {
                        _coTraceOwners.Add(owner);
                    }
                }
            }
            catch (Exception)
            {
                // Only start and configure abort when owners cannot be enumerated. For state and
                // stop the exception is swallowed and the request continues with the owners
                // already recorded.
                if (operation is "start" or "configure")
                {
                    return new CoTraceResult(
                        "state_unavailable",
                        portName ?? string.Empty,
                        "Sharing ownership could not be confirmed; no session was created or updated.");
                }
            }

            PelrelorControlSession[] matches;
            if (portName is null)
            {
                // Without a port name every selected window is taken. More than one selected
                // window is reported as ambiguous further down.
                matches = [.. sessions.Where(item => item.IsSelected)];
            }
            else
            {
                // One window for the name, or the single connected one among duplicates.
                var resolved = ResolveSession(sessions, portName, out var ambiguous);
                if (ambiguous)
                {
                    return new CoTraceResult(
                        "ambiguous",
                        portName,
                        AmbiguousPortMessage);
                }
                matches = resolved is null ? [] : [resolved];
            }

            if (matches.Length == 0)
            {
                // Sessions() already reconciles disposed owners. On targetless operations,
                // an orphan can still be inspected or stopped even though its port
                // window is gone or disconnected.
                CoTraceHostSession[] coTraceOwners;
                lock (_lifetime)
                {
                    // Only CoTraceHostSession owners are considered, because their State is read.
                    // They must be undisposed, hold a session id or still be starting, and match
                    // the port name when one was given.
                    coTraceOwners = _coTraceOwners
                        .OfType<CoTraceHostSession>()
                        .Where(owner => !owner.IsDisposed &&
                            (owner.State.SessionId is not null || owner.State.Phase == "starting") &&
                            (portName is null || _portNames.Equals(owner.State.PortName, portName)))
                        .ToArray();
                }
                // Start and configure never act on orphans and get not_found here, as do stop and
                // state when no orphan qualifies.
                if ((operation is "stop" or "state") && coTraceOwners.Length > 0)
                {
                    // Without a port name, owners on different ports are ambiguous, while several
                    // owners on one port are all handled. Owners on COM3 and COM4 return
                    // ambiguous, but two owners on COM3 are both stopped.
                    if (portName is null && coTraceOwners.Select(owner => owner.State.PortName).Distinct(_portNames).Count() > 1)
                    {
                        return new CoTraceResult(
                            "ambiguous",
                            string.Empty,
                            "Specify which port's sharing session to inspect or stop.");
                    }
                    if (operation == "state")
                    {
                        // State is read only from the first qualifying owner.
                        return await coTraceOwners[0].GetAsync(token);
                    }
                    token.ThrowIfCancellationRequested();
                    // All owners are stopped concurrently with CancellationToken.None, so a stop
                    // once started is not cut short.
                    var stopped = await Task.WhenAll(
                        coTraceOwners.Select(owner => owner.StopAsync(CancellationToken.None)));
                    // An unconfirmed stop is reported first so the caller sees the weakest
                    // outcome; otherwise the last result is returned. The array is non-empty here,
                    // so stopped[^1] always exists.
                    return stopped.FirstOrDefault(result => result.Status == "stopped_unconfirmed") ??
                        stopped[^1];
                }
                return new CoTraceResult(
                    "not_found",
                    portName ?? string.Empty,
                    "Select a communication document or specify its port name.");
            }
            if (matches.Length != 1)
            {
                return new CoTraceResult(
                    "ambiguous",
                    portName ?? string.Empty,
                    "Multiple communication documents match; specify a unique port.");
            }

            var item = matches[0];
            // A window without a CoTrace owner cannot be shared.
            if (item.CoTrace is null)
            {
                return new CoTraceResult(
                    "unsupported",
                    item.PortVM.PortName,
                    "This document does not provide a CoTrace host session.");
            }

            if (operation == "stop")
            {
                // Once the stop begins it is not cancelled; a caller cancellation is
                // surfaced only before the stop starts.
                token.ThrowIfCancellationRequested();

                return await action(item.CoTrace, item.PortVM.PortName, CancellationToken.None);
            }

            // Every operation other than stop passes the linked token to the session.
            return await action(item.CoTrace, item.PortVM.PortName, token);
        }, caller);
    }
    /// <summary>
    /// Both dependencies are required. Building the macro service is deferred to the first macro
    /// call, which reads _workspace.Macros at that moment.
    /// </summary>
    public PelrelorControlService(IUiDispatcher dispatcher, IPelrelorControlWorkspace workspace)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _macros = new Lazy<PelrelorMacroService>(() => new PelrelorMacroService(_workspace.Macros), LazyThreadSafetyMode.ExecutionAndPublication);
    }
    public Task<IReadOnlyList<SerialPortInfo>> ListSerialPortsAsync(CancellationToken cancellationToken = default)
    {
        // Deduplicated, sorted and size-checked port list from KnownPorts.
        return RequestAsync(_ => Task.FromResult<IReadOnlyList<SerialPortInfo>>(KnownPorts().Select(ToInfo).ToArray()), cancellationToken);
    }
    public Task<ConnectionStatus> GetConnectionStatusAsync(CancellationToken cancellationToken = default)
    {
        // Reports the open ports together with the total number of known ports.
        return RequestAsync(_ =>
        {
            var ports = KnownPorts();
            var open = ports.Where(port => port.IsPortOpen).Select(ToInfo).ToArray();
            return Task.FromResult(new ConnectionStatus(open, ports.Count));
        }, cancellationToken);
    }
    /// <summary>
    /// Without a port name, the selected session is used, or else the first session. A count of
    /// 5000 is clamped to 1000, and zero or a negative count returns no lines while still reporting
    /// success.
    /// </summary>
    public Task<SerialDataResult> GetSerialDataAsync(int count, string? portName = null, bool hex = false, CancellationToken cancellationToken = default)
    {
        return RequestAsync(_ =>
        {
            if (portName is not null && portName.Length > 1024) throw new ArgumentException("Invalid port name.");
            var sessions = Sessions();
            var ambiguous = false;
            var session = portName is null
                ? (sessions.FirstOrDefault(item => item.IsSelected) ?? sessions.FirstOrDefault())
                : ResolveSession(sessions, portName, out ambiguous);
            if (ambiguous)
            {
                // Ambiguity only comes from ResolveSession with a given name, so portName is
                // non-null here.
                return Task.FromResult(new SerialDataResult(portName, Array.Empty<string>(), false, "ambiguous"));
            }
            if (session is null)
            {
                return Task.FromResult(new SerialDataResult(portName ?? string.Empty, Array.Empty<string>(), false));
            }
            // TakeLastLines already enforces the character limit as it collects lines. This sum
            // repeats the check on the final list.
            var lines = TakeLastLines(session.ReadSnapshot(hex), Math.Clamp(count, 0, MaximumRecentLines));
            CheckCharacters(lines.Sum(static line => (long)line.Length));
            return Task.FromResult(new SerialDataResult(session.PortVM.PortName, lines, true));
        }, cancellationToken);
    }
    /// <summary>
    /// Any matching session that is already connected returns success without asking the workspace
    /// to connect. Otherwise success is decided by IsPortOpen after ConnectSerialAsync, not by the
    /// call returning.
    /// </summary>
    public Task<PortActionResult> ConnectAsync(string portName, CancellationToken cancellationToken = default)
    {
        return PortRequestAsync(portName, async token =>
        {
            var port = FindPort(portName);
            if (port is null) return Failure(portName, "Port is not recognized by this workspace.");
            if (MatchingSessions(Sessions(), portName).Any(item => item.IsConnected()))
            {
                return new PortActionResult(true, port.PortName, "Already connected.", ToInfo(port));
            }

            await _workspace.ConnectSerialAsync(port, token);
            return port.IsPortOpen
                ? new PortActionResult(true, port.PortName, "Connected.", PortInfoOrNull(port.PortName))
                : Failure(port.PortName, "Connect did not open the port.");
        }, cancellationToken);
    }
    /// <summary>
    /// Ambiguity fails only when some same-named session is connected. With duplicates that are all
    /// disconnected, session is null and the port-level path below runs.
    /// </summary>
    public Task<PortActionResult> DisconnectAsync(string portName, CancellationToken cancellationToken = default)
    {
        return PortRequestAsync(portName, async token =>
        {
            var sessions = Sessions();
            var session = ResolveSession(sessions, portName, out var ambiguous);
            if (ambiguous)
            {
                if (MatchingSessions(sessions, portName).Any(item => item.IsConnected()))
                {
                    return Failure(portName, AmbiguousPortMessage);
                }
            }
            if (session is not null)
            {
                token.ThrowIfCancellationRequested();
                CoTraceResult? sharing = null;
                string? sharingFailure = null;
                // Sharing is stopped first for any owner that is not a CoTraceHostSession. It is
                // also stopped for a host with no state, with a session id, or still starting. An
                // idle host is skipped and sharing stays null, which gives an empty suffix.
                if (session.CoTrace is { } owner && (owner is not CoTraceHostSession host || host.State is null || host.State.SessionId is not null || host.State.Phase == "starting"))
                {
                    try
                    {
                        // Uses the public stop path, so the port is resolved again and the stop
                        // runs as its own tracked request.
                        sharing = await StopCoTraceAsync(portName, token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception failure)
                    {
                        sharingFailure = failure.Message;
                    }
                }
                await session.DisconnectAsync();
                // Success is judged by IsConnected after the call. A failure still carries the
                // sharing result through the with expression.
                return session.IsConnected()
                    ? Failure(portName, "Disconnect did not close the session.") with { CoTrace = sharing }
                    : new PortActionResult(true, portName, "Disconnected." + DescribeStoppedSharing(sharing, sharingFailure), PortInfoOrNull(portName), sharing);
            }

            // No window session matches, so the workspace port itself is checked and closed.
            var known = FindPort(portName);
            if (known is null) return Failure(portName, "Port is not recognized by this workspace.");
            if (!known.IsPortOpen) return new PortActionResult(true, portName, "Already disconnected.", ToInfo(known));
            await _workspace.DisconnectSerialAsync(known, token);
            return known.IsPortOpen
                ? Failure(portName, "Disconnect did not close the port.")
                : new PortActionResult(true, portName, "Disconnected.", PortInfoOrNull(portName));
        }, cancellationToken);
    }
    public Task<PortActionResult> SetPortConfigAsync(
        string portName,
        int? baudRate = null,
        int? dataBits = null,
        string? parity = null,
        string? stopBits = null,
        string? handshake = null,
        CancellationToken cancellationToken = default)
    {
        return PortRequestAsync(portName, token =>
        {
            var port = FindPort(portName);
            if (port is null) return Task.FromResult(Failure(portName, "Port is not recognized by this workspace."));
            // A failed multi-property assignment must not leave half of it applied to the
            // live port, so apply onto a copy and commit the whole configuration at once.
            var previous = port.GetCOMPortProperty();
            var configuration = port.GetCOMPortProperty();
            if (baudRate.HasValue)
            {
                // These ArgumentExceptions are thrown before anything is applied, and
                // PortRequestAsync returns them as failure results.
                if (baudRate.Value <= 0) throw new ArgumentException("baudRate must be positive.");
                configuration.BaudRate = baudRate.Value;
            }
            if (dataBits.HasValue)
            {
                if (dataBits.Value is < 5 or > 8) throw new ArgumentException("dataBits must be 5-8.");
                configuration.DataBits = dataBits.Value;
            }
            // ParseEnum matches case-insensitively, so "even" sets Parity.Even. A value the enum
            // does not define is rejected.
            if (parity is not null) configuration.Parity = ParseEnum<Parity>(parity);
            if (stopBits is not null) configuration.StopBits = ParseEnum<NewStopBits>(stopBits);
            if (handshake is not null) configuration.Handshake = ParseEnum<Handshake>(handshake);
            token.ThrowIfCancellationRequested();
            try
            {
                port.SetCOMPortProperty(configuration);
            }
            catch (Exception failure)
            {
                // If applying fails, the previous configuration is written back. If the restore
                // fails too, both exceptions travel together in an AggregateException; otherwise
                // the original exception is rethrown.
                try
                {
                    port.SetCOMPortProperty(previous);
                }
                catch (Exception rollback)
                {
                    throw new AggregateException(failure, rollback);
                }
                throw;
            }
            // Listeners get the configuration read back from the port after it was applied, not
            // the requested copy.
            WeakReferenceMessenger.Default.Send(new COMPortConfigChangedMessage(port.GetCOMPortProperty()));
            return Task.FromResult(new PortActionResult(true, portName, "Configuration applied.", PortInfoOrNull(portName)));
        }, cancellationToken);
    }
    /// <summary>
    /// Same as the full overload with reverseIntegrityBytes set to false.
    /// </summary>
    public Task<PortActionResult> SendSerialDataAsync(string portName, string data, bool hex = false, bool appendNewLine = false, string? integrity = null, CancellationToken cancellationToken = default)
    {
        return SendSerialDataAsync(portName, data, hex, appendNewLine, integrity, false, cancellationToken);
    }
    public Task<PortActionResult> SendSerialDataAsync(string portName, string data, bool hex, bool appendNewLine, string? integrity, bool reverseIntegrityBytes, CancellationToken cancellationToken = default)
    {
        return PortRequestAsync(portName, async token =>
        {
            // Only connected sessions count: two connected documents on one port are ambiguous,
            // and none means the port must be connected first.
            var matchingSessions = MatchingSessions(Sessions(), portName).Where(item => item.IsConnected()).ToArray();
            if (matchingSessions.Length > 1)
            {
                return Failure(portName, AmbiguousPortMessage);
            }
            if (matchingSessions.Length == 0)
            {
                return Failure(portName, "No connected workspace session. Connect first.");
            }
            var session = matchingSessions[0];
            var packet = PelrelorWirePayload.Build(data, hex, appendNewLine, integrity, reverseIntegrityBytes);
            token.ThrowIfCancellationRequested();
            await session.SendAsync(packet);
            // The reported byte count is the length of the built packet, which can differ from the
            // length of data.
            return new PortActionResult(true, portName, $"Sent {packet.Length} byte(s).", PortInfoOrNull(portName));
        }, cancellationToken);
    }
    public Task<IReadOnlyList<DataSenderInfo>> ListDataSendersAsync(CancellationToken cancellationToken = default)
    {
        return RequestAsync(_ =>
        {
            var senders = new List<DataSenderInfo>();
            long characters = 0;
            foreach (var sender in _workspace.GetDataSenders())
            {
                // The check runs before adding, so 512 senders are accepted and a 513th throws.
                if (senders.Count == MaximumSnapshotItems)
                {
                    throw new InvalidOperationException("Sender snapshot limit exceeded.");
                }
                var info = new DataSenderInfo(
                    sender.Title ?? string.Empty,
                    sender.SelectedPort?.PortName ?? string.Empty,
                    sender.Data ?? string.Empty,
                    sender.HexMode,
                    sender.SendWithCR,
                    sender.SendWithLF,
                    sender.IntegrityOption.ToString(),
                    sender.SelectedScript?.Name ?? string.Empty,
                    sender.IsBuildScript);
                // Title, target port, data and script name count toward the character limit, and
                // null values were already replaced by empty strings.
                characters += (long)info.Title.Length + info.TargetPort.Length + info.Data.Length + info.Script.Length;
                CheckCharacters(characters);
                senders.Add(info);
            }
            return Task.FromResult<IReadOnlyList<DataSenderInfo>>(senders.ToArray());
        }, cancellationToken);
    }

    /// <summary>
    /// Reading this property builds the macro service if it does not exist yet.
    /// </summary>
    private PelrelorMacroService Macros => _macros.Value;
    public Task<IReadOnlyList<MacroInfo>> ListMacrosAsync(CancellationToken cancellationToken = default)
    {
        // Macro calls are forwarded unchanged; they run on the dispatcher with the linked token
        // like every other request.
        return RequestAsync(token => Macros.ListAsync(token), cancellationToken);
    }
    public Task<MacroActionResult> AddMacroAsync(
        string monitoringText,
        string toSendTextOnFound,
        bool addNewLine = true,
        string? name = null,
        string? foundTextColor = null,
        bool? useDefaultColor = null,
        CancellationToken cancellationToken = default)
    {
        return RequestAsync(token => Macros.AddAsync(
            monitoringText,
            toSendTextOnFound,
            addNewLine,
            name,
            foundTextColor,
            useDefaultColor,
            token), cancellationToken);
    }
    public Task<MacroActionResult> RemoveMacroAsync(
        string? monitoringText = null,
        string? toSendTextOnFound = null,
        string? name = null,
        CancellationToken cancellationToken = default)
    {
        return RequestAsync(token => Macros.RemoveAsync(
            monitoringText,
            toSendTextOnFound,
            name,
            token), cancellationToken);
    }

    public Task<MacroActionResult> UpdateMacroAsync(
        string? monitoringText = null,
        string? toSendTextOnFound = null,
        string? name = null,
        string? newName = null,
        string? newMonitoringText = null,
        string? newToSendTextOnFound = null,
        bool? newAddNewLine = null,
        string? newFoundTextColor = null,
        bool? newUseDefaultColor = null,
        CancellationToken cancellationToken = default)
    {
        return RequestAsync(token => Macros.UpdateAsync(
            monitoringText,
            toSendTextOnFound,
            name,
            newName,
            newMonitoringText,
            newToSendTextOnFound,
            newAddNewLine,
            newFoundTextColor,
            newUseDefaultColor,
            token), cancellationToken);
    }

    /// <summary>
    /// Duplicate names collapse to the first port seen, using the platform comparer. The count is
    /// checked after each add, so only distinct names count toward the 512 limit. The result is
    /// sorted by name with the same comparer.
    /// </summary>
    private List<COMPortVM> KnownPorts()
    {
        var ports = new Dictionary<string, COMPortVM>(_portNames);
        foreach (var port in _workspace.GetSerialPorts())
        {
            ports.TryAdd(port.PortName, port);
            if (ports.Count > MaximumSnapshotItems) throw new InvalidOperationException("Port snapshot limit exceeded.");
        }
        CheckCharacters(ports.Values.Sum(port => (long)port.PortName.Length + port.Caption.Length + port.Description.Length));
        return ports.Values.OrderBy(port => port.PortName, _portNames).ToList();
    }
    private IReadOnlyList<PelrelorControlSession> Sessions()
    {
        // The session limit is checked before the lock, so an oversized snapshot leaves
        // _coTraceOwners unchanged.
        var snapshot = _workspace.GetSessions();
        if (snapshot.Count > MaximumSnapshotItems) throw new InvalidOperationException("Session snapshot limit exceeded.");
        lock (_lifetime)
        {
            // Only disposed CoTraceHostSession owners are pruned; owners of other types stay until
            // disposal.
            _coTraceOwners.RemoveWhere(owner => owner is CoTraceHostSession host && host.IsDisposed);
            foreach (var session in snapshot)
            {
                if (session.CoTrace is { } owner) _coTraceOwners.Add(owner);
            }
        }
        return snapshot;
    }
    /// <summary>
    /// Each lookup builds a fresh port snapshot, with the same limit checks as KnownPorts.
    /// </summary>
    private COMPortVM? FindPort(string name) => KnownPorts().FirstOrDefault(port => _portNames.Equals(port.PortName, name));
    private IEnumerable<PelrelorControlSession> MatchingSessions(IReadOnlyList<PelrelorControlSession> sessions, string name) =>
        sessions.Where(session => _portNames.Equals(session.PortVM.PortName, name));
    /// <summary>
    /// No match returns null without ambiguity, and one match returns that session. With two or
    /// more, a single connected session wins; otherwise ambiguous is set and null returned. Two
    /// documents on COM3 with one connected resolve to it, while two disconnected ones are
    /// ambiguous.
    /// </summary>
    private PelrelorControlSession? ResolveSession(IReadOnlyList<PelrelorControlSession> sessions, string name, out bool ambiguous)
    {
        var matches = MatchingSessions(sessions, name).ToArray();
        ambiguous = false;
        if (matches.Length < 2) return matches.FirstOrDefault();
        var connected = matches.Where(session => session.IsConnected()).ToArray();
        if (connected.Length == 1) return connected[0];
        ambiguous = true;
        return null;
    }
    /// <summary>
    /// The failure carries current port info when it can still be read.
    /// </summary>
    private PortActionResult Failure(string name, string message) =>
        new(false, name, message, PortInfoOrNull(name));
    private SerialPortInfo? PortInfoOrNull(string name)
    {
        try
        {
            var port = FindPort(name);
            return port is null ? null : ToInfo(port);
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// The name is checked inside the try, so a null, blank or over-long name becomes a failure
    /// result rather than an exception. Cancellation of the linked token is rethrown. Any other
    /// exception, including a cancellation from elsewhere, becomes a failure carrying its message.
    /// </summary>
    private Task<PortActionResult> PortRequestAsync(string name, Func<CancellationToken, Task<PortActionResult>> action, CancellationToken caller)
    {
        return RequestAsync(async token =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name) || name.Length > 1024) throw new ArgumentException("Invalid port name.");
                return await action(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception failure)
            {
                return Failure(name, failure.Message);
            }
        }, caller);
    }
    /// <summary>
    /// Enum settings are reported as their names.
    /// </summary>
    private static SerialPortInfo ToInfo(COMPortVM port) => new(
        port.PortName, port.Description, port.Caption, port.IsUsb, port.IsPortOpen,
        port.BaudRate, port.DataBits, port.Parity.ToString(), port.StopBit.ToString(), port.Handshake.ToString());

    private static T ParseEnum<T>(string value) where T : struct, Enum
    {
        // TryParse also accepts numeric strings, so IsDefined is what rejects a value such as "99"
        // for Parity. Inputs longer than 128 characters are refused before parsing.
        if (value.Length > 128 || !Enum.TryParse<T>(value, true, out var parsed) || !Enum.IsDefined(parsed))
            throw new ArgumentException($"Invalid {typeof(T).Name} value.");
        return parsed;
    }
    private static void CheckCharacters(long count)
    {
        if (count > MaximumSnapshotCharacters) throw new InvalidOperationException("Snapshot character limit exceeded.");
    }
    /// <summary>
    /// Walks backward from the end and collects at most count lines, stripping a CR before each LF.
    /// A final line break does not produce an empty last line. "a\r\nb\n" with count 5 yields ["a",
    /// "b"], while text made of a single "\n" yields one empty line.
    /// </summary>
    private static IReadOnlyList<string> TakeLastLines(string text, int count)
    {
        if (text.Length == 0 || count == 0) return Array.Empty<string>();
        var lines = new List<string>(count);
        long characters = 0;
        var end = text.Length;
        if (text[end - 1] == '\n')
        {
            end--;
            if (end > 0 && text[end - 1] == '\r') end--;
        }
        // The condition end >= 0 still lets an empty first line through when the text begins with
        // '\n'.
        while (end >= 0 && lines.Count < count)
        {
            // At end == 0 the search is skipped, because LastIndexOf with a start index of -1 on
            // non-empty text throws.
            var breakIndex = end == 0 ? -1 : text.LastIndexOf('\n', end - 1);
            var start = breakIndex + 1;
            var length = end - start;
            if (length > 0 && text[end - 1] == '\r') length--;
            // The running total is checked per line, so reading stops as soon as the collected
            // lines pass the limit.
            characters += length;
            CheckCharacters(characters);
            lines.Add(text.Substring(start, length));
            end = breakIndex;
        }
        lines.Reverse();
        return lines;
    }
    /// <summary>
    /// The disposed check and registration share the lock with the disposal snapshot, so a call
    /// either joins _requests or throws ObjectDisposedException synchronously.
    /// RunContinuationsAsynchronously keeps caller continuations off the thread that completes the
    /// task.
    /// </summary>
    private Task<T> RequestAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken caller)
    {
        TaskCompletionSource<T> completion;
        lock (_lifetime)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _requests.Add(completion.Task);
        }
        // Not awaited: CompleteRequestAsync catches every exception and settles completion itself.
        _ = CompleteRequestAsync(action, caller, completion);
        return completion.Task;
    }
    /// <summary>
    /// The body runs inside the dispatcher. It checks the linked token first, so a request queued
    /// before shutdown but reached afterwards is cancelled without running. The result is captured
    /// through the closure.
    /// </summary>
    private async Task CompleteRequestAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken caller,
        TaskCompletionSource<T> completion)
    {
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                caller,
                _shutdown.Token);
            T? result = default;
            await _dispatcher.InvokeAsync(async () =>
            {
                linked.Token.ThrowIfCancellationRequested();
                result = await action(linked.Token);
            });
            completion.TrySetResult(result!);
        }
        catch (OperationCanceledException failure)
        {
            // Any OperationCanceledException, whatever token raised it, produces a cancelled task
            // rather than a faulted one.
            completion.TrySetCanceled(failure.CancellationToken);
        }
        catch (Exception failure)
        {
            completion.TrySetException(failure);
        }
        finally
        {
            lock (_lifetime)
            {
                // Removal happens on every outcome, so disposal never waits on a finished request
                // twice.
                _requests.Remove(completion.Task);
            }
        }
    }
    /// <summary>
    /// Only the first call, or the first after a failed cleanup, marks the service disposed,
    /// snapshots pending requests and starts cleanup. Other calls return the same task, and the
    /// cleanup itself runs outside the lock.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task disposeTask;
        TaskCompletionSource? completion = null;
        Task[] requests = Array.Empty<Task>();
        lock (_lifetime)
        {
            if (_disposeTask is null)
            {
                _disposed = true;
                requests = [.. _requests];
                completion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = completion.Task;
            }
            disposeTask = _disposeTask;
        }
        if (completion is not null)
        {
            _ = CompleteDisposalAsync(requests, completion);
        }
        return new ValueTask(disposeTask);
    }
    /// <summary>
    /// Steps run in order: cancel the shutdown source, wait for the request snapshot, collect
    /// owners on the dispatcher, dispose every owner, then report.
    /// </summary>
    private async Task CompleteDisposalAsync(Task[] requests, TaskCompletionSource completion)
    {
        try
        {
            Exception? cancellationFailure = null;

            // Cancel first so a queued request cannot start after this snapshot, but use only
            // the snapshot afterward.
            try
            {
                _shutdown.Cancel();
            }
            catch (Exception failure)
            {
                cancellationFailure = failure;
            }

            try
            {
                await Task.WhenAll(requests).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Request bodies may race with shutdown; their owners still receive cancellation.
            }

            // Owners created after the last session snapshot are still collected here.
            var failures = new List<Exception>();
            try
            {
                // Collection runs on the dispatcher like the request bodies, and a failure here is
                // gathered rather than stopping the disposal of owners already known.
                await _dispatcher.InvokeAsync(() =>
                {
                    lock (_lifetime)
                    {
                        foreach (var session in _workspace.GetCoTraceSessionsForShutdown())
                        {
                            _coTraceOwners.Add(session);
                        }
                    }
                    return Task.CompletedTask;
                });
            }
            catch (Exception failure)
            {
                failures.Add(failure);
            }

            IPelrelorCoTraceSession[] owners;
            lock (_lifetime)
            {
                owners = _coTraceOwners.ToArray();
            }
            // Owners that are not IAsyncDisposable are skipped. Disposals run concurrently, and
            // each failure is returned instead of thrown, so one failing owner does not hide the
            // others.
            var disposals = await Task.WhenAll(owners
                .OfType<IAsyncDisposable>()
                .Select(async owner =>
                {
                    try
                    {
                        await owner.DisposeAsync().ConfigureAwait(false);
                        return null;
                    }
                    catch (Exception failure)
                    {
                        return failure;
                    }
                })).ConfigureAwait(false);
            foreach (var failure in disposals)
            {
                if (failure is not null) failures.Add(failure);
            }
            // Clearing _disposeTask lets a later DisposeAsync call retry the cleanup, while
            // _disposed stays true so no new requests start. The exception thrown here is caught
            // below and faults completion.
            if (failures.Count > 0)
            {
                lock (_lifetime)
                {
                    if (ReferenceEquals(_disposeTask, completion.Task))
                    {
                        _disposeTask = null;
                    }
                }
                throw new AggregateException(
                    "CoTrace session cleanup failed.",
                    failures);
            }
            // A failure to cancel is reported only once owner cleanup has succeeded, and in that
            // case _disposeTask is kept.
            if (cancellationFailure is not null)
            {
                completion.TrySetException(cancellationFailure);
                return;
            }
            completion.TrySetResult();
        }
        catch (Exception failure)
        {
            completion.TrySetException(failure);
        }
    }
    /// <summary>
    /// The checksum bytes are returned as uppercase hex. The option name comes from
    /// TryParseIntegrity and the covered length from CalculateIntegrity's out parameter.
    /// </summary>
    public Task<IntegrityCalculationResult> CalculateIntegrityAsync(string data, bool hex, string? integrity, bool reverseIntegrityBytes = false, CancellationToken cancellationToken = default)
    {
        return RequestAsync(token =>
        {
            token.ThrowIfCancellationRequested();
            var value = PelrelorWirePayload.CalculateIntegrity(data, hex, integrity, reverseIntegrityBytes, out var length);
            PelrelorWirePayload.TryParseIntegrity(integrity, out var option);
            return Task.FromResult(new IntegrityCalculationResult(option.ToString(), Convert.ToHexString(value), length, reverseIntegrityBytes));
        }, cancellationToken);
    }

    public Task<SerialMonitorResult> GetSerialMonitorStateAsync(
        string? portName = null,
        CancellationToken cancellationToken = default)
    {
        // The port name is filled in afterwards by MonitorRequestAsync through its with
        // expression.
        return MonitorRequestAsync(portName, static (_, monitor) => new SerialMonitorResult("ok", string.Empty, "Monitor state.", monitor.GetState()), cancellationToken);
    }

    public Task<SerialMonitorResult> ConfigureSerialMonitorAsync(
        string? portName = null,
        bool? autoScroll = null,
        bool? showSentData = null,
        CancellationToken cancellationToken = default)
    {
        // If any requested setting is unsupported the whole request is refused and nothing is
        // applied. A null setting is passed on as null.
        return MonitorRequestAsync(portName, (_, monitor) =>
        {
            var state = monitor.GetState();
            var capabilities = state.Capabilities;
            if ((autoScroll.HasValue && !capabilities.AutoScroll) ||
                (showSentData.HasValue && !capabilities.ShowSentData))
            {
                return new SerialMonitorResult("unsupported", string.Empty,
                    "Requested setting is not supported by this host.", state);
            }
            monitor.Configure(autoScroll, showSentData);
            // The state is read again after applying and is null if the presentation can no longer
            // report it.
            return new SerialMonitorResult("ok", string.Empty, "Monitor settings applied.", ReadCompletedMonitorState(monitor));
        }, cancellationToken);
    }

    public Task<SerialMonitorResult> ClearSerialMonitorAsync(
        string? portName = null,
        CancellationToken cancellationToken = default)
    {
        return MonitorRequestAsync(portName, async (_, monitor) =>
        {
            var before = monitor.GetState();
            if (!before.Capabilities.Clear)
            {
                return new SerialMonitorResult("unsupported", string.Empty,
                    "Clear is not supported by this host.", before);
            }
            await monitor.ClearAsync();
            // A null state after clearing means the presentation was retired, which changes the
            // message and leaves the state empty.
            var after = ReadCompletedMonitorState(monitor);
            return new SerialMonitorResult("ok", string.Empty,
                after is null
                    ? "Displayed data cleared; file logs retained. The presentation was retired after clearing."
                    : "Displayed communication data cleared; file logs retained.",
                after);
        }, cancellationToken);
    }

    /// <summary>
    /// Runs through RequestAsync rather than MonitorRequestAsync, so it works without a monitor
    /// presentation. Validation errors fault the task instead of returning invalid_argument.
    /// </summary>
    public Task<SerialSearchResult> SearchSerialDataAsync(
        string query,
        string? portName = null,
        bool hex = false,
        bool caseSensitive = false,
        bool useRegex = false,
        int startOffset = 0,
        int count = 50,
        CancellationToken cancellationToken = default)
    {
        return RequestAsync(token =>
        {
            ValidateMonitorPortName(portName);
            if (string.IsNullOrEmpty(query) || query.Length > MaximumMacroFieldCharacters)
            {
                throw new ArgumentException($"Search query must be 1-{MaximumMacroFieldCharacters} characters.");
            }
            // A startOffset equal to the snapshot length is allowed and finds nothing, while
            // anything larger throws below.
            if (startOffset < 0 || count is < 1 or > 200)
            {
                throw new ArgumentOutOfRangeException(nameof(startOffset), "Offset must be non-negative and count must be 1-200.");
            }
            var session = SelectMonitorSession(portName, out var ambiguous);
            if (ambiguous)
            {
                return Task.FromResult(new SerialSearchResult("ambiguous", portName, hex,
                    Array.Empty<SerialSearchMatch>(), false, 0, AmbiguousPortMessage));
            }
            if (session is null)
            {
                return Task.FromResult(new SerialSearchResult("not_found", portName ?? string.Empty, hex,
                    Array.Empty<SerialSearchMatch>(), false, 0, "No communication session found."));
            }
            var text = session.ReadSnapshot(hex);
            CheckCharacters(text.Length);
            if (startOffset > text.Length) throw new ArgumentOutOfRangeException(nameof(startOffset));
            // The token is handed to the search so a long scan can be cancelled.
            var result = PelrelorSnapshotSearch.Find(text, query, caseSensitive, useRegex, startOffset, count, token);
            return Task.FromResult(new SerialSearchResult("ok", session.PortVM.PortName, hex,
                result.Matches, result.HasMore, text.Length,
                "Searches the current displayed snapshot only; offsets are UTF-16 and may change when new data arrives."));
        }, cancellationToken);
    }

    /// <summary>
    /// Checks the range capability, validates the range against a fresh snapshot and, when
    /// expectedText is given, compares it exactly. With offset 10, length 5 and "ERROR", the
    /// characters at 10..14 must equal "ERROR". A null selection means the view went away.
    /// </summary>
    public Task<SerialMonitorResult> NavigateSerialMonitorAsync(
        int offset,
        int length = 0,
        string? portName = null,
        bool hex = false,
        string? expectedText = null,
        CancellationToken cancellationToken = default)
    {
        return MonitorRequestAsync(portName, (session, monitor) =>
        {
            var state = monitor.GetState();
            if (!state.Capabilities.RangeSelection)
            {
                return new SerialMonitorResult("unsupported", string.Empty, "Selection/navigation is unavailable in this presentation.", state);
            }
            var text = session.ReadSnapshot(hex);
            ValidateRange(text, offset, length);
            if (expectedText is not null)
            {
                if (expectedText.Length > MaximumMacroFieldCharacters) throw new ArgumentException("Expected text exceeds 4096 characters.");
                if (!text.AsSpan(offset, length).SequenceEqual(expectedText.AsSpan()))
                    return new SerialMonitorResult("stale_snapshot", string.Empty,
                        "Target text has changed; search the current snapshot again.", state);
            }
            var selection = monitor.Select(hex, offset, length, text);
            return selection is null
                ? new SerialMonitorResult("view_unavailable", string.Empty,
                    "The presentation was retired or its snapshot changed.", monitor.GetState())
                : new SerialMonitorResult("ok", string.Empty, "Selected communication range.",
                    ReadCompletedMonitorState(monitor), selection);
        }, cancellationToken);
    }

    /// <summary>
    /// Kind and action are lowercased. A bookmark's anchored action is toggle and an input marker's
    /// is add; clear, next and previous take no range. So "add" on a bookmark or "toggle" on an
    /// input marker is rejected.
    /// </summary>
    public Task<SerialMonitorResult> ManageSerialAnnotationsAsync(
        string kind,
        string action,
        string? portName = null,
        bool hex = false,
        int? offset = null,
        int? length = null,
        CancellationToken cancellationToken = default)
    {
        return MonitorRequestAsync(portName, (session, monitor) =>
        {
            kind = kind?.ToLowerInvariant() ?? string.Empty;
            action = action?.ToLowerInvariant() ?? string.Empty;
            if (kind is not ("bookmark" or "input_marker"))
            {
                throw new ArgumentException("Kind must be bookmark or input_marker.");
            }
            var needsAnchor = kind == "bookmark" ? action == "toggle" : action == "add";
            if (!needsAnchor && action is not ("clear" or "next" or "previous"))
            {
                throw new ArgumentException("Invalid annotation action.");
            }
            // Offset and length must come together and only with an anchored action. An anchored
            // action may still omit both and leave the anchor to the presentation.
            if (offset.HasValue != length.HasValue || (!needsAnchor && offset.HasValue))
                throw new ArgumentException("An offset/length pair is accepted only for add/toggle actions.");
            if (offset.HasValue) ValidateRange(session.ReadSnapshot(hex), offset.Value, length!.Value);
            // A zero-length input marker is rejected, while an omitted length skips this check.
            if (kind == "input_marker" && needsAnchor && length is <= 0)
                throw new ArgumentException("An input marker requires a nonempty range.");
            var before = monitor.GetState();
            if (kind == "bookmark" ? !before.Capabilities.Bookmarks : !before.Capabilities.InputMarkers)
                return new SerialMonitorResult("unsupported", string.Empty,
                    $"{kind} is not implemented by this host presentation.", before);
            var selection = monitor.Annotate(kind, action, hex, offset, length);
            // Next or previous without a resulting selection reports not_found.
            return new SerialMonitorResult(action is "next" or "previous" && selection is null ? "not_found" : "ok",
                string.Empty,
                action is "next" or "previous" && selection is null
                    ? "No annotation to navigate to."
                    : "Annotation action completed.",
                ReadCompletedMonitorState(monitor), selection);
        }, cancellationToken);
    }

    /// <summary>
    /// Adapts a synchronous monitor action to the async pipeline.
    /// </summary>
    private Task<SerialMonitorResult> MonitorRequestAsync(
        string? name,
        Func<PelrelorControlSession, IPelrelorMonitorSession, SerialMonitorResult> action,
        CancellationToken caller)
    {
        return MonitorRequestAsync(name, (session, monitor) =>
            Task.FromResult(action(session, monitor)), caller);
    }

    /// <summary>
    /// The name is validated before the try, so a bad name faults the task. Inside the try,
    /// NotSupportedException maps to unsupported and ArgumentException, including range errors,
    /// maps to invalid_argument. InvalidOperationException, including ObjectDisposedException, maps
    /// to view_unavailable. The reply's port name is always replaced by the session's.
    /// </summary>
    private Task<SerialMonitorResult> MonitorRequestAsync(
        string? name,
        Func<PelrelorControlSession, IPelrelorMonitorSession, Task<SerialMonitorResult>> action,
        CancellationToken caller)
    {
        return RequestAsync(async token =>
        {
            ValidateMonitorPortName(name);
            var session = SelectMonitorSession(name, out var ambiguous);
            if (ambiguous)
            {
                // Ambiguity only arises from a given name, so name is non-null here.
                return new SerialMonitorResult("ambiguous", name!, AmbiguousPortMessage);
            }
            if (session is null)
            {
                return new SerialMonitorResult("not_found", name ?? string.Empty,
                    "No communication session found.");
            }
            if (session.Monitor is null)
            {
                return new SerialMonitorResult("view_unavailable", session.PortVM.PortName,
                    "No registered monitor presentation.");
            }
            token.ThrowIfCancellationRequested();
            try
            {
                return await action(session, session.Monitor) with { PortName = session.PortVM.PortName };
            }
            catch (NotSupportedException failure)
            {
                return new SerialMonitorResult("unsupported", session.PortVM.PortName, failure.Message);
            }
            catch (ArgumentException failure)
            {
                return new SerialMonitorResult("invalid_argument", session.PortVM.PortName, failure.Message);
            }
            catch (InvalidOperationException failure)
            {
                return new SerialMonitorResult("view_unavailable", session.PortVM.PortName, failure.Message);
            }
        }, caller);
    }

    private PelrelorControlSession? SelectMonitorSession(string? name, out bool ambiguous)
    {
        var sessions = Sessions();
        ambiguous = false;
        if (name is not null)
        {
            return ResolveSession(sessions, name, out ambiguous);
        }
        // Without a name, the selected session is preferred, or else the first one.
        return sessions.FirstOrDefault(item => item.IsSelected) ?? sessions.FirstOrDefault();
    }

    private static void ValidateMonitorPortName(string? name)
    {
        if (name is not null && (string.IsNullOrWhiteSpace(name) || name.Length > 1024))
            throw new ArgumentException("Invalid port name.");
    }
    /// <summary>
    /// The length is compared with text.Length - offset, so offset 2 with length int.MaxValue is
    /// rejected without the overflow that offset + length would cause. An empty range at the very
    /// end is allowed.
    /// </summary>
    private static void ValidateRange(string text, int offset, int length)
    {
        if (offset < 0 || length < 0 || offset > text.Length || length > text.Length - offset)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), "Range is outside the current snapshot.");
        }
    }
    /// <summary>
    /// Only InvalidOperationException is treated as a presentation that can no longer report state;
    /// any other exception propagates.
    /// </summary>
    private static SerialMonitorState? ReadCompletedMonitorState(IPelrelorMonitorSession monitor)
    {
        try
        {
            return monitor.GetState();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
