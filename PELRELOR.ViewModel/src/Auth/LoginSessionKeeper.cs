using System.Buffers.Text;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using Microsoft.Extensions.Logging;
using Lantevel.Client;
using Lantevel.Client.Auth;
using Lantevel.Client.Services;
using Supabase.Gotrue;
using Supabase.Gotrue.Constants;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;

namespace PELRELOR.ViewModel.Auth;

/// <summary>
/// Restores the saved login when the desktop app starts and keeps the saved session
/// current for the whole time the process runs.
/// <para>
/// Only one restore runs at a time: a later start receives the same task. Supabase
/// refresh tokens are single-use, so two concurrent exchanges would invalidate
/// whichever one lost the race.
/// </para>
/// <para>
/// A watchdog refreshes the access token before it expires while the process is open,
/// retries with increasing delays when the server or network is unavailable, and
/// checks again as soon as the network changes.
/// </para>
/// <para>
/// Every write or removal of the saved tokens passes through one serialized chain, so
/// automatic, manual, and token-refresh writes cannot overwrite one another out of
/// order, and a write still queued cannot bring back a login that sign-out removed.
/// </para>
/// <para>
/// When the server reports that the refresh token is dead, the saved login is removed,
/// the local session is cleared, and <see cref="LoginEndedByServer"/> is raised.
/// </para>
/// </summary>
public sealed partial class LoginSessionKeeper : IDisposable
{
    internal static readonly TimeSpan DefaultSignOutLimit = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan DefaultRestoreWaitLimit = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan DefaultRestoreInitializationWaitLimit = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan[] SaveRetryDelays =
    [
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(300),
    ];
    // The server's own markers for a refresh token it no longer accepts
    // (its {"code":…,"error_code":…,"msg":…} error body, e.g. refresh_token_already_used)
    // paired with the messages the server sends for them. Only these appear when the
    // token is dead; a server outage or network failure produce neither, so they are
    // the sole reason to stop refreshing and remove the saved login.
    private static readonly string[] DeadRefreshTokenCodes = ["refresh_token_already_used", "refresh_token_not_found"];
    private static readonly string[] DeadRefreshTokenMessages = ["Invalid Refresh Token: Already Used", "Invalid Refresh Token: Refresh Token Not Found"];

    // Exception prefixes the client adds around the failure detail it receives.
    // Removing their repeated layers leaves the inner detail, which is translated
    // when it is one of the client's known messages.
    private static readonly string[] LibraryFailurePrefixes =
    [
        "Silent login 실패: ", "Login failed: ", "OAuth error: ", "Failed to get configuration: ",
    ];

    private static readonly Regex JwtPattern = new(
        @"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*",
        RegexOptions.CultureInvariant);
    private static readonly Regex TokenFieldPattern = new(
        "(?<![A-Za-z_])((?:provider_refresh_token|provider_token|refresh_token|access_token)\"?\\s*[:=]\\s*\"?)[^\"&\\s,}]+",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex WhitespacePattern = new(@"\s+", RegexOptions.CultureInvariant);

    // How long a new login waits for an earlier browser login to deliver its result
    // before giving up without opening the browser.
    internal static readonly TimeSpan DefaultSupersededLoginLimit = TimeSpan.FromSeconds(30);

    // How long to ask the redirect listener to stop once it is known to be pending.
    // The cancellation is local to the loopback host and usually finishes immediately.
    private static readonly TimeSpan BrowserLoginCancelLimit = TimeSpan.FromSeconds(5);

    // Lets the local limit elapse shortly before the callback listener's own, so a login
    // that ran out of time is recognised as such.
    private static readonly TimeSpan CallbackLimitMargin = TimeSpan.FromSeconds(1);

    // The login attempt whose browser login is running on the current async flow, so a
    // failure reported during it can be recognised as belonging to a superseded attempt.
    private static readonly AsyncLocal<InteractiveLogin?> CurrentBrowserLogin = new();

    internal static readonly TimeSpan DefaultSessionCheckInterval = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan[] DefaultSessionRetryDelays =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
    ];

    internal const double DefaultSessionRefreshDueFraction = 0.9;

    /// <summary>
    /// One automatic restore. A restore whose generation is at or below the
    /// superseded generation gives way to an interactive login.
    /// </summary>
    private sealed class RestoreRun(long generation)
    {
        public long Generation { get; } = generation;

        public TaskCompletionSource InitializationFinished { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Whether client configuration has finished. A login request may stop
        /// waiting only after this phase; the restore itself is allowed to finish.
        /// </summary>
        public Task Initialization => InitializationFinished.Task;

        public IGotrueClient<User, Session>? Client { get; set; }
        public string? PresentedRefreshToken { get; set; }
        public bool Finalizing { get; set; }
        public Task<bool>? SupersededSave { get; set; }
    }

    private enum EarlierLoginWaitResult
    {
        FinishedWithoutLogin,
        SignedIn,
        StillRunning,
    }

    private readonly IAuthenticationService _authentication;
    private readonly ISupabaseClientService _clients;
    private readonly ITokenStore _tokens;
    private readonly AppData _appData;
    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    private readonly IGotrueClient<User, Session>.AuthEventHandler _onAuthStateChanged;
    private IGotrueClient<User, Session>? _attached;
    private IGotrueClient<User, Session>? _signedOut;
    private Task<AutoLoginOutcome>? _restore;
    private RestoreRun? _running;
    private long _restoreGeneration;
    private long _supersededRestore;
    private InteractiveLogin? _interactive;

    // Incremented by sign-out. A login result read before it is not saved afterwards.
    private long _signOuts;

    private Timer? _sessionCheck;
    private Task? _sessionCheckRun;
    private int _sessionRefreshFailures;
    private string? _failingRefreshToken;
    private bool _sessionRetryReset;
    private NetworkAddressChangedEventHandler? _networkChanged;
    private bool _disposed;
    private readonly object _gate = new();
    private Task _saves = Task.CompletedTask;

    private readonly List<InteractiveLogin> _browserLogins = [];
    private readonly SemaphoreSlim _prepareGate = new(1, 1);

    /// <summary>
    /// Guards sign-out: without a revocation request to the server the
    /// refresh token would stay valid, and an unresponsive server must
    /// not hold sign-out hostage. Internal so tests can shorten it.
    /// </summary>
    internal TimeSpan SignOutLimit { get; set; } = DefaultSignOutLimit;

    /// <summary>
    /// The longest a login request waits for an automatic restore already in
    /// progress before superseding it. A restore that stops responding therefore
    /// cannot hold login up for the network's own timeout. Internal so tests can
    /// shorten it.
    /// </summary>
    internal TimeSpan RestoreWaitLimit { get; set; } = DefaultRestoreWaitLimit;

    /// <summary>
    /// How long a login request waits for a superseded restore to finish configuring
    /// its client, and for client preparation to become free, before reporting
    /// that the login must be retried.
    /// </summary>
    internal TimeSpan RestoreInitializationWaitLimit { get; set; } = DefaultRestoreInitializationWaitLimit;

    internal TaskScheduler RestoreTaskScheduler { get; set; } = TaskScheduler.Default;

    /// <summary>
    /// The longest an explicit login waits for an earlier login's browser result
    /// before reporting RetryRequired without opening the browser.
    /// </summary>
    internal TimeSpan SupersededLoginLimit { get; set; } = DefaultSupersededLoginLimit;

    internal TimeSpan SessionCheckInterval { get; set; } = DefaultSessionCheckInterval;

    internal double SessionRefreshDueFraction { get; set; } = DefaultSessionRefreshDueFraction;

    internal TimeSpan[] SessionRetryDelays { get; set; } = DefaultSessionRetryDelays;

    public LoginSessionKeeper(
        IAuthenticationService authentication,
        ISupabaseClientService clients,
        ITokenStore tokens,
        AppData appData,
        ILoggerService? loggerService = null)
    {
        ArgumentNullException.ThrowIfNull(authentication);
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(appData);
        _authentication = authentication;
        _clients = clients;
        _tokens = tokens;
        _appData = appData;
        _logger = loggerService?.CreateSystemLogger<LoginSessionKeeper>();
        _onAuthStateChanged = OnAuthStateChanged;
    }

