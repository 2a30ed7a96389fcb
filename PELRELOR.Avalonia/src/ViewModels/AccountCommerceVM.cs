/*
 * Runs a credit store screen for the signed-in account: it loads pending receipts, balance and
 * paged credit history, opens product checkouts in an embedded view or the browser, and verifies
 * payment receipts with the commerce service. Every asynchronous command goes through RunAsync,
 * which allows one operation at a time, captures the account session and links cancellation to the
 * view model's lifetime. Steps recheck IsCurrent after each await, so results that arrive after an
 * account switch are dropped. Each checkout start gets a generation number, which lets navigation
 * events from an embedded page find the attempt that produced them. An account change cancels the
 * running operation, clears account-bound state and queues a refresh; DisposeAsync waits for the
 * active operation and the checkout callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.Accounts;
using Lantevel.Client.Api;

namespace PELRELOR.Avalonia.ViewModels;

public sealed partial class AccountCommerceVM : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Snapshot of one checkout start. OwnerId is the user id at capture time and is later compared
    /// with the session's current user to spot a switched account.
    /// </summary>
    private sealed record CheckoutAttempt(
        long Generation,
        CreditProduct Product,
        CommerceAccountSession Account,
        ulong OwnerId);

    /// <summary>
    /// Attempts keyed by generation, so a navigation event that carries an older generation still
    /// finds its attempt after a newer checkout has replaced _checkoutAttempt.
    /// </summary>
    private readonly Dictionary<long, CheckoutAttempt> _checkoutAttempts = [];
    /// <summary>
    /// Receipt callbacks in flight. A repeated success navigation for the same generation and
    /// transaction gets the existing task instead of saving and verifying the receipt again.
    /// </summary>
    private readonly Dictionary<(long Generation, string TransactionId), Task> _checkoutCallbacks = [];
    /// <summary>
    /// Account and transaction pairs already verified through a redirect. Later redirects with the
    /// same pair are ignored, even when they come from a newer generation.
    /// </summary>
    private readonly HashSet<(ulong AccountId, string TransactionId)> _settledRedirects = [];
    /// <summary>
    /// The attempt that owns the checkout UI. Late results compare against it by reference before
    /// they touch CheckoutStatus or close the checkout.
    /// </summary>
    private CheckoutAttempt? _checkoutAttempt;
    private long _checkoutGeneration;
    [ObservableProperty] private bool isCheckoutOpen;
    [ObservableProperty] private Uri? checkoutUri;
    [ObservableProperty] private string checkoutStatus = string.Empty;
    [ObservableProperty] private CreditProduct? checkoutProduct;
    /// <summary>
    /// The backing field is not observable, so CaptureCheckout raises the change notification by
    /// hand; the view can pass this value back with navigation events.
    /// </summary>
    public long CheckoutGeneration => _checkoutGeneration;

    /// <summary>
    /// Assigned by InitializeCheckoutCommands from the constructor, which is why it starts as
    /// null!.
    /// </summary>
    public IAsyncRelayCommand<CreditProduct> BeginCheckoutCommand { get; private set; } = null!;

    public IRelayCommand CloseCheckoutCommand { get; private set; } = null!;
    public IAsyncRelayCommand OpenCheckoutExternallyCommand { get; private set; } = null!;

    private void InitializeCheckoutCommands()
    {
        BeginCheckoutCommand = new AsyncRelayCommand<CreditProduct>(
            product => RunAsync((session, ct) => BeginCheckoutCoreAsync(product, session, ct)),
            _ => CanPurchase);
        CloseCheckoutCommand = new RelayCommand(CloseCheckout, () => !_disposed && IsCheckoutOpen);
        // Can execute only while the current attempt's session is still current and still belongs
        // to the user who started it.
        OpenCheckoutExternallyCommand = new AsyncRelayCommand(
            () => RunAsync(OpenCurrentCheckoutExternallyCoreAsync),
            () => CanOperate && _checkoutAttempt is { } attempt && IsCheckoutAccountCurrent(attempt));
    }

    /// <summary>
    /// Pre-increment makes the first generation 1. Callers must already have checked the product
    /// and the session.
    /// </summary>
    private CheckoutAttempt CaptureCheckout(CreditProduct product, CommerceAccountSession session)
    {
        var attempt = new CheckoutAttempt(++_checkoutGeneration, product, session, session.User.Id);
        _checkoutAttempts.Add(attempt.Generation, attempt);
        _checkoutAttempt = attempt;
        OnPropertyChanged(nameof(CheckoutGeneration));
        return attempt;
    }

    /// <summary>
    /// Does all its work synchronously and returns a completed task. The embedded checkout opens
    /// only if this attempt still owns the checkout after every property write.
    /// </summary>
    private Task BeginCheckoutCoreAsync(
        CreditProduct product,
        CommerceAccountSession session,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (product is null || !CreditProductCatalog.IsKnown(product))
        {
            Status = Strings.Desk_CheckSelectedProduct;
            return Task.CompletedTask;
        }
        if (!IsCurrent(session)) return Task.CompletedTask;
        // CloseCheckout raises change notifications whose handlers can run arbitrary code, so the
        // session is checked again before capturing.
        if (IsCheckoutOpen) CloseCheckout();
        if (!IsCurrent(session)) return Task.CompletedTask;
        var attempt = CaptureCheckout(product, session);
        CheckoutProduct = product;
        // Each generated setter raises PropertyChanged synchronously. If a handler starts another
        // checkout or switches the account, this attempt stops writing state.
        if (!OwnsCheckout(attempt)) return Task.CompletedTask;
        CheckoutStatus = Strings.Desk_CheckoutAwaitingServerConfirmation;
        if (!OwnsCheckout(attempt)) return Task.CompletedTask;
        CheckoutUri = product.CheckoutUri;
        if (!OwnsCheckout(attempt)) return Task.CompletedTask;
        IsCheckoutOpen = true;
        if (OwnsCheckout(attempt)) Status = CheckoutStatus;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the product URI stored in the attempt, not the CheckoutUri property. When the browser
    /// call returns, status is written only if the attempt still owns the checkout.
    /// </summary>
    private async Task OpenCurrentCheckoutExternallyCoreAsync(
        CommerceAccountSession session,
        CancellationToken ct)
    {
        var attempt = _checkoutAttempt;
        if (attempt is null || !OwnsCheckout(attempt) || !IsCurrent(session)) return;
        ct.ThrowIfCancellationRequested();
        var opened = await _openBrowser(attempt.Product.CheckoutUri);
        if (!OwnsCheckout(attempt)) return;
        Status = CheckoutStatus = opened
            ? Strings.Desk_CheckoutOpenedInBrowser
            : Strings.Desk_BrowserOpenFailed;
    }

    /// <summary>
    /// The user id check catches a session object that is still current but now reports a different
    /// user than at capture.
    /// </summary>
    private bool IsCheckoutAccountCurrent(CheckoutAttempt attempt) =>
        IsCurrent(attempt.Account) && attempt.Account.User.Id == attempt.OwnerId;

    private bool OwnsCheckout(CheckoutAttempt attempt) =>
        !_disposed && ReferenceEquals(_checkoutAttempt, attempt) && IsCheckoutAccountCurrent(attempt);

    /// <summary>
    /// Leaves _checkoutAttempt and CheckoutStatus alone, so callbacks still running can compare
    /// against the attempt and report status.
    /// </summary>
    private void CloseCheckout()
    {
        IsCheckoutOpen = false;
        CheckoutUri = null;
        CheckoutProduct = null;
    }

    private void NotifyCheckoutCommands()
    {
        BeginCheckoutCommand?.NotifyCanExecuteChanged();
        CloseCheckoutCommand?.NotifyCanExecuteChanged();
        OpenCheckoutExternallyCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Always uses the latest generation. A page from an earlier attempt needs the overload that
    /// takes its own generation.
    /// </summary>
    public Task HandleCheckoutNavigationAsync(string address) =>
        HandleCheckoutNavigationAsync(address, CheckoutGeneration);

    /// <summary>
    /// Unknown generations and calls after disposal are ignored. A cancel address closes the
    /// checkout only if it belongs to the current attempt. A success address is saved and verified
    /// once per generation and transaction. The returned task never faults.
    /// </summary>
    public Task HandleCheckoutNavigationAsync(string address, long generation)
    {
        VerifyUi();
        if (_disposed || !_checkoutAttempts.TryGetValue(generation, out var attempt))
            return Task.CompletedTask;
        if (CreditCheckoutNavigationPolicy.IsCancel(address))
        {
            if (ReferenceEquals(attempt, _checkoutAttempt))
            {
                CloseCheckout();
                if (!_disposed) Status = CheckoutStatus = Strings.Desk_CheckoutCanceled;
            }
            return Task.CompletedTask;
        }
        if (!CreditCheckoutNavigationPolicy.IsSuccessCallback(address))
            return Task.CompletedTask;
        var valid = CreditCheckoutNavigationPolicy.TryParseSuccess(address, out var receipt);
        // A success address that does not parse fully but still has a transaction id becomes an
        // id-only receipt. It is saved as pending, but valid stays false, so it is not verified.
        if (!valid && CreditCheckoutResult.TryReadTransactionId(address, out var transactionId))
            receipt = new PendingCreditReceipt(transactionId, "", "", "", null, null, "", "");
        if (receipt is null)
        {
            if (ReferenceEquals(attempt, _checkoutAttempt))
            {
                CloseCheckout();
                if (!_disposed) Status = CheckoutStatus = Strings.Desk_CheckoutAddressUnreadable;
            }
            return Task.CompletedTask;
        }

        // Keyed by OwnerId, the user at capture time, so a redirect is treated as settled per
        // account rather than per attempt.
        var settledKey = (attempt.OwnerId, receipt.TransactionId);
        if (_settledRedirects.Contains(settledKey)) return Task.CompletedTask;
        var key = (generation, receipt.TransactionId);
        if (_checkoutCallbacks.TryGetValue(key, out var active)) return active;
        // Continuations run asynchronously, so code awaiting this task does not run inline inside
        // the callback's finally block.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the callback starts, so a re-entrant navigation during its synchronous
        // part finds the entry and reuses it.
        _checkoutCallbacks.Add(key, completion.Task);
        // Fire-and-forget; the callback catches its own errors and always completes the task.
        _ = CompleteCheckoutCallbackAsync(attempt, receipt, valid, key, completion);
        return completion.Task;
    }

    /// <summary>
    /// Saves the receipt stamped with the owner id, waits until no operation is running, then
    /// verifies through RunAsync when the receipt is complete and the account is unchanged. In
    /// every case the finally block releases the key and completes the waiter.
    /// </summary>
    private async Task CompleteCheckoutCallbackAsync(
        CheckoutAttempt attempt,
        PendingCreditReceipt receipt,
        bool valid,
        (long Generation, string TransactionId) key,
        TaskCompletionSource completion)
    {
        try
        {
            // Saved before any check, so the receipt shows up among pending receipts for a manual
            // retry even if verification is skipped or fails.
            var saved = await _commerce.SavePendingAsync(receipt with { AccountId = attempt.OwnerId });
            // RunAsync hands back the running task instead of starting a new one while busy. The
            // loop waits until idle and rechecks, because another operation may start as soon as
            // _active finishes.
            while (!_disposed && IsCheckoutAccountCurrent(attempt) && IsBusy)
                await _active;
            if (!valid || !IsCheckoutAccountCurrent(attempt))
            {
                if (!_disposed && ReferenceEquals(attempt, _checkoutAttempt))
                    Status = CheckoutStatus = Strings.Desk_CheckoutReceiptKept;
                return;
            }
            var verified = false;
            // If RunAsync finds no session it returns at once, and verified stays false. After
            // disposal it throws, and the catch below stays silent because _disposed is set.
            await RunAsync(async (session, ct) =>
            {
                if (!IsCheckoutAccountCurrent(attempt)) return;
                verified = await VerifyReceiptCoreAsync(saved, session, ct);
            });
            if (verified)
            {
                _settledRedirects.Add((attempt.OwnerId, receipt.TransactionId));
                // Copies the status message that VerifyReceiptCoreAsync just wrote.
                if (OwnsCheckout(attempt)) CheckoutStatus = Status;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (!_disposed && ReferenceEquals(attempt, _checkoutAttempt))
                Status = CheckoutStatus = Strings.Desk_CheckoutVerifyFailed;
        }
        finally
        {
            // The key is removed before the waiter is released, so a later navigation with the
            // same key starts fresh instead of reusing a finished task.
            if (!_disposed && ReferenceEquals(attempt, _checkoutAttempt)) CloseCheckout();
            _checkoutCallbacks.Remove(key);
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Copies the values into an array because finishing callbacks remove their keys from the
    /// dictionary.
    /// </summary>
    private Task JoinCheckoutCallbacksAsync() =>
        Task.WhenAll([.. _checkoutCallbacks.Values]);

    public OnlineAccountVM Account { get; }
    public IReadOnlyList<CreditProduct> Products => CreditProductCatalog.Products;
    public string CheckoutCapabilityText => Strings.Desk_CheckoutCapability;

    public bool CanOperate => !_disposed && !IsBusy && Account.IsAuthenticated;
    public bool CanPurchase => CanOperate;
    public bool CanVerifyPayment => CanOperate;
    public bool CanPreviousPage => CanOperate && CurrentPage > 1;
    public bool CanNextPage => CanOperate && CurrentPage < TotalPages;
    /// <summary>
    /// A receipt without an account id can be retried only after the user confirms ownership.
    /// </summary>
    public bool CanRetryReceipt => CanVerifyPayment && SelectedReceipt is { CanVerify: true } receipt &&
                                   (receipt.AccountId is not null || ConfirmLegacyReceiptOwnership);

    public ObservableCollection<CreditHistoryRow> History { get; } = [];
    public ObservableCollection<PendingCreditReceipt> PendingReceipts { get; } = [];
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string status = Strings.Desk_AccountStatusIntro;
    [ObservableProperty]
    private string checkoutResult = "";
    [ObservableProperty]
    private PendingCreditReceipt? selectedReceipt;
    [ObservableProperty] private bool confirmLegacyReceiptOwnership;
    [ObservableProperty]
    private int currentPage = 1;
    [ObservableProperty] private int totalPages;
    [ObservableProperty] private int totalCount;
    /// <summary>
    /// Example: page 2 of 5 with 93 items passes 2, 5 and 93 to the format string. When TotalPages
    /// is 0, the none text is shown instead.
    /// </summary>
    public string PageText => TotalPages == 0 ? Strings.Desk_HistoryPageNone :
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Desk_HistoryPage, CurrentPage,
            TotalPages, TotalCount);
    public string EmptyHistoryText => IsBusy ? Strings.Desk_Loading : Strings.Desk_HistoryEmpty;
    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand RefreshBalanceCommand { get; }
    public IAsyncRelayCommand PreviousPageCommand { get; }
    public IAsyncRelayCommand NextPageCommand { get; }
    public IAsyncRelayCommand<CreditProduct> OpenCheckoutCommand { get; }
    public IAsyncRelayCommand VerifyCheckoutCommand { get; }
    public IAsyncRelayCommand RetryReceiptCommand { get; }
    private readonly CreditCommerceService _commerce;
    private readonly IProjectApiService _profiles;
    private readonly IUiDispatcher _dispatcher;
    private readonly Func<Uri, Task<bool>> _openBrowser;
    /// <summary>
    /// Cancelled on disposal; each operation's token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Token source of the running operation, which AccountChanged cancels.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Task of the running or most recent operation. RunAsync returns it while busy, and disposal
    /// awaits it.
    /// </summary>
    private Task _active = Task.CompletedTask;
    private Task? _disposeTask;
    /// <summary>
    /// _refreshAfterAccountChange is set by an account change after initialization and consumed by
    /// QueueAccountRefresh.
    /// </summary>
    private bool _disposed, _initialized, _refreshAfterAccountChange;

    public AccountCommerceVM(
        OnlineAccountVM account,
        CreditCommerceService commerce,
        IProjectApiService profiles,
        IUiDispatcher dispatcher,
        Func<Uri, Task<bool>> openBrowser)
    {
        Account = account;
        _commerce = commerce;
        _profiles = profiles;
        _dispatcher = dispatcher;
        _openBrowser = openBrowser;
        RefreshCommand = new AsyncRelayCommand(
            () => RunAsync(RefreshAllCoreAsync), () => CanOperate);
        RefreshBalanceCommand = new AsyncRelayCommand(
            () => RunAsync(RefreshBalanceCoreAsync), () => CanOperate);
        // CanPreviousPage requires CurrentPage above 1, so the requested page is at least 1.
        PreviousPageCommand = new AsyncRelayCommand(
            () => RunAsync((session, ct) => LoadHistoryCoreAsync(session, CurrentPage - 1, ct)),
            () => CanPreviousPage);
        NextPageCommand = new AsyncRelayCommand(
            () => RunAsync((session, ct) => LoadHistoryCoreAsync(session, CurrentPage + 1, ct)),
            () => CanNextPage);
        OpenCheckoutCommand = new AsyncRelayCommand<CreditProduct>(
            product => RunAsync((session, ct) => OpenCheckoutCoreAsync(product, session, ct)),
            _ => CanPurchase);
        VerifyCheckoutCommand = new AsyncRelayCommand(
            () => RunAsync(VerifyCheckoutCoreAsync),
            () => CanVerifyPayment);
        RetryReceiptCommand = new AsyncRelayCommand(
            () => RunAsync(RetryReceiptCoreAsync),
            () => CanRetryReceipt);
        InitializeCheckoutCommands();
        // Unsubscribed in DisposeAsync.
        Account.PropertyChanged += AccountChanged;
    }

    /// <summary>
    /// Marks the view model initialized, so later account changes trigger an automatic refresh.
    /// Without a signed-in account it only sets a status.
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default)
    {
        VerifyUi();
        ct.ThrowIfCancellationRequested();
        _initialized = true;
        if (!Account.IsAuthenticated)
        {
            Status = Strings.Desk_StoreRequiresSignIn;
            return Task.CompletedTask;
        }
        return RunAsync(RefreshAllCoreAsync, ct);
    }

    /// <summary>
    /// Runs one operation at a time. While busy the requested operation is dropped and the running
    /// task is returned. IsBusy is set before the operation starts, which disables the commands
    /// through NotifyCommands.
    /// </summary>
    private Task RunAsync(
        Func<CommerceAccountSession, CancellationToken, Task> operation,
        CancellationToken ct = default)
    {
        VerifyUi();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsBusy) return _active;
        var session = Account.CaptureCommerceSession();
        if (session is null)
        {
            Status = Strings.Desk_SignInToPelrelorAccount;
            return Task.CompletedTask;
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _active = completion.Task;
        // Linked so that both disposal and the caller's token cancel the operation.
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, ct);
        IsBusy = true;
        // Fire-and-forget; ExecuteAsync catches every exception and always completes the task.
        _ = ExecuteAsync(operation, session, _operationCancellation, completion);
        return completion.Task;
    }

    private async Task ExecuteAsync(
        Func<CommerceAccountSession, CancellationToken, Task> operation,
        CommerceAccountSession session,
        CancellationTokenSource cancellation,
        TaskCompletionSource completion)
    {
        try
        {
            if (!IsCurrent(session)) return;
            cancellation.Token.ThrowIfCancellationRequested();
            Status = Strings.Desk_ProcessingRequest;
            await operation(session, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested || !IsCurrent(session)) { }
        catch (Exception)
        {
            if (IsCurrent(session)) Status = Strings.Desk_RequestFailed;
        }
        finally
        {
            cancellation.Dispose();
            if (ReferenceEquals(_operationCancellation, cancellation)) _operationCancellation = null;
            // QueueAccountRefresh runs after IsBusy clears, so a refresh deferred by an account
            // change during this operation can now start.
            if (!_disposed) IsBusy = false;
            completion.TrySetResult();
            QueueAccountRefresh();
        }
    }
    /// <summary>
    /// Receipts load first, so recovery works from a fresh list. A failure there propagates and the
    /// whole request fails. Balance and history failures only mark the refresh as partial, while
    /// cancellation is rethrown. The final status reports owned receipts still pending after
    /// recovery.
    /// </summary>
    private async Task RefreshAllCoreAsync(CommerceAccountSession session, CancellationToken ct)
    {
        await LoadReceiptsCoreAsync(session, ct);
        if (!IsCurrent(session)) return;
        var refreshed = true;
        try { await RefreshBalanceCoreAsync(session, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { refreshed = false; }
        if (!IsCurrent(session)) return;
        try { await LoadHistoryCoreAsync(session, 1, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { refreshed = false; }
        if (!IsCurrent(session)) return;
        await RecoverOwnedReceiptsCoreAsync(session, ct);
        if (IsCurrent(session))
            Status = refreshed
                ? PendingReceipts.Any(receipt => receipt.CanVerify && receipt.AccountId == session.User.Id)
                    ? Strings.Desk_RefreshedWithPendingReceipts
                    : Strings.Desk_RefreshedAll
                : Strings.Desk_RefreshPartiallyFailed;
    }

    private async Task RefreshBalanceCoreAsync(CommerceAccountSession session, CancellationToken ct)
    {
        if (await AccountBalanceRefresh.RefreshAsync(
                Account, _profiles, session, () => IsCurrent(session), ct))
            Status = Strings.Desk_BalanceRefreshed;
    }

    /// <summary>
    /// The page is checked before History changes: page at least 1, page size 1 to 100, a
    /// non-negative count and at most 100 items. A bad page throws, and callers count it as a
    /// failure.
    /// </summary>
    private async Task LoadHistoryCoreAsync(CommerceAccountSession session, int page, CancellationToken ct)
    {
        var result = await _commerce.GetHistoryAsync(page, ct);
        if (!IsCurrent(session)) return;
        if (result.Page < 1 || result.PageSize is < 1 or > 100 ||
            result.TotalCount < 0 || result.Items.Count > 100)
            throw new InvalidDataException("Invalid credit history page.");
        // Rows are built before Clear, so a conversion error leaves the old history in place.
        var rows = result.Items.Select(CreditHistoryRow.From).ToArray();
        History.Clear();
        foreach (var row in rows)
        {
            if (!IsCurrent(session)) return;
            History.Add(row);
        }
        if (!IsCurrent(session)) return;
        // Paging values come from the server result, not from the requested page.
        CurrentPage = result.Page;
        TotalPages = result.TotalPages;
        TotalCount = result.TotalCount;
        Status = Strings.Desk_HistoryRefreshed;
    }

    private async Task LoadReceiptsCoreAsync(CommerceAccountSession session, CancellationToken ct)
    {
        var receipts = await _commerce.GetPendingAsync(ct);
        if (!IsCurrent(session)) return;
        SelectedReceipt = null;
        PendingReceipts.Clear();
        foreach (var receipt in receipts)
        {
            if (!IsCurrent(session)) return;
            PendingReceipts.Add(receipt);
        }
    }

    /// <summary>
    /// Browser-only checkout: it captures an attempt, so redirects can match its generation, but it
    /// does not open the embedded view.
    /// </summary>
    private async Task OpenCheckoutCoreAsync(
        CreditProduct product,
        CommerceAccountSession session,
        CancellationToken ct)
    {
        if (product is null || !CreditProductCatalog.IsKnown(product))
        {
            Status = Strings.Desk_CheckSelectedProduct;
            return;
        }
        ct.ThrowIfCancellationRequested();
        if (!IsCurrent(session)) return;
        CaptureCheckout(product, session);
        var opened = await _openBrowser(product.CheckoutUri);
        if (IsCurrent(session))
            Status = opened ? Strings.Desk_CheckoutPageOpened : Strings.Desk_BrowserOpenFailed;
    }

    private async Task VerifyCheckoutCoreAsync(CommerceAccountSession session, CancellationToken ct)
    {
        // Parses the text in CheckoutResult; a successful parse with a null receipt is treated as
        // a failure.
        if (!CreditCheckoutResult.TryParse(CheckoutResult, out var receipt) || receipt is null)
        {
            Status = Strings.Desk_EnterCheckoutResult;
            return;
        }
        await VerifyReceiptCoreAsync(receipt, session, ct);
    }

    /// <summary>
    /// Rechecks the retry conditions because can-execute state may be stale when the command runs.
    /// </summary>
    private Task RetryReceiptCoreAsync(CommerceAccountSession session, CancellationToken ct)
    {
        if (SelectedReceipt is not { CanVerify: true } receipt) return Task.CompletedTask;
        if (receipt.AccountId is null && !ConfirmLegacyReceiptOwnership)
        {
            Status = Strings.Desk_ConfirmLegacyReceiptOwner;
            return Task.CompletedTask;
        }
        return VerifyReceiptCoreAsync(receipt, session, ct);
    }

    /// <summary>
    /// Receipts tagged for another user are refused before the server is asked; untagged ones are
    /// allowed. Rejection reloads receipts and returns false. Success applies the balance, marks
    /// the receipt verified, then tries cleanup, receipt reload and history reload, with failures
    /// only changing the message. Returns true only if the session is still current at the end.
    /// </summary>
    private async Task<bool> VerifyReceiptCoreAsync(
        PendingCreditReceipt receipt,
        CommerceAccountSession session,
        CancellationToken ct,
        bool automaticRecovery = false)
    {
        if (receipt.AccountId is { } owner && owner != session.User.Id)
        {
            Status = Strings.Desk_ReceiptOfOtherAccount;
            return false;
        }
        var verification = await _commerce.VerifyAsync(receipt, session.User.Id, () => IsCurrent(session), ct);
        if (!IsCurrent(session)) return false;
        if (!verification.Response.Success)
        {
            // Only automatic recovery records a rejection with the recovery policy; a manual retry
            // does not.
            if (automaticRecovery)
                CreditReceiptRecoveryPolicy.For(_commerce).MarkRejected(session.User.Id, receipt.TransactionId);
            Status = Strings.Desk_ServerPaymentNotConfirmed;
            await LoadReceiptsCoreAsync(session, ct);
            return false;
        }
        // If the balance cannot be applied, the receipt is not marked verified and stays pending.
        if (!Account.TryApplyCreditBalance(session, verification.Response.UserCredits))
            return false;
        CreditReceiptRecoveryPolicy.For(_commerce).MarkVerified(session.User.Id, receipt.TransactionId);
        var cleaned = true;
        // Cleanup is best effort: any exception, cancellation included, only selects the
        // cleanup-failed message.
        try { await _commerce.CompleteAsync(verification.Receipt, ct, () => IsCurrent(session)); }
        catch (Exception) { cleaned = false; }
        if (!IsCurrent(session)) return false;
        CheckoutResult = "";
        try { await LoadReceiptsCoreAsync(session, ct); }
        catch (Exception) { cleaned = false; }
        if (!IsCurrent(session)) return false;
        var historyUpdated = true;
        // Math.Max keeps the page at 1 or more, so after a reset to page 1 the first page is
        // reloaded.
        try { await LoadHistoryCoreAsync(session, Math.Max(1, CurrentPage), ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch (Exception) { historyUpdated = false; }
        if (IsCurrent(session))
            Status = cleaned && historyUpdated ? Strings.Desk_PaymentConfirmed
                : !cleaned ? Strings.Desk_PaymentConfirmedReceiptCleanupFailed
                : Strings.Desk_PaymentConfirmedHistoryNotRefreshed;
        return IsCurrent(session);
    }

    private bool IsCurrent(CommerceAccountSession session) =>
        !_disposed && Account.IsCurrentCommerceSession(session);

    private void VerifyUi()
    {
        if (!_dispatcher.CheckAccess())
            throw new InvalidOperationException("Account workspace operations belong to the UI dispatcher.");
    }

    /// <summary>
    /// Reacts only to CommerceRevision changes. The running operation is cancelled and its finally
    /// block clears IsBusy. Account-bound state is cleared, and a refresh is queued once it can
    /// run.
    /// </summary>
    private void AccountChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (_disposed || args.PropertyName != nameof(OnlineAccountVM.CommerceRevision)) return;
        _operationCancellation?.Cancel();
        CloseCheckout();
        History.Clear();
        PendingReceipts.Clear();
        SelectedReceipt = null;
        CheckoutResult = "";
        CurrentPage = 1;
        TotalPages = 0;
        TotalCount = 0;
        Status = Account.IsAuthenticated
            ? Strings.Desk_AccountChanged
            : Strings.Desk_SignInToPelrelorAccount;
        _refreshAfterAccountChange = _initialized && Account.IsAuthenticated;
        NotifyCommands();
        QueueAccountRefresh();
    }

    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanOperate));
        OnPropertyChanged(nameof(CanPurchase));
        OnPropertyChanged(nameof(CanVerifyPayment));
        OnPropertyChanged(nameof(CanPreviousPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(CanRetryReceipt));
        RefreshCommand?.NotifyCanExecuteChanged();
        RefreshBalanceCommand?.NotifyCanExecuteChanged();
        PreviousPageCommand?.NotifyCanExecuteChanged();
        NextPageCommand?.NotifyCanExecuteChanged();
        OpenCheckoutCommand?.NotifyCanExecuteChanged();
        VerifyCheckoutCommand?.NotifyCanExecuteChanged();
        RetryReceiptCommand?.NotifyCanExecuteChanged();
        NotifyCheckoutCommands();
    }

    /// <summary>
    /// Repeat calls return the same task. _disposed is set first, so continuations still running
    /// stop writing state, and NotifyCommands then disables every command.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        VerifyUi();
        if (_disposeTask is not null) return new ValueTask(_disposeTask);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        _disposed = true;
        CloseCheckout();
        Account.PropertyChanged -= AccountChanged;
        _lifetime.Cancel();
        _operationCancellation?.Cancel();
        NotifyCommands();
        _ = DisposeCoreAsync(completion);
        return new ValueTask(_disposeTask);
    }

    /// <summary>
    /// Waits for the active operation and the checkout callbacks before disposing _lifetime,
    /// because their linked tokens came from it. An error is passed to the disposal task.
    /// </summary>
    private async Task DisposeCoreAsync(TaskCompletionSource completion)
    {
        try
        {
            await _active;
            await JoinCheckoutCallbacksAsync();
            _lifetime.Dispose();
            completion.TrySetResult();
        }
        catch (Exception error) { completion.TrySetException(error); }
    }

    /// <summary>
    /// Iterates over a copy because verification reloads PendingReceipts. Receipts the policy
    /// declines to begin are skipped. Other errors are ignored, so one receipt cannot stop the
    /// rest, while cancellation stops the loop.
    /// </summary>
    private async Task RecoverOwnedReceiptsCoreAsync(CommerceAccountSession session, CancellationToken ct)
    {
        var policy = CreditReceiptRecoveryPolicy.For(_commerce);
        foreach (var receipt in PendingReceipts
                     .Where(receipt => receipt.CanVerify && receipt.AccountId == session.User.Id)
                     .ToArray())
        {
            if (!IsCurrent(session)) return;
            ct.ThrowIfCancellationRequested();
            if (!policy.TryBegin(session.User.Id, receipt.TransactionId)) continue;
            try { await VerifyReceiptCoreAsync(receipt, session, ct, true); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { }
            finally { policy.End(session.User.Id, receipt.TransactionId); }
        }
    }

    /// <summary>
    /// The flag is cleared before posting, and the session is captured now, so the posted refresh
    /// is skipped if the account changes again first. If the UI is busy when the post runs, the
    /// flag is set again and ExecuteAsync queues the refresh once more.
    /// </summary>
    private void QueueAccountRefresh()
    {
        if (!_refreshAfterAccountChange || _disposed || IsBusy || !Account.IsAuthenticated)
            return;
        _refreshAfterAccountChange = false;
        var expected = Account.CaptureCommerceSession();
        _dispatcher.Post(() =>
        {
            if (_disposed || expected is null || !IsCurrent(expected)) return;
            if (IsBusy) { _refreshAfterAccountChange = true; return; }
            _ = RunAsync(RefreshAllCoreAsync);
        });
    }

    partial void OnIsCheckoutOpenChanged(bool value) => CloseCheckoutCommand?.NotifyCanExecuteChanged();

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(EmptyHistoryText));
        NotifyCommands();
    }

    /// <summary>
    /// Resetting the confirmation ties it to the receipt it was given for.
    /// </summary>
    partial void OnSelectedReceiptChanged(PendingCreditReceipt? value)
    {
        ConfirmLegacyReceiptOwnership = false;
        NotifyCommands();
    }

    partial void OnConfirmLegacyReceiptOwnershipChanged(bool value) => NotifyCommands();

    partial void OnCurrentPageChanged(int value)
    {
        OnPropertyChanged(nameof(PageText));
        NotifyCommands();
    }

    partial void OnTotalPagesChanged(int value)
    {
        OnPropertyChanged(nameof(PageText));
        NotifyCommands();
    }

    partial void OnTotalCountChanged(int value) => OnPropertyChanged(nameof(PageText));
}
