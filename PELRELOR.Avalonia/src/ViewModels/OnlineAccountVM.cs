/*
 * Shows the online account and its credit balance in the shell, and drives browser sign-in,
 * sign-out, server-ended sessions and restoring a saved sign-in through LoginSessionKeeper. Those
 * flows serialize on one semaphore and push each UI change through the dispatcher via SetUiAsync,
 * which skips the change once the object is disposed. Several counters act as epochs. The login
 * request and cancel epochs decide whether a finished browser login was cancelled. The
 * cancellation and UI epochs let a saved-login restore tell whether a later action took over. The
 * commerce revision invalidates captured CommerceAccountSession values whenever login or busy
 * state changes.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.Contracts;
using PELRELOR.Contracts.UI;
using PELRELOR.Platform.Desktop.Keychain;
using PELRELOR.ViewModel.Auth;
using PELRELOR.ViewModel.Messages;
using Lantevel.Client;
using Lantevel.Client.Auth;
using Supabase.Gotrue.Constants;
using System.Threading;
using System.Threading.Tasks;

namespace PELRELOR.Avalonia.ViewModels;

/// <summary>
/// Surfaces the online account in the shell. All networking lives in
/// <see cref="LoginSessionKeeper"/>; this class is UI glue.
/// </summary>
public sealed partial class OnlineAccountVM : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Bumped by InvalidateCommerceSession on every IsLoggedIn or IsBusy change, so sessions
    /// captured under an older value stop being current.
    /// </summary>
    private long _commerceRevision;

    /// <summary>
    /// Sequence gate passed to UpdateUserStatus.TryAccept by both ObserveCreditUpdate and
    /// TryApplyCreditBalance; an update is applied only while its Sequence still equals this value.
    /// </summary>
    private long _creditStatusSequence;

    private readonly IAuthenticationService _authentication;
    private readonly AppData _appData;
    private readonly AppConfiguration _configuration;
    private readonly IUiDispatcher _dispatcher;
    private readonly LoginSessionKeeper _loginSession;
    private readonly ITokenStore? _tokens;
    /// <summary>
    /// Created once by DisposeAsync under _disposeGate, so repeated disposal returns the same task.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// 0 while live and 1 after DisposeAsync; read with Volatile because login, restore and
    /// messenger callbacks check it off the dispatcher.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// True only while a browser login started by LoginAsync is in flight; it keeps CanLogin and
    /// CanCancelLogin enabled even though IsBusy is set.
    /// </summary>
    private bool _browserLoginPending;
    private bool _cancelLoginRequested;
    /// <summary>
    /// Incremented once per LoginAsync call. CancelLogin copies the current value into
    /// _cancelThroughLoginEpoch, so every request numbered at or below it counts as cancelled. For
    /// example, if requests 1 and 2 have started, a cancel stores 2 and a later request 3 proceeds.
    /// </summary>
    private long _loginRequestEpoch;
    private long _cancelThroughLoginEpoch;
    /// <summary>
    /// Bumped by logout, server expiry and CancelLogin; a saved-login restore compares it with the
    /// value it captured to detect that one of these happened while it ran.
    /// </summary>
    private long _accountCancellationEpoch;
    /// <summary>
    /// Bumped whenever a flow takes over the busy UI; a restore clears busy state or writes status
    /// only if this still equals the epoch it took.
    /// </summary>
    private long _accountUiEpoch;

    public long CommerceRevision => _commerceRevision;

    /// <summary>
    /// Reads the configuration's Cash only while logged in and reports zero otherwise.
    /// </summary>
    public decimal CreditBalance => IsLoggedIn ? _configuration.Cash : 0m;

    /// <summary>
    /// The "0.######" format keeps up to six decimals and drops trailing zeros, so 12.500000 shows
    /// as 12.5.
    /// </summary>
    public string CreditBalanceText => IsLoggedIn
        ? string.Format(CultureInfo.CurrentCulture, Strings.Shell_CreditBalance,
            CreditBalance.ToString("0.######", CultureInfo.CurrentCulture))
        : Strings.Shell_CreditSignInRequired;

    private void InitializeCreditPresentation()
    {
        // The static lambda casts the recipient back instead of capturing this, so the
        // weak-reference messenger does not keep the view model alive.
        WeakReferenceMessenger.Default.Register<UpdateUserStatus>(this,
            static (recipient, message) =>
                ((OnlineAccountVM)recipient).ObserveCreditUpdate(message));
    }

    private void ObserveCreditUpdate(UpdateUserStatus message)
    {
        var expectedUser = _appData.LoginUser;
        // Ignores messages this instance sent itself (TryApplyCreditBalance already applied them),
        // messages not for the current login user, and messages TryAccept rejects.
        if (ReferenceEquals(message.Origin, this) ||
            !message.IsFor(expectedUser) ||
            !message.TryAccept(ref _creditStatusSequence))
        {
            return;
        }

        // The revision is captured before posting; the posted work is dropped if login or busy
        // state changed before it runs.
        var revision = Volatile.Read(ref _commerceRevision);
        _dispatcher.Post(() =>
        {
            // Re-checks disposal, authentication, revision and that the login user object is
            // unchanged, since the post may run well after the message arrived.
            if (Volatile.Read(ref _disposed) == 0 &&
                IsAuthenticated &&
                revision == _commerceRevision &&
                ReferenceEquals(expectedUser, _appData.LoginUser) &&
                expectedUser is not null)
            {
                var user = expectedUser;
                if (message.IsFor(user) &&
                    message.Sequence == Volatile.Read(ref _creditStatusSequence))
                {
                    user.Cash = message.Cash;
                    if (ReferenceEquals(_configuration.User, user))
                        _configuration.User.Cash = message.Cash;
                    RefreshCreditPresentation();
                }
            }
        });
    }

    private void DisposeCreditPresentation()
    {
        WeakReferenceMessenger.Default.Unregister<UpdateUserStatus>(this);
    }

    private void InvalidateCommerceSession()
    {
        // Any CommerceAccountSession captured before this increment fails IsCurrentCommerceSession
        // afterwards.
        _commerceRevision++;
        OnPropertyChanged(nameof(CommerceRevision));
        OnPropertyChanged(nameof(IsAuthenticated));
        RefreshCreditPresentation();
    }

    private void RefreshCreditPresentation()
    {
        OnPropertyChanged(nameof(CreditBalance));
        OnPropertyChanged(nameof(CreditBalanceText));
    }

    /// <summary>
    /// Throws off the UI thread. Returns null unless authenticated; otherwise it pairs the login
    /// user with the current revision for later checks by IsCurrentCommerceSession and
    /// TryApplyCreditBalance.
    /// </summary>
    public CommerceAccountSession? CaptureCommerceSession()
    {
        if (!_dispatcher.CheckAccess())
            throw new InvalidOperationException(
                "Account operations belong to the UI dispatcher.");
        return IsAuthenticated && _appData.LoginUser is { } user
            ? new(user, _commerceRevision)
            : null;
    }

    /// <summary>
    /// A session stays current only while the view model is live and authenticated, no login or
    /// busy change has bumped the revision, and the same user object is both the login user and the
    /// configuration user.
    /// </summary>
    public bool IsCurrentCommerceSession(CommerceAccountSession session) =>
        Volatile.Read(ref _disposed) == 0 &&
        IsAuthenticated &&
        session.Revision == _commerceRevision &&
        ReferenceEquals(session.User, _appData.LoginUser) &&
        ReferenceEquals(session.User, _configuration.User);

    /// <summary>
    /// Applies a balance obtained under a captured session: the user's Cash is written, the display
    /// refreshed and the update broadcast to other listeners. It returns whether the session is
    /// still current at the end.
    /// </summary>
    public bool TryApplyCreditBalance(
        CommerceAccountSession session,
        decimal cash)
    {
        if (!_dispatcher.CheckAccess())
            throw new InvalidOperationException(
                "Account updates belong to the UI dispatcher.");
        if (!IsCurrentCommerceSession(session))
            return false;

        var message = new UpdateUserStatus(
            cash,
            session.User,
            origin: this);
        // When the sequence gate refuses the message nothing is written; the result only reports
        // whether the session is still valid.
        if (!message.TryAccept(ref _creditStatusSequence))
            return IsCurrentCommerceSession(session);

        session.User.Cash = cash;
        RefreshCreditPresentation();
        // RefreshCreditPresentation raises PropertyChanged and handlers may change login state, so
        // validity is checked again before broadcasting.
        if (!IsCurrentCommerceSession(session))
            return false;
        // Broadcasts only if no newer update took the sequence meanwhile; origin: this makes this
        // instance's ObserveCreditUpdate skip its own message.
        if (message.Sequence == Volatile.Read(ref _creditStatusSequence))
            WeakReferenceMessenger.Default.Send(message);
        return IsCurrentCommerceSession(session);
    }

    private static string SignedOutByServerStatus => Strings.Shell_AccountSignInExpired;

    private static string LoginErrorStatus => Strings.Shell_AccountSignInError;

    /// <summary>Share cleanup before the upstream session is signed out.</summary>
    public Func<Task>? BeforeLogout { get; set; }

    /// <summary>
    /// Serializes login, logout, server expiry and the locked phases of restore; DisposeAsync waits
    /// on it so the running operation can finish.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Guards creation of _disposeTask and _savedLoginRestore so disposal and a restore request
    /// cannot interleave.
    /// </summary>
    private readonly object _disposeGate = new();

    /// <summary>
    /// Requires the UI flag and the authentication service to agree, a login user to exist, and no
    /// operation to be in progress, so it is false during every busy phase.
    /// </summary>
    public bool IsAuthenticated =>
        Volatile.Read(ref _disposed) == 0 &&
        !IsBusy &&
        IsLoggedIn &&
        _authentication.IsAuthenticated &&
        _appData.LoginUser is not null;

    [ObservableProperty]
    private bool isLoggedIn;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string displayName = string.Empty;

    [ObservableProperty]
    private string status = Strings.Shell_AccountSignInPrompt;

    /// <summary>
    /// Task of the latest restore. RestoreSavedLoginAsync reuses it while it is incomplete, and
    /// JoinAsync awaits it during disposal.
    /// </summary>
    private Task<AutoLoginOutcome>? _savedLoginRestore;

    [ObservableProperty]
    private bool isRestoringLogin;

    public OnlineAccountVM(
        IAuthenticationService authentication,
        AppData appData,
        AppConfiguration configuration,
        IUiDispatcher dispatcher,
        LoginSessionKeeper loginSession,
        ITokenStore? tokens = null)
    {
        _authentication = authentication;
        _appData = appData;
        _configuration = configuration;
        _dispatcher = dispatcher;
        _loginSession = loginSession;
        _tokens = tokens;
        InitializeCreditPresentation();

        // Hooked here and unhooked in DisposeAsync.
        _loginSession.LoginEndedByServer += OnLoginEndedByServer;
    }

    /// <summary>
    /// Login state changes invalidate captured commerce sessions and re-evaluate which account
    /// commands are available.
    /// </summary>
    partial void OnIsLoggedInChanged(bool value)
    {
        InvalidateCommerceSession();
        NotifyAccountCommands();
    }

    /// <summary>
    /// Busy changes also invalidate sessions, because IsAuthenticated is false while busy.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        InvalidateCommerceSession();
        NotifyAccountCommands();
    }

    partial void OnIsRestoringLoginChanged(bool value)
    {
        NotifyAccountCommands();
    }

    private bool CanUseAccount() => Volatile.Read(ref _disposed) == 0 && !IsBusy;

    /// <summary>
    /// Login is never offered while logged in. While busy, it is offered only if the busy state
    /// belongs to a browser login or a restore, so a newer login can supersede them.
    /// </summary>
    private bool CanLogin() =>
        Volatile.Read(ref _disposed) == 0 &&
        !IsLoggedIn &&
        (!IsBusy || _browserLoginPending || IsRestoringLogin);

    private bool CanLogout() => CanUseAccount() && IsLoggedIn;

    private void NotifyAccountCommands()
    {
        // These are the commands generated from the RelayCommand methods below; each one
        // re-queries its CanExecute.
        GoogleLoginCommand.NotifyCanExecuteChanged();
        FacebookLoginCommand.NotifyCanExecuteChanged();
        LogoutCommand.NotifyCanExecuteChanged();
        CancelLoginCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanCancelLogin));
    }

    /// <summary>
    /// AllowConcurrentExecutions lets a second provider click start while the first browser login
    /// is still awaiting, so the session keeper can supersede it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLogin), AllowConcurrentExecutions = true)]
    private Task GoogleLoginAsync() => LoginAsync(Provider.Google);

    [RelayCommand(CanExecute = nameof(CanLogin), AllowConcurrentExecutions = true)]
    private Task FacebookLoginAsync() => LoginAsync(Provider.Facebook);

    public async Task LoginAsync(Provider provider)
    {
        // The request number is taken before waiting on _operations, so CancelLogin can also
        // cancel requests that are still queued.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // Only a browser login that was actually requested owns Cancel.
        var request = Interlocked.Increment(ref _loginRequestEpoch);
        // Disposed when the method exits; its IsSuperseded flag reports whether a later
        // BeginInteractiveLogin took over.
        using var interactiveLogin = _loginSession.BeginInteractiveLogin();
        // Captured before queuing, so a login completed by another call while this one waited
        // exits quietly instead of being reported as a switch attempt.
        var loggedInWhenRequested = IsLoggedIn;
        await _operations.WaitAsync();
        var browserLogin = false;
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // Skips the attempt if a newer login superseded it or a cancel covered its request
            // number while it waited.
            if (interactiveLogin.IsSuperseded ||
                request <= Volatile.Read(ref _cancelThroughLoginEpoch))
            {
                return;
            }
            if (IsLoggedIn)
            {
                // Another call signed in while this one waited, so it exits quietly; otherwise the
                // user asked to log in while already logged in and is told to sign out first.
                if (!loggedInWhenRequested)
                    return;
                await SetUiAsync(() => Status = Strings.Shell_AccountSignOutToSwitch);
                return;
            }

            browserLogin = true;
            await SetUiAsync(() =>
            {
                // Taking the UI epoch makes a running restore leave the busy flag and the status
                // to this login.
                _accountUiEpoch++;
                IsRestoringLogin = false;
                IsBusy = true;
                _browserLoginPending = true;
                _cancelLoginRequested = false;
                NotifyAccountCommands();
                Status = Strings.Shell_AccountSignInInBrowser;
            });

            // The keeper runs the provider login under the interactive-login handle and classifies
            // the result as an InteractiveLoginOutcome.
            var login = await _loginSession.LoginInteractivelyAsync(
                interactiveLogin,
                () => _authentication.LoginAsync(provider));

            // Cancel can become visible immediately before control returns with
            // a successful session. Re-check inside the guarded operation.
            if (request <= Volatile.Read(ref _cancelThroughLoginEpoch))
            {
                await CompleteCancelledLoginAsync();
                return;
            }

            // A newer, independent login owns Account's shared busy guard.
            if (login.Outcome == InteractiveLoginOutcome.Superseded)
                return;
            if (login.Outcome == InteractiveLoginOutcome.RetryRequired)
            {
                await SetUiAsync(() => Status = login.ErrorMessage);
                return;
            }

            // AlreadySignedIn still publishes when a user did get authenticated: the session may
            // finish just as the browser login fails.
            if (login.Outcome is InteractiveLoginOutcome.SignedIn or
                    InteractiveLoginOutcome.AlreadySignedIn &&
                _authentication.IsAuthenticated &&
                _appData.LoginUser is not null)
            {
                await PublishLoginAsync();
            }
            else if (login is not null &&
                     login.Outcome == InteractiveLoginOutcome.Failed &&
                     login.CouldNotStart)
            {
                await SetUiAsync(() => Status = LoginErrorStatus);
            }
            else if (login.Outcome == InteractiveLoginOutcome.Cancelled)
            {
                await SetUiAsync(() => Status = Strings.Shell_AccountSignInCanceled);
            }
            else
            {
                await SetUiAsync(() => Status = Strings.Shell_AccountSignInIncomplete);
            }
        }
        catch (Exception ex) when (!(ex is ObjectDisposedException))
        {
            if (!interactiveLogin.IsSuperseded)
                await SetUiAsync(() => Status = LoginErrorStatus);
        }
        finally
        {
            try
            {
                // Runs on every exit, including early returns, so IsBusy is always cleared here;
                // the browser flags are reset only if this call set them.
                await SetUiAsync(() =>
                {
                    if (browserLogin)
                    {
                        _browserLoginPending = false;
                        _cancelLoginRequested = false;
                        NotifyAccountCommands();
                    }
                    IsBusy = false;
                });
            }
            finally
            {
                // The release sits in an inner finally so a dispatcher failure cannot leave the
                // semaphore held.
                _operations.Release();
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanLogout))]
    private async Task LogoutAsync()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _operations.WaitAsync();
        try
        {
            try
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                await SetUiAsync(() =>
                {
                    // Bumping the cancellation epoch makes a restore that is still in flight
                    // discard its result.
                    _accountCancellationEpoch++;
                    _accountUiEpoch++;
                    IsRestoringLogin = false;
                    IsBusy = true;
                });
                // A cleanup failure does not stop sign-out; it only changes the final status
                // message.
                var shareCleanupFailed = false;
                try
                {
                    var cleanup = BeforeLogout;
                    if (cleanup is not null)
                        await cleanup();
                }
                catch (Exception)
                {
                    shareCleanupFailed = true;
                }
                // If sign-out throws, the outer catch reports an incomplete sign-out and the local
                // logged-in state is left as it was.
                await _loginSession.SignOutAsync();
                await SetUiAsync(() =>
                {
                    _configuration.User = null;
                    IsLoggedIn = false;
                    DisplayName = string.Empty;
                    Status = shareCleanupFailed
                        ? string.Format(CultureInfo.CurrentCulture,
                            Strings.Shell_AccountSignedOutShareUnconfirmed,
                            DesktopPlatform.ThisComputer)
                        : Strings.Shell_AccountSignedOut;
                    // A null user tells subscribers that no one is signed in.
                    WeakReferenceMessenger.Default.Send(new LoginStatusChangedMessage(null));
                });
            }
            catch (Exception)
            {
                await SetUiAsync(() => Status = Strings.Shell_AccountSignOutIncomplete);
            }
        }
        finally
        {
            try
            {
                await SetUiAsync(() => IsBusy = false);
            }
            finally
            {
                _operations.Release();
            }
        }
    }

    /// <summary>
    /// The server has ended the session. Unlike Logout there is no sign-out
    /// round trip: the stale user is cleared, the UI flips to logged-out and
    /// the status change is published.
    /// </summary>
    private void OnLoginEndedByServer(object? sender, EventArgs e) =>
        _ = EndLoginEndedByServerAsync();

    /// <summary>
    /// Runs fire-and-forget from the keeper event; it waits its turn on _operations, then does the
    /// whole update on the dispatcher.
    /// </summary>
    private async Task EndLoginEndedByServerAsync()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // Queue behind explicit login/logout.
        await _operations.WaitAsync();
        var ownsBusy = false;
        try
        {
            // The lambda is async so BeforeLogout can be awaited inside it.
            await _dispatcher.InvokeAsync(async () =>
            {
                // A newer login, explicit logout, cancellation, or drain must
                // not be overwritten by a stale background expiry notice.
                if (!StillSignedOutByServer()) return;
                // ownsBusy tells the finally block to clear IsBusy if the lambda exits between
                // here and the normal reset.
                ownsBusy = true;
                _accountCancellationEpoch++;
                _accountUiEpoch++;
                IsRestoringLogin = false;
                IsBusy = true;

                try
                {
                    var cleanup = BeforeLogout;
                    if (cleanup is not null)
                        await cleanup();
                }
                catch (Exception)
                {
                }
                // State may have changed while cleanup was awaited, so it is checked again; if it
                // changed, the finally clears busy.
                if (!StillSignedOutByServer()) return;

                _configuration.User = null;
                IsLoggedIn = false;
                DisplayName = string.Empty;
                Status = SignedOutByServerStatus;
                IsBusy = false;
                ownsBusy = false;
                WeakReferenceMessenger.Default.Send(
                    new LoginStatusChangedMessage(null));
            });
        }
        catch (Exception)
        {
            // The listener path is fire-and-forget.
        }
        finally
        {
            try
            {
                if (ownsBusy)
                    await SetUiAsync(() => IsBusy = false);
            }
            finally
            {
                _operations.Release();
            }
        }
    }

    /// <summary>
    /// True when the login user is gone but the UI still shows logged in; any other combination
    /// means a newer action already settled the state.
    /// </summary>
    private bool StillSignedOutByServer() =>
        Volatile.Read(ref _disposed) == 0 && IsLoggedIn && _appData.LoginUser is null;

    /// <summary>
    /// Call only after confirming a login user exists, because the user is dereferenced with the
    /// null-forgiving operator.
    /// </summary>
    private Task PublishLoginAsync() => SetUiAsync(() =>
    {
        var user = _appData.LoginUser;
        _configuration.User = user!;
        IsLoggedIn = true;
        DisplayName = user!.UserName;
        RefreshCreditPresentation();
        Status = string.Format(CultureInfo.CurrentCulture,
            Strings.Shell_AccountSignedInAs, user.UserName);
        WeakReferenceMessenger.Default.Send(new LoginStatusChangedMessage(user));
    });

    /// <summary>
    /// Every UI change goes through here; after disposal the action is skipped but the returned
    /// task still completes.
    /// </summary>
    private Task SetUiAsync(Action action) => _dispatcher.InvokeAsync(() =>
    {
        if (Volatile.Read(ref _disposed) == 0)
            action();
        return Task.CompletedTask;
    });

    /// <summary>
    /// The first call marks disposal, detaches from the keeper event and the messenger, and cancels
    /// any browser login; every call returns the same task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_disposeGate)
        {
            if (_disposeTask is null)
            {
                Interlocked.Exchange(ref _disposed, 1);

                // Unsubscribe from external events before disposing our
                // synchronization.
                _loginSession.LoginEndedByServer -= OnLoginEndedByServer;
                DisposeCreditPresentation();
                _loginSession.CancelInteractiveLogin();

                // Include the saved-login restore in the disposal tail.
                _disposeTask = JoinAsync();
            }

            return new(_disposeTask);
        }
    }

    /// <summary>
    /// Acquiring and immediately releasing _operations waits for whichever operation holds it; then
    /// any outstanding restore is awaited.
    /// </summary>
    private async Task JoinAsync()
    {
        await _operations.WaitAsync();
        _operations.Release();

        var restore = _savedLoginRestore;
        if (restore is not null)
            await restore;
    }

    /// <summary>Cancel is visible after the browser owns the exchange.</summary>
    public bool CanCancelLogin =>
        Volatile.Read(ref _disposed) == 0 && _browserLoginPending && !_cancelLoginRequested;

    /// <summary>
    /// A saved sign-in belongs to the OS keychain.
    /// </summary>
    internal bool SavesLoginInKeychain => _tokens is KeychainTokenStore;

    /// <summary>
    /// Concurrent calls share one restore until it completes; continuations run asynchronously so
    /// callers do not resume inline inside RestoreSavedLoginCoreAsync.
    /// </summary>
    public Task<AutoLoginOutcome> RestoreSavedLoginAsync()
    {
        TaskCompletionSource<AutoLoginOutcome> completion;
        lock (_disposeGate)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (_savedLoginRestore is { IsCompleted: false } restore)
                return restore;
            completion = new TaskCompletionSource<AutoLoginOutcome>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _savedLoginRestore = completion.Task;
        }
        // Started without awaiting; the caller awaits the completion task, which the core method's
        // finally always completes.
        _ = RestoreSavedLoginCoreAsync(completion);
        return completion.Task;
    }

    private async Task RestoreSavedLoginCoreAsync(
        TaskCompletionSource<AutoLoginOutcome> completion)
    {
        // Early returns report NoSavedLogin, e.g. when no token store is set or its second value
        // is empty.
        var outcome = AutoLoginOutcome.NoSavedLogin;
        var ownsUi = false;
        long uiEpoch = 0, cancellationEpoch = 0;

        try
        {
            try
            {
                Task<AutoLoginOutcome>? restore = null;
                await _operations.WaitAsync();
                try
                {
                    if (Volatile.Read(ref _disposed) != 0) return;
                    // Already signed in, so SignedIn is reported without reading stored tokens.
                    if (IsLoggedIn &&
                        _authentication.IsAuthenticated &&
                        _appData.LoginUser is not null)
                    {
                        outcome = AutoLoginOutcome.SignedIn;
                        return;
                    }

                    var credentials = _tokens is null
                        ? (string.Empty, string.Empty)
                        : await _tokens.GetAsync();
                    if (string.IsNullOrEmpty(credentials.Item2))
                        return;

                    await SetUiAsync(() =>
                    {
                        // Records the UI and cancellation epochs this restore started under;
                        // ownsUi tells the finally to try to clear the busy state.
                        uiEpoch = ++_accountUiEpoch;
                        cancellationEpoch = _accountCancellationEpoch;
                        ownsUi = true;
                        IsRestoringLogin = true;
                        IsBusy = true;
                        Status = Strings.Shell_AccountRestoringSavedSignIn;
                    });

                    // The semaphore is released before awaiting the restore, so Cancel, logout or
                    // a browser login can run meanwhile.
                    if (Volatile.Read(ref _disposed) == 0)
                        restore = _loginSession.RestoreAsync();
                }
                finally
                {
                    _operations.Release();
                }

                if (restore is null)
                    return;
                // The result is judged after retaking the semaphore, against state that other
                // flows may have changed.
                outcome = await restore;
                var restoredUser = _appData.LoginUser;

                await _operations.WaitAsync();
                try
                {
                    if (Volatile.Read(ref _disposed) != 0)
                        return;
                    // A Cancel issued while the restore was running defeats
                    // its result.
                    if (cancellationEpoch != _accountCancellationEpoch)
                    {
                        outcome = AutoLoginOutcome.Superseded;
                        // A restored user that was never published is signed out upstream, so that
                        // session does not linger behind the logged-out UI.
                        if (!IsLoggedIn &&
                            restoredUser is not null &&
                            ReferenceEquals(restoredUser, _appData.LoginUser))
                        {
                            await _loginSession.SignOutAsync();
                        }
                        return;
                    }

                    // SignedIn with a confirmed user is published unless the UI already shows
                    // logged in; otherwise the status is written only if no other flow took the
                    // UI.
                    if (outcome == AutoLoginOutcome.SignedIn &&
                        _authentication.IsAuthenticated &&
                        _appData.LoginUser is not null)
                    {
                        if (!IsLoggedIn)
                            await PublishLoginAsync();
                    }
                    else if (uiEpoch == _accountUiEpoch)
                    {
                        await SetUiAsync(() =>
                            Status = RestoreStatus(outcome));
                    }
                }
                finally
                {
                    _operations.Release();
                }
            }
            catch (Exception)
            {
                // Any exception, including one from the token store or the keeper, is reported as
                // Unavailable.
                outcome = AutoLoginOutcome.Unavailable;
                if (ownsUi && uiEpoch == _accountUiEpoch)
                {
                    await SetUiAsync(() =>
                        Status = RestoreStatus(outcome));
                }
            }
        }
        finally
        {
            try
            {
                if (ownsUi)
                    await SetUiAsync(() =>
                    {
                        // A later flow that bumped the epoch now owns IsBusy, so this restore
                        // leaves it alone.
                        if (uiEpoch != _accountUiEpoch)
                            return;
                        IsRestoringLogin = false;
                        IsBusy = false;
                    });
            }
            finally
            {
                // Set in the innermost finally so callers of RestoreSavedLoginAsync are released
                // even if the UI reset fails.
                completion.TrySetResult(outcome);
            }
        }
    }

    /// <summary>
    /// Maps non-success outcomes to the status line; an outcome not listed, such as Unavailable,
    /// falls through to the restore-failed text.
    /// </summary>
    private static string RestoreStatus(AutoLoginOutcome outcome) => outcome switch
    {
        AutoLoginOutcome.NoSavedLogin => Strings.Shell_AccountSignInPrompt,

        AutoLoginOutcome.SavedLoginRejected or AutoLoginOutcome.SavedLoginUnusable =>
            Strings.Shell_AccountSavedSignInUnusable,

        AutoLoginOutcome.Superseded =>
            Strings.Shell_AccountSignInContinuing,

        _ => Strings.Shell_AccountSavedSignInRestoreFailed
    };

    [RelayCommand(CanExecute = nameof(CanCancelLogin))]
    private void CancelLogin()
    {
        // The method repeats the CanExecute check, which needs a pending browser login that is not
        // already cancelled.
        if (!CanCancelLogin)
            return;

        // Setting this hides Cancel until the login finishes.
        _cancelLoginRequested = true;
        // Every attempt captured at or before this command is cancelled, even
        // if the provider has already returned success to the credential step.
        Interlocked.Exchange(
            ref _cancelThroughLoginEpoch,
            Volatile.Read(ref _loginRequestEpoch));
        // Also defeats a saved-login restore that is running at the same time.
        _accountCancellationEpoch++;
        Status = Strings.Shell_AccountCancelingSignIn;
        NotifyAccountCommands();
        // Asks the keeper to abort the browser exchange; when the awaiting LoginAsync resumes it
        // finds its request covered and calls CompleteCancelledLoginAsync.
        _loginSession.CancelInteractiveLogin();
    }

    /// <summary>
    /// Called from LoginAsync while it still holds _operations.
    /// </summary>
    private async Task CompleteCancelledLoginAsync()
    {
        // The provider may have authenticated before the cancellation reached
        // it. Restore the logged-out UI state regardless; a later login
        // request simply retries normally.
        if (_appData.LoginUser is not null)
            await _loginSession.SignOutAsync();

        await SetUiAsync(() =>
        {
            _configuration.User = null;
            IsLoggedIn = false;
            DisplayName = string.Empty;
            Status = Strings.Shell_AccountSignInCanceled;
            WeakReferenceMessenger.Default.Send(new LoginStatusChangedMessage(null));
        });
    }
}