    /// <summary>
    /// Restores the saved login so the app does not ask to log in again when it is
    /// opened normally. A call while a restore is running returns that same restore.
    /// </summary>
    public Task<AutoLoginOutcome> RestoreAsync()
    {
        lock (_gate)
        {
            if (_restore is { IsCompleted: false })
            {
                return _restore;
            }

            // Every restore gets a new generation. Superseding marks a generation rather than a
            // task, so a restore knows it was superseded without holding any reference to the
            // login.
            RestoreRun run = new(++_restoreGeneration);
            _running = run;
            // The task scheduler can be replaced, so tests can control when the restore body runs.
            // Unwrap returns the restore's own task instead of the outer task that only started
            // it.
            _restore = Task.Factory.StartNew(
                    () => RestoreCoreAsync(run),
                    CancellationToken.None,
                    TaskCreationOptions.DenyChildAttach,
                    RestoreTaskScheduler)
                .Unwrap();
            return _restore;
        }
    }

    /// <summary>
    /// Prepares the client for an interactive login. Earlier browser logins are
    /// given up to <see cref="SupersededLoginLimit"/> to deliver their result, and an
    /// automatic restore in progress up to <see cref="RestoreWaitLimit"/>. If either
    /// signed in, that session is used. A restore still running after the limit is
    /// superseded, unless it is already finishing its server sign-in; then
    /// <see cref="InteractiveLoginPreparation.RetryRequired"/> is reported without
    /// opening the browser.
    /// </summary>
    public async Task<InteractiveLoginPreparation> PrepareInteractiveLoginAsync(
        InteractiveLogin? login = null)
    {
        if (login is not null)
        {
            EarlierLoginWaitResult earlierLoginResult =
                await WaitForEarlierBrowserLoginsAsync(login).ConfigureAwait(false);

            if (login.IsSuperseded)
            {
                return InteractiveLoginPreparation.Superseded;
            }

            if (earlierLoginResult == EarlierLoginWaitResult.StillRunning)
            {
                return InteractiveLoginPreparation.RetryRequired;
            }

            if (earlierLoginResult == EarlierLoginWaitResult.SignedIn &&
                _appData.LoginUser is not null)
            {
                Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_EarlierLoginSignedIn);
                return InteractiveLoginPreparation.SignedInByEarlierLogin;
            }
        }

        Task<AutoLoginOutcome>? restore;
        // The restore is read under the lock, and waiting happens outside it so the lock is never
        // held across an await.
        lock (_gate) restore = _restore;

        if (restore is { IsCompleted: false })
        {
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_WaitingForAutoLogin);
            try
            {
                AutoLoginOutcome outcome = await restore
                    .WaitAsync(RestoreWaitLimit)
                    .ConfigureAwait(false);

                if (login?.IsSuperseded == true)
                {
                    return InteractiveLoginPreparation.Superseded;
                }

                if (outcome == AutoLoginOutcome.SignedIn)
                {
                    Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginSignedInWhileWaiting);
                    return InteractiveLoginPreparation.SignedInByAutoLogin;
                }
            }
            catch (TimeoutException)
            {
                if (login?.IsSuperseded == true)
                {
                    return InteractiveLoginPreparation.Superseded;
                }

                bool superseded = await SupersedeRunningRestoreAsync().ConfigureAwait(false);
                // Superseding can fail to stop a restore that has already succeeded. Its result is
                // checked here so that login is used rather than opening the browser.
                if (restore.IsCompletedSuccessfully && restore.Result == AutoLoginOutcome.SignedIn)
                {
                    // The restore finished while it was being superseded.
                    Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginSignedInWhileWaiting);
                    return InteractiveLoginPreparation.SignedInByAutoLogin;
                }

                if (login?.IsSuperseded == true)
                {
                    return InteractiveLoginPreparation.Superseded;
                }

                if (!superseded)
                {
                    return InteractiveLoginPreparation.RetryRequired;
                }
            }
        }

        // The gate serializes client preparation with a restore that is about to send its refresh
        // token, so the client cannot be initialized again while that exchange is being set up.
        if (!await _prepareGate.WaitAsync(RestoreInitializationWaitLimit).ConfigureAwait(false))
        {
            return login?.IsSuperseded == true
                ? InteractiveLoginPreparation.Superseded
                : InteractiveLoginPreparation.RetryRequired;
        }

        try
        {
            if (login?.IsSuperseded == true)
            {
                return InteractiveLoginPreparation.Superseded;
            }

            bool alreadyAttached;
            lock (_gate)
            {
                // A client that is already attached and signed in is kept, because initializing
                // again would replace the client that holds the session.
                alreadyAttached = _appData.LoginUser is not null &&
                    _attached is not null &&
                    ReferenceEquals(_attached, _clients.Client?.Auth);
            }

            if (!alreadyAttached)
            {
                await _authentication.InitializeAsync().ConfigureAwait(false);
            }

            Attach();
        }
        finally
        {
            _prepareGate.Release();
        }

        return InteractiveLoginPreparation.Ready;
    }

    /// <summary>
    /// Follows session state changes. Normally reached through
    /// <see cref="PrepareInteractiveLoginAsync"/>; call it after any login performed
    /// outside the app's login flow so that later refreshes are not lost.
    /// </summary>
    public void Attach() => AttachCurrent();

    /// <summary>
    /// Saves the attached session explicitly. Returns false when there is nothing
    /// to save or the write fails.
    /// </summary>
    public async Task<bool> SaveCurrentSessionAsync()
    {
        bool saved = await TrySaveAttachedSessionAsync().ConfigureAwait(false);
        if (!saved)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_NotSavedForNextStart);
        }

        return saved;
    }

    /// <summary>
    /// Signs out so that the saved login cannot make the app log in again. Removes the
    /// saved tokens, asks the server to revoke this session, and clears the session
    /// locally. The revocation has its own time limit, so the local sign-out completes
    /// even without a response.
    /// </summary>
    public async Task SignOutAsync()
    {
        IGotrueClient<User, Session>? auth = _clients.Client?.Auth;

        // The saved tokens are queued for removal first, so a save still waiting in the queue
        // cannot bring the login back after sign-out.
        await ForgetAsync().ConfigureAwait(false);

        if (auth is not null)
        {
            if (auth.CurrentSession is { AccessToken.Length: > 0 })
            {
                try
                {
                    // Only a session that still has an access token is revoked. The time limit
                    // makes sure the local steps below always run.
                    await auth.SignOut(SignOutScope.Local).WaitAsync(SignOutLimit).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_SignOutTimedOut, SignOutLimit.TotalSeconds);
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_SignOutFailed, Describe(ex.Message));
                }
            }

            lock (_gate)
            {
                // A state-change event that this client raises later is then cleared instead of
                // saved.
                _signedOut = auth;
            }

            ClearSessionLocally(auth);
        }

        try
        {
            _appData.ClearAuth();
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_UserNotCleared, Describe(ex.Message));
        }

        Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_SignedOut);
    }

    /// <summary>The last queued save or removal of the saved tokens.</summary>
    internal Task FlushAsync()
    {
        lock (_gate)
        {
            return _saves;
        }
    }

    private async Task<AutoLoginOutcome> RestoreCoreAsync(RestoreRun run)
    {
        try
        {
            IGotrueClient<User, Session>? auth;
            try
            {
                if (IsSuperseded(run))
                {
                    return LogSuperseded(PELRELOR.ViewModel.Properties.Resource.LoginLog_SupersededBeforeInitializing);
                }

                await _authentication.InitializeAsync().ConfigureAwait(false);

                if (IsSuperseded(run))
                {
                    return LogSuperseded(PELRELOR.ViewModel.Properties.Resource.LoginLog_SupersededBeforeUsingClient);
                }

                auth = AttachCurrent();
            }
            finally
            {
                // Client configuration is reported as finished even when it fails or is
                // superseded, so a login waiting on it can continue.
                run.InitializationFinished.TrySetResult();
            }

            if (auth is null)
            {
                Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginNoClient);
                return AutoLoginOutcome.Unavailable;
            }

            (string? accessToken, string? refreshToken) = await _tokens.GetAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(refreshToken))
            {
                Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_NoSavedLogin);
                return AutoLoginOutcome.NoSavedLogin;
            }

            Task<LoginResult> exchange;
            // The refresh token is recorded and sent while holding the preparation gate, so an
            // interactive login cannot initialize the client halfway through this exchange.
            await _prepareGate.WaitAsync().ConfigureAwait(false);
            try
            {
                bool supersededBeforeSending;
                lock (_gate)
                {
                    // This is the last chance to give way before the single-use refresh token
                    // leaves the process.
                    supersededBeforeSending = IsSupersededLocked(run);
                    if (!supersededBeforeSending)
                    {
                        run.Client = auth;
                        run.PresentedRefreshToken = refreshToken;
                    }
                }

                if (supersededBeforeSending)
                {
                    return LogSuperseded(PELRELOR.ViewModel.Properties.Resource.LoginLog_SupersededBeforeSending);
                }

                // Only the start of the call is inside the gate; the server round trip is awaited
                // outside it.
                exchange = _authentication.SilentLoginAsync(accessToken, refreshToken);
            }
            finally
            {
                _prepareGate.Release();
            }

            LoginResult result = await exchange.ConfigureAwait(false);

            bool superseded;
            Task<bool>? supersededSave;
            lock (_gate)
            {
                superseded = IsSupersededLocked(run);
                supersededSave = run.SupersededSave;
            }

            if (superseded)
            {
                // When the superseded exchange produced no session, nothing was saved in its place
                // and the saved login is left as it was.
                if (supersededSave is null)
                {
                    return LogSuperseded(Fill(
                        PELRELOR.ViewModel.Properties.Resource.LoginLog_SupersededNoRefreshedLogin,
                        Describe(LibraryFailureDetail(result.ErrorMessage))));
                }

                bool supersededSaved = await supersededSave.ConfigureAwait(false);
                return LogSuperseded(supersededSaved
                    ? PELRELOR.ViewModel.Properties.Resource.LoginLog_SupersededRefreshedSaved
                    : PELRELOR.ViewModel.Properties.Resource.LoginLog_SupersededRefreshedNotSaved);
            }

            bool hasSession = auth.CurrentSession is { AccessToken.Length: > 0, RefreshToken.Length: > 0 };
            // The refresh token that was presented is passed along, so even a client that is no
            // longer attached may replace exactly that token.
            bool saved = hasSession && await EnqueueSave(auth, refreshToken).ConfigureAwait(false);

            if (result.Success)
            {
                if (saved)
                {
                    Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginSucceeded);
                }
                else
                {
                    Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginSucceededNotSaved);
                }

                return AutoLoginOutcome.SignedIn;
            }

            // When a session exists despite a reported failure, it was saved above and the saved
            // login is kept.
            if (hasSession)
            {
                Log(LogLevel.Warning,
                    saved
                        ? PELRELOR.ViewModel.Properties.Resource.LoginLog_ServerSignInFailedSaved
                        : PELRELOR.ViewModel.Properties.Resource.LoginLog_ServerSignInFailedNotSaved,
                    Describe(LibraryFailureDetail(result.ErrorMessage)));
                return AutoLoginOutcome.ServerSignInFailed;
            }

            // A pair that was never sent to the server is reported as unusable without being
            // removed.
            if (IsRejectedWithoutRequest(accessToken, refreshToken))
            {
                Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_SavedLoginUnusable,
                    Describe(LibraryFailureDetail(result.ErrorMessage)));
                return AutoLoginOutcome.SavedLoginUnusable;
            }

            if (IsDeadRefreshTokenRejection(result.ErrorMessage, out string errorCode))
            {
                Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginRejected,
                    errorCode, Describe(LibraryFailureDetail(result.ErrorMessage)));
                // Removal happens only on the server's own dead-token marker. Any other failure
                // keeps the saved login for the next attempt.
                await EnqueueRemoveRejected(refreshToken, errorCode).ConfigureAwait(false);
                return AutoLoginOutcome.SavedLoginRejected;
            }

            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginRefreshFailed,
                Describe(LibraryFailureDetail(result.ErrorMessage)));
            return AutoLoginOutcome.RefreshFailed;
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginCouldNotStart,
                Describe(LibraryFailureDetail(ex.Message)));
            return AutoLoginOutcome.Unavailable;
        }
        finally
        {
            run.InitializationFinished.TrySetResult();
            lock (_gate)
            {
                // Clears only its own run, because a newer restore may already have been
                // registered.
                if (ReferenceEquals(_running, run))
                {
                    _running = null;
                }
            }
        }
    }

    /// <summary>
    /// Marks the running restore as superseded so it sends nothing more, unless it is
    /// already finishing its server sign-in. Returns false when the login must be
    /// retried because the restore could not be superseded in time.
    /// </summary>
    private async Task<bool> SupersedeRunningRestoreAsync()
    {
        RestoreRun? running;
        bool finalizing;
        Task? initialization;
        lock (_gate)
        {
            running = _running;
            finalizing = running is { Finalizing: true };
            if (running is not null && !finalizing)
            {
                // Math.Max keeps the superseded generation from ever moving backwards.
                _supersededRestore = Math.Max(_supersededRestore, running.Generation);
            }

            initialization = running?.Initialization;
        }

        if (running is null)
        {
            return true;
        }

        // A restore that is finalizing has already had its sign-in accepted by the server.
        // Superseding it would lose that session, so the caller is told to retry instead.
        if (finalizing)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginFinishingServerSignIn,
                RestoreWaitLimit.TotalSeconds);
            return false;
        }

        Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_SupersedingAutoLogin,
            RestoreWaitLimit.TotalSeconds);

        // The null-forgiving operator holds because running is not null at this point, and a run
        // always has an initialization task.
        if (initialization!.IsCompleted)
        {
            return true;
        }

        Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_WaitingForAutoLoginConfiguration);
        try
        {
            await initialization.WaitAsync(RestoreInitializationWaitLimit).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginConfigurationStillRunning,
                RestoreInitializationWaitLimit.TotalSeconds);
            // Configuration may have finished just as the wait ran out.
            return initialization.IsCompleted;
        }
        catch (Exception)
        {
            // A configuration that failed leaves nothing to wait for.
        }

        return true;
    }

    private bool IsSuperseded(RestoreRun run)
    {
        lock (_gate)
        {
            return IsSupersededLocked(run);
        }
    }

    private bool IsSupersededLocked(RestoreRun run) => run.Generation <= _supersededRestore;

    private AutoLoginOutcome LogSuperseded(string detail)
    {
        Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginSuperseded, detail);
        return AutoLoginOutcome.Superseded;
    }

    private IGotrueClient<User, Session>? AttachCurrent()
    {
        IGotrueClient<User, Session>? client = _clients.Client?.Auth;
        if (client is null)
        {
            return null;
        }

        IGotrueClient<User, Session>? previous;
        lock (_gate)
        {
            previous = _attached;
            // Attaching the same client again adds no second listener and leaves the watchdog as
            // it is.
            if (ReferenceEquals(previous, client))
            {
                return client;
            }

            _attached = client;
            // Attaching a client counts as a new login, so it is no longer treated as signed out.
            if (ReferenceEquals(_signedOut, client))
            {
                _signedOut = null;
            }
        }

        client.AddStateChangedListener(_onAuthStateChanged);
        if (previous is not null)
        {
            // The replaced client is taken offline and shut down, so it stops refreshing a token
            // that the new client also holds.
            Retire(previous);
        }

        EnsureSessionWatchdog();
        return client;
    }

    private void Retire(IGotrueClient<User, Session> client)
    {
        try
        {
            client.Online = false;
            client.Shutdown();
        }
        catch (Exception ex)
        {
            Log(LogLevel.Debug, "The replaced authentication client could not be shut down. {0}",
                Describe(ex.Message));
        }
    }

    private void ClearSessionLocally(IGotrueClient<User, Session> auth)
    {
        if (auth.CurrentSession is null)
        {
            return;
        }

        try
        {
            // Fire-and-forget: the continuation only observes a fault, so it is not reported as
            // unobserved.
            _ = auth.SetSession(string.Empty, string.Empty, false).ContinueWith(
                task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception)
        {
            // Whether the session is gone is checked below.
        }

        // Clearing may finish synchronously, so the session is checked again right away.
        if (auth.CurrentSession is not null)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_SessionNotCleared);
        }
    }

    private void OnAuthStateChanged(IGotrueClient<User, Session> sender, AuthState state)
    {
        if (state is not (AuthState.SignedIn or AuthState.TokenRefreshed))
        {
            return;
        }

        bool signedOut;
        RestoreRun? superseded = null;
        lock (_gate)
        {
            // Only sign-in and refresh events are handled. A client that was signed out has any
            // session it brings back cleared.
            signedOut = ReferenceEquals(sender, _signedOut);
            if (!signedOut && state == AuthState.SignedIn)
            {
                RestoreRun? running = _running;
                if (running is not null &&
                    ReferenceEquals(running.Client, sender) &&
                    running.PresentedRefreshToken is not null &&
                    !running.Finalizing)
                {
                    if (IsSupersededLocked(running))
                    {
                        superseded = running;
                    }
                    else
                    {
                        // Once the server has accepted the restore's token, the restore can no
                        // longer be superseded.
                        running.Finalizing = true;
                    }
                }
            }
        }

        if (signedOut)
        {
            ClearSessionLocally(sender);
            return;
        }

        if (superseded is not null)
        {
            // The superseded restore already used the single-use refresh token, so its
            // result is saved in place of the token it presented, then dropped locally.
            if (sender.CurrentSession is { AccessToken.Length: > 0, RefreshToken.Length: > 0 } session)
            {
                // The tokens are taken from the session now, because the session is cleared right
                // after and a later save would find it empty.
                Task<bool> save = EnqueueSave(
                    sender,
                    superseded.PresentedRefreshToken,
                    (session.AccessToken!, session.RefreshToken!));
                lock (_gate)
                {
                    superseded.SupersededSave = save;
                }
            }

            ClearSessionLocally(sender);
            return;
        }

        _ = EnqueueSave(sender, null);
    }

    private Task<bool> EnqueueSave(
        IGotrueClient<User, Session> sender,
        string? replacingRefreshToken,
        (string AccessToken, string RefreshToken)? snapshot = null)
    {
        lock (_gate)
        {
            // Each save runs only after everything queued before it has finished, whatever the
            // outcome; ContinueWith does not pass earlier failures on. The chain is always
            // extended under the lock, so the order of the queue matches the order of the calls.
            Task<bool> enqueued = _saves.ContinueWith(
                    _ => PersistAsync(sender, replacingRefreshToken, snapshot),
                    CancellationToken.None,
                    TaskContinuationOptions.DenyChildAttach,
                    TaskScheduler.Default)
                .Unwrap();
            _saves = enqueued;
            return enqueued;
        }
    }

    private Task ForgetAsync()
    {
        lock (_gate)
        {
            // With no client attached, every save still queued returns false, so nothing can be
            // written after sign-out.
            _attached = null;
            // Any login result read before this point is not saved afterwards.
            _signOuts++;
            Task enqueued = _saves.ContinueWith(
                    _ => RemoveSavedLoginAsync(),
                    CancellationToken.None,
                    TaskContinuationOptions.DenyChildAttach,
                    TaskScheduler.Default)
                .Unwrap();
            _saves = enqueued;
            return enqueued;
        }
    }

    private async Task RemoveSavedLoginAsync()
    {
        string? failure = await RemoveSavedTokensAsync().ConfigureAwait(false);
        if (failure is not null)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_SignOutRemoveFailed, failure);
        }
    }

    private Task<bool> EnqueueRemoveRejected(string rejectedRefreshToken, string errorCode)
    {
        lock (_gate)
        {
            Task<bool> enqueued = _saves.ContinueWith(
                    _ => RemoveRejectedLoginAsync(rejectedRefreshToken, errorCode),
                    CancellationToken.None,
                    TaskContinuationOptions.DenyChildAttach,
                    TaskScheduler.Default)
                .Unwrap();
            _saves = enqueued;
            return enqueued;
        }
    }

    private async Task<bool> RemoveRejectedLoginAsync(string rejectedRefreshToken, string errorCode)
    {
        try
        {
            (_, string? savedRefreshToken) = await _tokens.GetAsync().ConfigureAwait(false);
            // Another login saved since the rejection is kept. Only the exact token that was
            // refused is removed.
            if (!string.Equals(savedRefreshToken, rejectedRefreshToken, StringComparison.Ordinal))
            {
                Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_RejectedButAnotherSaved, errorCode);
                return false;
            }

            string? failure = await RemoveSavedTokensAsync().ConfigureAwait(false);
            if (failure is not null)
            {
                Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_RejectedRemoveFailed, errorCode, failure);
                return false;
            }

            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_RejectedLoginRemoved, errorCode);
            return true;
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_RejectedRemoveFailed,
                errorCode, Describe(ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Removes the saved tokens, retrying briefly. Returns null when they are gone,
    /// otherwise a description of the failure.
    /// </summary>
    private async Task<string?> RemoveSavedTokensAsync()
    {
        Exception? error = null;
        // Tries once more for each entry in SaveRetryDelays: three attempts, 100 ms and 300 ms
        // apart.
        for (int attempt = 0; ; attempt++)
        {
            string failure;
            try
            {
                if (_tokens.TryRemove(out error))
                {
                    return null;
                }

                failure = Describe(error?.Message ?? PELRELOR.ViewModel.Properties.Resource.LoginLog_StillThereAfterRemoval);
            }
            catch (Exception ex)
            {
                failure = Describe(ex.Message);
            }

            if (attempt >= SaveRetryDelays.Length)
            {
                return failure;
            }

            await Task.Delay(SaveRetryDelays[attempt]).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes the session of <paramref name="sender"/>, or the given snapshot, unless the
    /// same pair or a newer token of the same session is already saved. A client that is
    /// no longer attached may only replace the refresh token it presented itself.
    /// </summary>
    private async Task<bool> PersistAsync(
        IGotrueClient<User, Session> sender,
        string? replacingRefreshToken,
        (string AccessToken, string RefreshToken)? snapshot)
    {
        try
        {
            bool attached;
            lock (_gate)
            {
                // After sign-out nothing is saved, even by the client that was attached.
                if (_attached is null)
                {
                    return false;
                }

                attached = ReferenceEquals(sender, _attached);
            }

            // A client that is no longer attached may only replace the token it presented, never
            // write unasked.
            if (!attached && replacingRefreshToken is null)
            {
                return false;
            }

            string accessToken;
            string refreshToken;
            if (snapshot is { } taken)
            {
                (accessToken, refreshToken) = taken;
            }
            else
            {
                if (sender.CurrentSession is not { AccessToken.Length: > 0, RefreshToken.Length: > 0 } session)
                {
                    return false;
                }

                accessToken = session.AccessToken!;
                refreshToken = session.RefreshToken!;
            }

            (string? savedAccessToken, string? savedRefreshToken) = await _tokens.GetAsync().ConfigureAwait(false);
            // An identical pair already saved counts as success without another write.
            if (savedAccessToken == accessToken && savedRefreshToken == refreshToken)
            {
                return true;
            }

            if (!attached && !string.Equals(savedRefreshToken, replacingRefreshToken, StringComparison.Ordinal))
            {
                Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginReplacedKept);
                return false;
            }

            // A refresh that finished earlier and was saved first is not overwritten by an older
            // token of the same session.
            if (IsNewerTokenOfSameSession(savedAccessToken, accessToken))
            {
                Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_KeptNewerOfSameSession);
                return true;
            }

            await _tokens.SetAsync(accessToken, refreshToken).ConfigureAwait(false);
            if (!attached)
            {
                Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_AutoLoginReplacedSaved);
            }

            return true;
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_RefreshedNotSaved, Describe(ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Whether the stored access token belongs to the same server session as the
    /// candidate and was issued later.
    /// </summary>
    internal static bool IsNewerTokenOfSameSession(string? storedAccessToken, string? candidateAccessToken)
    {
        (string SessionId, long IssuedAt)? stored = ReadSessionClaims(storedAccessToken);
        (string SessionId, long IssuedAt)? candidate = ReadSessionClaims(candidateAccessToken);
        return stored is { } storedClaims &&
            candidate is { } candidateClaims &&
            string.Equals(storedClaims.SessionId, candidateClaims.SessionId, StringComparison.Ordinal) &&
            storedClaims.IssuedAt > candidateClaims.IssuedAt;
    }

    /// <summary>
    /// Whether the saved pair could not have been presented to the server at all:
    /// a missing token or an access token that is not a readable JWT.
    /// </summary>
    internal static bool IsRejectedWithoutRequest(string? accessToken, string? refreshToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
        {
            return true;
        }

        try
        {
            JwtPayload payload = new JwtSecurityTokenHandler().ReadJwtToken(accessToken).Payload;
            // A JWT without a readable expiry is treated as unusable, the same as one that cannot
            // be parsed.
            return payload is null || payload.ValidTo == DateTime.MinValue;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Whether the error body the server returned says the refresh token is dead.
    /// Only the server's own codes and messages count; a 4xx status alone does not.
    /// </summary>
    internal static bool IsDeadRefreshTokenRejection(string? errorMessage, out string errorCode)
    {
        errorCode = string.Empty;
        if (string.IsNullOrEmpty(errorMessage))
        {
            return false;
        }

        // The JSON body is cut out from the first opening brace to the last closing brace, because
        // the message may wrap it in other text.
        int start = errorMessage.IndexOf('{');
        int end = errorMessage.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(errorMessage.AsMemory(start, end - start + 1));
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            root.TryGetProperty("code", out JsonElement code);
            // A numeric code outside 400–499 rules out a dead-token rejection, whatever the rest
            // of the body says.
            if (code.ValueKind == JsonValueKind.Number &&
                (!code.TryGetInt32(out int status) || status is < 400 or > 499))
            {
                return false;
            }

            string? found = null;
            if (root.TryGetProperty("error_code", out JsonElement errorCodeElement) &&
                errorCodeElement.ValueKind == JsonValueKind.String)
            {
                found = errorCodeElement.GetString();
            }
            else if (code.ValueKind == JsonValueKind.String)
            {
                found = code.GetString();
            }

            // An error code, when present, decides on its own; the messages are compared only when
            // no code is given.
            if (found is not null)
            {
                if (!DeadRefreshTokenCodes.Contains(found, StringComparer.Ordinal))
                {
                    return false;
                }

                errorCode = found;
                return true;
            }

            foreach (string name in new[] { "msg", "error_description", "message" })
            {
                if (root.TryGetProperty(name, out JsonElement text) &&
                    text.ValueKind == JsonValueKind.String)
                {
                    int index = Array.IndexOf(DeadRefreshTokenMessages, text.GetString());
                    if (index >= 0)
                    {
                        // The codes and messages are paired by index, so the two arrays must stay
                        // in the same order.
                        errorCode = DeadRefreshTokenCodes[index];
                        return true;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // A body that is not JSON carries no server marker.
        }

        return false;
    }

    private static (string SessionId, long IssuedAt)? ReadSessionClaims(string? jwt)
    {
        if (string.IsNullOrEmpty(jwt))
        {
            return null;
        }

        // A token that does not have three parts has no claims to compare.
        string[] parts = jwt.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(
                (ReadOnlyMemory<byte>)Base64Url.DecodeFromChars(parts[1]));
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("session_id", out JsonElement sessionId) &&
                sessionId.ValueKind == JsonValueKind.String &&
                sessionId.GetString() is { Length: > 0 } id &&
                root.TryGetProperty("iat", out JsonElement issuedAt) &&
                issuedAt.ValueKind == JsonValueKind.Number &&
                issuedAt.TryGetInt64(out long iat))
            {
                return (id, iat);
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // An unreadable token has no claims to compare.
        }

        return null;
    }

    internal static string? LibraryFailureDetail(string? message)
    {
        if (message is null)
        {
            return null;
        }

        bool stripped = true;
        // Repeats until no prefix matches, since the layers can nest in any order.
        while (stripped)
        {
            stripped = false;
            foreach (string prefix in LibraryFailurePrefixes)
            {
                if (message.StartsWith(prefix, StringComparison.Ordinal))
                {
                    message = message.Substring(prefix.Length);
                    stripped = true;
                }
            }
        }

        return message switch
        {
            "세션을 복구할 수 없습니다." => PELRELOR.ViewModel.Properties.Resource.LoginLog_SessionNotRestored,
            "accessToken이 비어 있습니다." => PELRELOR.ViewModel.Properties.Resource.LoginLog_SavedAccessTokenEmpty,
            "refreshToken이 비어 있습니다." => PELRELOR.ViewModel.Properties.Resource.LoginLog_SavedRefreshTokenEmpty,
            "세션 교환에 실패했습니다." => PELRELOR.ViewModel.Properties.Resource.LoginLog_SessionExchangeFailed,
            "No authorization code received." => PELRELOR.ViewModel.Properties.Resource.LoginLog_NoAuthorizationCode,
            _ => message,
        };
    }

    /// <summary>
    /// Makes a failure message safe for the log: tokens are hidden, whitespace is
    /// collapsed, and the text is shortened.
    /// </summary>
    internal static string Describe(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return PELRELOR.ViewModel.Properties.Resource.LoginLog_NoDetail;
        }

        string hidden = PELRELOR.ViewModel.Properties.Resource.LoginLog_TokenHidden;
        // Whole JWTs are hidden first, then the values of named token fields, with the field name
        // kept.
        string described = JwtPattern.Replace(message, _ => hidden);
        described = TokenFieldPattern.Replace(described, match => match.Groups[1].Value + hidden);
        described = WhitespacePattern.Replace(described, " ").Trim();
        // The text is cut to 300 characters, plus an ellipsis.
        return described.Length > 300 ? described.Substring(0, 300) + "..." : described;
    }

    private void Log(LogLevel level, string format, params object[] args)
    {
        try
        {
            _logger?.Log(
                level,
                "{Message}",
                args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args));
        }
        catch (Exception)
        {
            // Logging must never break the login.
        }
    }

    internal static string Fill(string format, params object[] args)
    {
        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // A format string without the expected placeholders must not turn a log into a failure.
            return format;
        }
    }

    /// <summary>
    /// Starts a new interactive login and supersedes the one before it, cancelling
    /// that one's browser wait.
    /// </summary>
    public InteractiveLogin BeginInteractiveLogin()
    {
        InteractiveLogin login = new(this);
        InteractiveLogin? superseded;
        lock (_gate)
        {
            superseded = _interactive;
            if (superseded is not null)
            {
                // Marking it under the lock means every later check of the old login sees that it
                // was superseded.
                superseded.Superseded = true;
            }

            _interactive = login;
        }

        if (superseded is not null)
        {
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_InteractiveLoginSuperseded);
            CancelBrowserLogin(superseded);
        }

        return login;
    }

    public void CancelInteractiveLogin()
    {
        InteractiveLogin? login;
        lock (_gate)
        {
            login = _interactive;
            if (login is null)
            {
                return;
            }

            login.Superseded = true;
            _interactive = null;
        }

        Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_InteractiveLoginCancelled);
        CancelBrowserLogin(login);
    }

    public async Task<InteractiveLoginResult> LoginInteractivelyAsync(
        InteractiveLogin login,
        Func<Task<LoginResult>> browserLogin)
    {
        ArgumentNullException.ThrowIfNull(login);
        ArgumentNullException.ThrowIfNull(browserLogin);

        InteractiveLoginPreparation prepared;
        try
        {
            prepared = await PrepareInteractiveLoginAsync(login).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (login.IsSuperseded)
            {
                return new InteractiveLoginResult(InteractiveLoginOutcome.Superseded, null, false);
            }

            string failed = Describe(LibraryFailureDetail(ex.Message));
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_InteractiveLoginCouldNotStart, failed);
            return new InteractiveLoginResult(InteractiveLoginOutcome.Failed, failed, true);
        }

        switch (prepared)
        {
            case InteractiveLoginPreparation.SignedInByAutoLogin:
            case InteractiveLoginPreparation.SignedInByEarlierLogin:
                return new InteractiveLoginResult(InteractiveLoginOutcome.AlreadySignedIn, null, false);
            case InteractiveLoginPreparation.Superseded:
                return new InteractiveLoginResult(InteractiveLoginOutcome.Superseded, null, false);
            case InteractiveLoginPreparation.RetryRequired:
                return new InteractiveLoginResult(
                    InteractiveLoginOutcome.RetryRequired,
                    PELRELOR.ViewModel.Properties.Resource.LoginStillFinishing,
                    false);
        }

        using CancellationTokenSource callbackLimit = new(
            BrowserLoginCallback.CallbackLimit - CallbackLimitMargin);

        (LoginResult? result, Exception? error) =
            await RunBrowserLoginAsync(login, browserLogin).ConfigureAwait(false);

        if (result is null && error is null)
        {
            return new InteractiveLoginResult(InteractiveLoginOutcome.Superseded, null, false);
        }

        if (result is not null && result.Success)
        {
            await SaveInteractiveLoginAsync(result).ConfigureAwait(false);
            return new InteractiveLoginResult(InteractiveLoginOutcome.SignedIn, null, false);
        }

        Exception? failure = result?.Exception ?? error;

        string? reason = !string.IsNullOrWhiteSpace(result?.ErrorMessage)
            ? result!.ErrorMessage
            : failure?.Message;

        // Checked before anything else is reported, so a stale login never reports a failure or a
        // cancellation.
        if (login.IsSuperseded)
        {
            // A later login owns the outcome, so a stale login reports nothing.
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_SupersededBrowserLoginEnded);
            return new InteractiveLoginResult(InteractiveLoginOutcome.Superseded, null, false);
        }

        if (IsSignedIn())
        {
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_BrowserLoginFailedWhileSignedIn);
            return new InteractiveLoginResult(InteractiveLoginOutcome.AlreadySignedIn, null, false);
        }

        if (IsCancelledLogin(failure, reason, callbackLimit.IsCancellationRequested))
        {
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_BrowserLoginCancelled,
                Describe(LibraryFailureDetail(reason)));
            return new InteractiveLoginResult(InteractiveLoginOutcome.Cancelled, null, false);
        }

        string detail = Describe(LibraryFailureDetail(reason));
        Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_InteractiveLoginFailed, detail);
        return new InteractiveLoginResult(InteractiveLoginOutcome.Failed, detail, false);
    }

    /// <summary>
    /// Whether a failure reported after a login attempt was superseded is stale, rather
    /// than the outcome of the current request.
    ///
    /// <para>
    /// The signal that an attempt was superseded, the library's listener cancellation,
    /// can arrive as a failure event of the later request. Showing that report would
    /// name the failure of a login the user never started. It is stale when the attempt
    /// on this flow was superseded, when the failure carries the supersede marker, or
    /// when a session already stands.
    /// </para>
    /// </summary>
    public bool IsStaleLoginFailure(AuthenticationEventArgs e)
    {
        if (e is null || e.Success)
        {
            return false;
        }

        try
        {
            if (CurrentBrowserLogin.Value is { IsSuperseded: true })
            {
                return true;
            }

            if (BrowserLoginCallback.IsSuperseded(e.Exception, e.ErrorMessage))
            {
                return true;
            }

            return IsSignedIn();
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal bool IsSuperseded(InteractiveLogin login)
    {
        lock (_gate) return login.Superseded;
    }

    internal void End(InteractiveLogin login)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_interactive, login)) _interactive = null;
        }
    }

    private void CancelBrowserLogin(InteractiveLogin login)
    {
        Uri? callback;
        lock (_gate)
        {
            callback = login.CallbackUri;
            // The cancellation is sent only once, and only after the callback address is known.
            if (callback is null || login.CancelSent)
            {
                return;
            }

            login.CancelSent = true;
        }

        _ = CancelBrowserLoginAsync(callback);
    }

    private async Task CancelBrowserLoginAsync(Uri callback)
    {
        if (await BrowserLoginCallback.CancelAsync(callback, BrowserLoginCancelLimit).ConfigureAwait(false))
        {
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_CallbackWaitCancelled);
        }
        else
        {
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_CallbackWaitAlreadyEnded);
        }
    }

    private async Task<EarlierLoginWaitResult> WaitForEarlierBrowserLoginsAsync(
        InteractiveLogin login)
    {
        Task<bool>[] earlier;
        lock (_gate)
        {
            earlier = _browserLogins
                .Where(other => !ReferenceEquals(other, login) && other.BrowserLoginEnded is not null)
                .Select(other => other.BrowserLoginEnded!)
                .ToArray();
        }

        if (earlier.Length == 0)
        {
            return EarlierLoginWaitResult.FinishedWithoutLogin;
        }

        Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_WaitingForSupersededBrowserLogin);

        try
        {
            bool[] results = await Task.WhenAll(earlier)
                .WaitAsync(SupersededLoginLimit)
                .ConfigureAwait(false);

            return results.Any(signedIn => signedIn)
                ? EarlierLoginWaitResult.SignedIn
                : EarlierLoginWaitResult.FinishedWithoutLogin;
        }
        catch (TimeoutException)
        {
            Log(
                LogLevel.Warning,
                PELRELOR.ViewModel.Properties.Resource.LoginLog_SupersededBrowserLoginStillRunning,
                SupersededLoginLimit.TotalSeconds);

            // The wait only ran out if some earlier login is still running; all of them may have
            // finished just at the limit.
            if (earlier.Any(task => !task.IsCompleted))
            {
                return EarlierLoginWaitResult.StillRunning;
            }

            return earlier.Any(task => task.IsCompletedSuccessfully && task.Result)
                ? EarlierLoginWaitResult.SignedIn
                : EarlierLoginWaitResult.FinishedWithoutLogin;
        }
    }

    private async Task<(LoginResult? Result, Exception? Error)> RunBrowserLoginAsync(
        InteractiveLogin login,
        Func<Task<LoginResult>> browserLogin)
    {
        TaskCompletionSource<bool> ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

        Task<LoginResult> startTask;
        InteractiveLogin? enclosingLogin;
        lock (_gate)
        {
            // Checked under the same lock that registers the login, so a login superseded before
            // this point never opens the browser.
            if (login.Superseded)
            {
                return (null, null);
            }

            login.BrowserLoginEnded = ended.Task;
            _browserLogins.Add(login);
        }

        enclosingLogin = CurrentBrowserLogin.Value;
        // The login is set on this async flow only while the browser login starts, so failure
        // events raised synchronously can be traced to it.
        CurrentBrowserLogin.Value = login;
        try
        {
            startTask = browserLogin() ??
                Task.FromException<LoginResult>(new InvalidOperationException(PELRELOR.ViewModel.Properties.Resource.LoginLog_BrowserLoginDidNotStart));
        }
        catch (Exception ex)
        {
            startTask = Task.FromException<LoginResult>(ex);
        }
        finally
        {
            CurrentBrowserLogin.Value = enclosingLogin;
        }

        // The callback address is read only while the login is pending; a task already finished
        // has no listener left to cancel.
        Uri? callback = startTask.IsCompleted ? null : BrowserLoginCallback.TryRead(_authentication);

        bool superseded;
        lock (_gate)
        {
            login.CallbackUri = callback;
            superseded = login.Superseded;
        }

        // A login superseded while it was starting is cancelled now that its callback address is
        // known.
        if (superseded)
        {
            CancelBrowserLogin(login);
        }
        else if (callback is null && !startTask.IsCompleted)
        {
            Log(
                LogLevel.Debug,
                "The browser login's callback address could not be read; a newer login request cannot cancel it.");
        }

        LoginResult? result = null;
        Exception? error = null;
        try
        {
            result = await startTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            lock (_gate)
            {
                _browserLogins.Remove(login);
                login.CallbackUri = null;
            }

            // Always completes, so a later login waiting on this one is never left hanging.
            ended.TrySetResult(result is not null && result.Success);
        }

        // A login that ends with neither a result nor an exception is reported as a failure, so it
        // is not taken for a superseded login.
        return (result, result is null && error is null
            ? new InvalidOperationException(PELRELOR.ViewModel.Properties.Resource.LoginLog_BrowserLoginNoResult)
            : error);
    }

    private async Task SaveInteractiveLoginAsync(LoginResult result)
    {
        long signOuts;
        lock (_gate)
        {
            // The sign-out count is read before any save, so a sign-out during the saves stops the
            // fallback write.
            signOuts = _signOuts;
        }

        if (await TrySaveAttachedSessionAsync().ConfigureAwait(false))
        {
            return;
        }

        // The login may have run on a client created after the attached one; when that
        // client holds exactly this login's session, follow it instead.
        IGotrueClient<User, Session>? current = _clients.Client?.Auth;
        bool reattach;
        lock (_gate)
        {
            // Only a client that is online and holds exactly this login's refresh token is
            // reattached.
            reattach = _attached is not null &&
                current is not null &&
                !ReferenceEquals(current, _attached) &&
                current.Online &&
                !string.IsNullOrEmpty(result.RefreshToken) &&
                string.Equals(current.CurrentSession?.RefreshToken, result.RefreshToken, StringComparison.Ordinal);
        }

        if (reattach)
        {
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_ReattachedClient);
            AttachCurrent();
            if (await TrySaveAttachedSessionAsync().ConfigureAwait(false))
            {
                return;
            }
        }

        // The returned tokens are a fallback for when the session itself could not
        // be saved.
        bool saved = !string.IsNullOrEmpty(result.AccessToken) &&
            !string.IsNullOrEmpty(result.RefreshToken) &&
            await EnqueueLoginResultSave(result.AccessToken, result.RefreshToken, signOuts).ConfigureAwait(false);

        if (saved)
        {
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_SavedFromLoginResult);
            return;
        }

        Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_NotSavedForNextStart);
    }

    /// <summary>Queues a save of the attached session.</summary>
    private async Task<bool> TrySaveAttachedSessionAsync()
    {
        IGotrueClient<User, Session>? client;
        lock (_gate) client = _attached;

        return client is not null && await EnqueueSave(client, null).ConfigureAwait(false);
    }

    private bool IsSignedIn()
    {
        lock (_gate)
        {
            return _appData.LoginUser is not null &&
                _attached?.CurrentSession?.AccessToken is { Length: > 0 };
        }
    }

    /// <summary>
    /// Whether a completed login request was cancelled rather than failed: a
    /// cancellation of its own, a browser answer of <c>access_denied</c> or the
    /// supersede marker, or any OAuth error once the callback limit has run out.
    /// </summary>
    internal static bool IsCancelledLogin(Exception? exception, string? errorMessage, bool callbackLimitReached)
    {
        if (IsCancellation(exception))
        {
            return true;
        }

        string? oauthError = BrowserLoginCallback.ReadOAuthError(exception, errorMessage);
        return oauthError is not null && (
            string.Equals(oauthError, "access_denied", StringComparison.Ordinal) ||
            string.Equals(oauthError, "pelrelor_login_superseded", StringComparison.Ordinal) ||
            callbackLimitReached);
    }

    private static bool IsCancellation(Exception? exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is AggregateException aggregate)
            {
                // With an aggregate, the result depends on its inner exceptions; the loop does not
                // go further down.
                return aggregate.InnerExceptions.Any(IsCancellation);
            }

            // One that merely timed out is not a cancellation.
            if (current is OperationCanceledException)
            {
                return current.InnerException is not TimeoutException;
            }

            // These HRESULTs stand for an aborted operation.
            const int abort = unchecked((int)0x80004004);
            const int operationAborted = unchecked((int)0x800703E3);
            if (current.HResult is abort or operationAborted)
            {
                return true;
            }
        }

        return false;
    }

    private Task<bool> EnqueueLoginResultSave(
        string accessToken,
        string refreshToken,
        long signOuts)
    {
        lock (_gate)
        {
            Task<bool> enqueued = _saves.ContinueWith(
                    _ => PersistLoginResultAsync(accessToken, refreshToken, signOuts),
                    CancellationToken.None,
                    TaskContinuationOptions.DenyChildAttach,
                    TaskScheduler.Default)
                .Unwrap();
            _saves = enqueued;
            return enqueued;
        }
    }

    /// <summary>
    /// Persists a result's own pair unless a sign-out intervened. A newer token of
    /// the same session already saved wins.
    /// </summary>
    private async Task<bool> PersistLoginResultAsync(
        string accessToken,
        string refreshToken,
        long signOuts)
    {
        try
        {
            lock (_gate)
            {
                // A sign-out since the login result was read stops this write.
                if (_signOuts != signOuts)
                {
                    return false;
                }
            }

            (string? currentAccessToken, string? currentRefreshToken) = await _tokens.GetAsync().ConfigureAwait(false);
            if (currentAccessToken == accessToken && currentRefreshToken == refreshToken)
            {
                return true;
            }

            if (IsNewerTokenOfSameSession(currentAccessToken, accessToken))
            {
                return true;
            }

            await _tokens.SetAsync(accessToken, refreshToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception write)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_LoginResultNotSaved,
                Describe(write.Message));
            return false;
        }
    }

    /// <summary>
    /// Raised once the server has been observed to end the login, with the local
    /// session already cleared. Subscribers decide where the user is sent afterwards.
    /// </summary>
    public event EventHandler? LoginEndedByServer;

    /// <summary>
    /// Checks the session now instead of waiting for the next timer tick, for example
    /// after the machine wakes from sleep with an expired access token.
    /// </summary>
    public void CheckSessionNow() => _ = CheckSessionAsync();

    public void Dispose()
    {
        Timer? timer;
        NetworkAddressChangedEventHandler? networkChanged;
        lock (_gate)
        {
            _disposed = true;
            timer = _sessionCheck;
            _sessionCheck = null;
            networkChanged = _networkChanged;
            _networkChanged = null;
        }

        timer?.Dispose();
        StopWatchingNetwork(networkChanged);
    }

    /// <summary>
    /// The network changed, so the retry back-off no longer applies: the next check
    /// starts afresh. When a check is already running, it is followed by another one
    /// at once.
    /// </summary>
    internal Task OnNetworkChanged()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            _sessionRetryReset = true;
        }

        return CheckSessionAsync();
    }

    /// <summary>
    /// Checks the current session once and schedules the next check. Waits
    /// for a pass already in progress rather than running a second one over
    /// it: both would read the same session and refresh the same token.
    /// </summary>
    internal Task CheckSessionAsync()
    {
        lock (_gate)
        {
            Task? running = _sessionCheckRun;
            if (running is not null && !running.IsCompleted)
            {
                return running;
            }

            if (_disposed)
            {
                return Task.CompletedTask;
            }

            Task check = Task.Run(RunSessionCheckAsync);
            _sessionCheckRun = check;
            return check;
        }
    }

    private async Task RunSessionCheckAsync()
    {
        TimeSpan next = SessionCheckInterval;
        try
        {
            next = await CheckSessionCoreAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_SessionCheckFailed, Describe(ex.Message));
        }
        finally
        {
            lock (_gate)
            {
                // Clearing the running pass before scheduling lets a check started by the new
                // timer run instead of joining this finished one; a network change seen during the
                // pass schedules the next check at once.
                _sessionCheckRun = null;
                ScheduleSessionCheck(_sessionRetryReset ? TimeSpan.Zero : next);
            }
        }
    }

    /// <summary>
    /// One pass, returning how long until the next one. A login or restore in
    /// progress, or a session already signed out, is left alone; otherwise the
    /// access token is refreshed once the due fraction of its lifetime has passed.
    /// </summary>
    private async Task<TimeSpan> CheckSessionCoreAsync()
    {
        bool networkRestored;
        IGotrueClient<User, Session>? auth;
        Session? current;
        lock (_gate)
        {
            // The reset flag is read and cleared in one step, so a network change arriving after
            // this point causes another immediate check rather than being lost.
            networkRestored = _sessionRetryReset;
            _sessionRetryReset = false;
            auth = _attached;
            if (_disposed || auth is null || ReferenceEquals(auth, _signedOut) ||
                _running is not null || _interactive is not null)
            {
                return SessionCheckInterval;
            }

            current = auth.CurrentSession;
        }

        if (!auth.Online ||
            current is not { AccessToken.Length: > 0, RefreshToken.Length: > 0, ExpiresIn: > 0 })
        {
            return SessionCheckInterval;
        }

        string refreshToken = current.RefreshToken!;
        // The failure count belongs to one refresh token: a different token, or a network change,
        // starts the back-off from the first delay again.
        if (networkRestored || !string.Equals(refreshToken, _failingRefreshToken, StringComparison.Ordinal))
        {
            _sessionRefreshFailures = 0;
            _failingRefreshToken = null;
        }

        DateTime now = DateTime.UtcNow;
        // The refresh falls due at the given fraction of the token's lifetime after it was
        // created. With an ExpiresIn of 3600 seconds and 0.9, that is 3240 seconds after
        // CreatedAt.
        DateTime due = current.CreatedAt.AddSeconds(
            current.ExpiresIn * SessionRefreshDueFraction);

        if (now < due)
        {
            TimeSpan wait = due - now;
            // Never waits longer than one interval, so a shortened interval or a session replaced
            // in the meantime is noticed soon.
            return wait < SessionCheckInterval ? wait : SessionCheckInterval;
        }

        bool expired = current.Expired();
        string state = expired ? PELRELOR.ViewModel.Properties.Resource.LoginLog_SessionExpired : PELRELOR.ViewModel.Properties.Resource.LoginLog_SessionAboutToExpire;

        Exception? failure;
        try
        {
            // This client type accepts the tokens explicitly, so the refresh still works when the
            // session has already expired.
            if (auth is Supabase.Gotrue.Client gotrue)
            {
                await gotrue.RefreshToken(current.AccessToken!, refreshToken).ConfigureAwait(false);
            }
            else if (!expired)
            {
                // Other clients refresh from their own session, which is only attempted while it
                // has not yet expired.
                await auth.RefreshToken().ConfigureAwait(false);
            }
            else
            {
                return SessionCheckInterval;
            }

            failure = null;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        if (failure is null)
        {
            int recoveredFailures = _sessionRefreshFailures;
            _sessionRefreshFailures = 0;
            _failingRefreshToken = null;
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_SessionRefreshed, state, recoveredFailures);
            return SessionCheckInterval;
        }

        // Only a 4xx response whose body names a dead refresh token ends the login; every other
        // failure is retried with back-off.
        if (failure is GotrueException rejection
            && rejection.StatusCode is >= 400 and < 500
            && IsDeadRefreshTokenRejection(failure.Message, out string errorCode))
        {
            await EndRejectedSessionAsync(auth, refreshToken, errorCode).ConfigureAwait(false);
            return SessionCheckInterval;
        }

        _sessionRefreshFailures++;
        _failingRefreshToken = refreshToken;
        TimeSpan[] backoff = SessionRetryDelays;
        // The delay grows with each consecutive failure and stays at the last entry. With the
        // default delays, the third failure waits 30 seconds and the seventh and later ones wait 5
        // minutes. An empty list falls back to the regular interval.
        TimeSpan retryWait = backoff.Length == 0
            ? SessionCheckInterval
            : backoff[Math.Min(_sessionRefreshFailures - 1, backoff.Length - 1)];
        // Only the first failure in a row is a warning, so a long outage does not fill the log.
        Log(
            _sessionRefreshFailures == 1 ? LogLevel.Warning : LogLevel.Debug,
            PELRELOR.ViewModel.Properties.Resource.LoginLog_SessionRefreshFailed,
            state,
            _sessionRefreshFailures,
            retryWait.TotalSeconds,
            Describe(failure.Message));
        return retryWait;
    }

    /// <summary>
    /// Ends a running login whose refresh token the server has refused: removes the
    /// saved login so the next start does not try it again, clears the session, and
    /// raises <see cref="LoginEndedByServer"/>. Nothing happens when the session has
    /// changed since the refusal was observed.
    /// </summary>
    private async Task EndRejectedSessionAsync(
        IGotrueClient<User, Session> auth,
        string rejectedRefreshToken,
        string errorCode)
    {
        bool sameSession;
        lock (_gate)
        {
            // Every condition is checked again under the lock, because a sign-out, restore, login
            // or client swap during the refresh means the refusal no longer applies to the current
            // session.
            sameSession = ReferenceEquals(auth, _attached) &&
                auth.Online &&
                !ReferenceEquals(auth, _signedOut) &&
                _running is null &&
                _interactive is null &&
                string.Equals(auth.CurrentSession?.RefreshToken, rejectedRefreshToken, StringComparison.Ordinal);
            if (sameSession)
            {
                // Marking the client as signed out before clearing it makes a late state-change
                // event clear the session instead of saving it.
                _signedOut = auth;
            }
        }

        if (!sameSession)
        {
            Log(LogLevel.Information, PELRELOR.ViewModel.Properties.Resource.LoginLog_RejectedLoginChangedSince, errorCode);
            return;
        }

        Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_RunningLoginRejected, errorCode);
        // The removal is queued before the session is cleared, and it removes the saved tokens
        // only if they are still the refused ones, so a newer login saved in the meantime is kept.
        Task<bool> removal = EnqueueRemoveRejected(rejectedRefreshToken, errorCode);
        ClearSessionLocally(auth);

        try
        {
            _appData.ClearAuth();
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_UserNotCleared, Describe(ex.Message));
        }

        // Waiting for the removal means subscribers never run while the refused login is still on
        // disk.
        await removal.ConfigureAwait(false);

        try
        {
            LoginEndedByServer?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, PELRELOR.ViewModel.Properties.Resource.LoginLog_SignOutNotShown, Describe(ex.Message));
        }
    }

    private void ScheduleSessionCheck(TimeSpan delay)
    {
        lock (_gate)
        {
            // An infinite interval turns the watchdog off.
            if (_disposed || SessionCheckInterval == Timeout.InfiniteTimeSpan)
            {
                return;
            }

            if (delay < TimeSpan.Zero)
            {
                delay = TimeSpan.Zero;
            }

            if (_sessionCheck is not null)
            {
                // The timer fires once per scheduling and is rescheduled after every pass, so
                // passes never overlap.
                _sessionCheck.Change(delay, Timeout.InfiniteTimeSpan);
                return;
            }

            // The first timer belongs to the process, not to whichever restore or
            // login happened to start it, so it does not capture that operation's
            // execution context.
            bool suppressed = !ExecutionContext.IsFlowSuppressed();
            AsyncFlowControl restore = suppressed ? ExecutionContext.SuppressFlow() : default;
            try
            {
                _sessionCheck = new Timer(
                    static state => ((LoginSessionKeeper)state!).CheckSessionNow(),
                    this,
                    delay,
                    Timeout.InfiniteTimeSpan);
            }
            finally
            {
                if (suppressed)
                {
                    restore.Undo();
                }
            }
        }
    }

    /// <summary>
    /// Starts the watchdog, and the network-change listener with it, if neither
    /// is running. Called when a login is first attached, so an application that
    /// never logs in never schedules a check at all.
    /// </summary>
    private void EnsureSessionWatchdog()
    {
        bool startTimer;
        lock (_gate)
        {
            // Read under the lock, but scheduling takes the lock again on its own; if two callers
            // start at once, the second only moves the timer.
            startTimer = _sessionCheck is null && !_disposed;
        }

        if (!startTimer)
        {
            return;
        }

        ScheduleSessionCheck(SessionCheckInterval);
        WatchNetwork();
    }

    /// <summary>
    /// Re-checks as soon as the network changes rather than waiting for the
    /// following tick, which is what a process resumed from sleep wants most.
    /// The subscription is removed on <see cref="Dispose"/>.
    /// </summary>
    private void WatchNetwork()
    {
        NetworkAddressChangedEventHandler handler;
        lock (_gate)
        {
            // Returns when the network is already watched, when the object was disposed, or when
            // no timer exists.
            if (_disposed ||
                _sessionCheck is null ||
                _networkChanged is not null)
            {
                return;
            }

            handler = (_, _) => OnNetworkChanged();
            _networkChanged = handler;
        }

        // The subscription must not capture the caller's execution context.
        bool suppressed = !ExecutionContext.IsFlowSuppressed();
        AsyncFlowControl restore = suppressed ? ExecutionContext.SuppressFlow() : default;
        try
        {
            NetworkChange.NetworkAddressChanged += handler;
        }
        catch (Exception ex)
        {
            // A platform that cannot watch the network still gets the periodic check.
            Log(LogLevel.Debug,
                "Network changes cannot be watched on this system; the session is still checked every minute. {0}",
                Describe(ex.Message));
            return;
        }
        finally
        {
            if (suppressed)
            {
                restore.Undo();
            }
        }

        // Dispose() may have taken the handler while it was being subscribed; then
        // this subscription is removed here.
        bool disposed;
        lock (_gate)
        {
            disposed = _disposed;
        }

        if (disposed)
        {
            // Dispose took no handler because this one was not yet stored as subscribed, so it is
            // unsubscribed here.
            StopWatchingNetwork(handler);
        }
    }

    private void StopWatchingNetwork(NetworkAddressChangedEventHandler? handler)
    {
        if (handler is null)
        {
            return;
        }

        try
        {
            NetworkChange.NetworkAddressChanged -= handler;
        }
        catch (Exception ex)
        {
            Log(LogLevel.Debug, "The network change listener could not be removed. {0}",
                Describe(ex.Message));
        }
    }
}
