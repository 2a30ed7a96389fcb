/*
 * View model for the credit store dialog. It shows four catalog products, opens a hosted checkout
 * URL and handles the success and cancel redirects. On success it parses the receipt, saves it as
 * pending, verifies it through the commerce service, then completes it, broadcasts the new credit
 * balance and shows a dialog. Initialize starts a background retry of saved receipts for the
 * logged-in user. The redirect path and the retry share redirectsInFlight (which is also the lock)
 * and settledThisRun, so one transaction is not verified by both at once or announced twice in the
 * same run.
 */
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Services;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.Accounts;
using PELRELOR.ViewModel.Messages;
using Microsoft.Extensions.Logging;

namespace PELRELOR.ViewModel.DialogViewModel;

public partial class StoreDlgVM : ObservableObject, IInitializable
{
    /// <summary>
    /// Placeholder shown in place of a checkout page, so the bound URL is never empty.
    /// </summary>
    private const string Blank = "about:blank";

    [ObservableProperty] private bool isCheckoutOpen;

    private readonly AppConfiguration appDir;
    private readonly IApiService apiService;
    private readonly IDialogService dialogService;
    private readonly Microsoft.Extensions.Logging.ILogger<StoreDlgVM> systemLogger;
    private readonly CreditCommerceService commerce;
    /// <summary>
    /// Account that opened the current checkout, or null if nobody was logged in. A redirect
    /// compares it with the current user to spot a logout or an account switch.
    /// </summary>
    private ulong? checkoutAccountId;
    private Task? pendingRetry;
    /// <summary>
    /// Only passed into the rejection log message; this class does not count rejections itself.
    /// </summary>
    internal const int MaxRejectedRetriesPerRun = 3;

    public ProductInfo Product1000 => Product(0);
    public ProductInfo Product3000 => Product(1);
    public ProductInfo Product5000 => Product(2);
    public ProductInfo Product10000 => Product(3);

    /// <summary>
    /// Builds a fresh ProductInfo on every read. Known tier codes map to localized names, and any
    /// other code is shown as it is.
    /// </summary>
    private static ProductInfo Product(int index)
    {
        var c = CreditProductCatalog.Products[index];
        var tier = c.Tier switch
        {
            "STARTER" => Properties.Resource.CreditTier_Starter,
            "STANDARD" => Properties.Resource.CreditTier_Standard,
            "PREMIUM" => Properties.Resource.CreditTier_Premium,
            "PROFESSIONAL" => Properties.Resource.CreditTier_Professional,
            _ => c.Tier
        };
        return new ProductInfo { Price = c.ListedPrice, Amount = c.Credits, Tier = tier, PriceId = c.PriceId };
    }

    /// <summary>
    /// Each read rebuilds the product and derives the link from its PriceId.
    /// </summary>
    public string Hsc1000 => Product1000.Url;
    public string Hsc3000 => Product3000.Url;
    public string Hsc5000 => Product5000.Url;
    public string Hsc10000 => Product10000.Url;

    public string RedirectSuccessPrefix { get; } = "https://payments.example/paddle/payment-success";
    public string RedirectCancelPrefix  { get; } = "https://payments.example/paddle/payment-cancel";

    [ObservableProperty] private string currentCheckoutUrl = Blank;
    /// <summary>
    /// Transaction ids that a redirect is verifying right now. Ordinal comparison, so ids must
    /// match exactly. The set is also the lock that guards settledThisRun.
    /// </summary>
    private readonly HashSet<string> redirectsInFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Pairs completed during this instance's lifetime. The key includes the account, so the same
    /// transaction id under another account is not suppressed.
    /// </summary>
    private readonly HashSet<(ulong accountId, string transactionId)> settledThisRun =
        new();

    public StoreDlgVM(
        AppConfiguration appDir,
        IApiService apiService,
        IDialogService dialogService,
        CreditCommerceService? commerce = null)
    {
        this.appDir = appDir;
        this.apiService = apiService;
        this.dialogService = dialogService;
        this.commerce = commerce ?? new CreditCommerceService(apiService, appDir);
        PELRELOR.Contracts.Logging.ILoggerService? loggerService = null;
        // Ioc.Default throws InvalidOperationException when no provider is configured. The class
        // then falls back to NullLogger, so logging calls never need a null check.
        try
        {
            loggerService = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetService<PELRELOR.Contracts.Logging.ILoggerService>();
        }
        catch (InvalidOperationException)
        {
        }
        this.systemLogger = loggerService?.CreateSystemLogger<StoreDlgVM>()
            ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<StoreDlgVM>.Instance;
    }


    private void SetCheckoutUrl(string? url)
    {
        CurrentCheckoutUrl = string.IsNullOrWhiteSpace(url) ? Blank : url;
    }

    public void Initialize()
    {
        // Stops a second Initialize from starting a parallel retry while one is still running; a
        // finished retry is simply replaced.
        if (pendingRetry is { IsCompleted: false })
        {
            return;
        }

        pendingRetry = RetryPendingReceiptsAsync();
    }

    /// <summary>
    /// Gives callers something to await; it is already complete if no retry was ever started.
    /// </summary>
    internal Task PendingRetryTask => pendingRetry ?? Task.CompletedTask;

    /// <summary>
    /// Runs unawaited from Initialize, so the outer catch turns every failure into a log entry
    /// instead of a faulted task.
    /// </summary>
    internal async Task RetryPendingReceiptsAsync()
    {
        try
        {
            if (!appDir.IsLogin || appDir.User is not { } user)
            {
                return;
            }

            var pending = await commerce.GetPendingAsync();
            var recovery = CreditReceiptRecoveryPolicy.For(commerce);
            // Keeps only receipts that can be verified and belong to the user captured at the
            // start.
            foreach (var receipt in pending.Where(receipt => receipt.CanVerify &&
                receipt.AccountId == user.Id))
            {
                // Checked on each receipt, so a logout or account switch during the loop stops
                // further work.
                if (!appDir.IsLogin || user != appDir.User)
                {
                    return;
                }

                var identity = (user.Id, receipt.TransactionId);
                // Skips transactions a redirect is handling right now or that were already
                // completed in this run.
                lock (redirectsInFlight)
                {
                    if (redirectsInFlight.Contains(receipt.TransactionId) ||
                        settledThisRun.Contains(identity))
                    {
                        continue;
                    }
                }
                // If the policy declines, the receipt is skipped without verification. End in the
                // finally block runs only after TryBegin succeeded.
                if (!recovery.TryBegin(user.Id, receipt.TransactionId))
                {
                    continue;
                }
                try
                {
                    var verification = await commerce.VerifyAsync(
                        receipt, user.Id, () => appDir.IsLogin && user == appDir.User);
                    // The rejection is recorded with the policy and logged. The receipt is not
                    // removed, so it stays pending.
                    if (!verification.Response.Success)
                    {
                        recovery.MarkRejected(user.Id, receipt.TransactionId);
                        systemLogger.LogWarning(
                            "{Message}",
                            string.Format(
                                CultureInfo.CurrentCulture,
                                Properties.Resource.PaymentLog_ReceiptNotConfirmed,
                                receipt.TransactionId,
                                verification.Response.Status,
                                verification.Response.Message,
                                MaxRejectedRetriesPerRun));
                        continue;
                    }
                    // The account changed during verification, so the receipt is left uncompleted
                    // for that account.
                    if (!appDir.IsLogin || user != appDir.User)
                    {
                        continue;
                    }
                    await CompleteVerifiedAsync(
                        verification, () => appDir.IsLogin && user == appDir.User);
                }
                catch (Exception shutdownEx)
                {
                    // A failure on one receipt is logged as deferred and the loop moves on; the
                    // receipt remains saved.
                    systemLogger.LogWarning(
                        shutdownEx,
                        "{Message}",
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Properties.Resource.PaymentLog_ReceiptCheckDeferred,
                            receipt.TransactionId));
                }
                finally
                {
                    recovery.End(user.Id, receipt.TransactionId);
                }
            }
        }
        catch (Exception ex)
        {
            systemLogger.LogWarning(
                ex,
                "{Message}",
                Properties.Resource.PaymentLog_ReceiptRetryFailed);
        }
    }

    /// <summary>
    /// Order matters: mark as settled, broadcast credits, remove the saved receipt, then show the
    /// dialog. Example: a redirect and the retry both complete T1 for account 7. The first Add
    /// returns true and the second false, so only one broadcast and one dialog happen. A receipt
    /// without an AccountId is never deduplicated here.
    /// </summary>
    private async Task CompleteVerifiedAsync(
        CreditVerification result,
        Func<bool> isCurrent)
    {
        if (!isCurrent())
        {
            return;
        }

        var firstCompletion = true;
        if (result.Receipt.AccountId is { } accountId)
        {
            lock (redirectsInFlight)
            {
                firstCompletion = settledThisRun.Add(
                    (accountId, result.Receipt.TransactionId));
            }
            CreditReceiptRecoveryPolicy.For(commerce)
                .MarkVerified(accountId, result.Receipt.TransactionId);
        }
        if (firstCompletion)
        {
            WeakReferenceMessenger.Default.Send(
                new UpdateUserStatus(result.Response.UserCredits, appDir.User));
        }
        try
        {
            // A failed removal is only logged, because the credits are already granted.
            // settledThisRun still keeps the retry from processing it again in this run.
            await commerce.CompleteAsync(result.Receipt, isCurrentAccount: isCurrent);
        }
        catch (Exception ex)
        {
            systemLogger.LogWarning(
                ex,
                "{Message}",
                Properties.Resource.PaymentLog_ConfirmedReceiptNotRemoved);
        }
        // Rechecked after the await so a different account never sees the success dialog.
        if (firstCompletion && isCurrent())
        {
            dialogService.ShowInformation(
                Properties.Resource.PaymentSuccess,
                string.Format(
                    Properties.Resource.PaymentSuccessMessage,
                    result.Response.UserCredits));
        }
    }

    // 收據「保存失敗」時回 false：結帳已完成卻連回執也沒寫下 → 呼叫端改以錯誤告知
    private async Task<bool> PreserveAsync(PendingCreditReceipt receipt)
    {
        try
        {
            await commerce.SavePendingAsync(receipt);
            return true;
        }
        catch (Exception ex)
        {
            systemLogger.LogError(
                ex,
                "{Message}",
                string.Format(
                    CultureInfo.CurrentCulture,
                    Properties.Resource.PaymentLog_ReceiptSaveFailed,
                    receipt.TransactionId));
            return false;
        }
    }

    [RelayCommand]
    private void OpenCheckout(string hostedCheckoutUrl)
    {
        if (string.IsNullOrWhiteSpace(hostedCheckoutUrl))
        {
            return;
        }

        checkoutAccountId = appDir.IsLogin ? appDir.User?.Id : null;
        SetCheckoutUrl(hostedCheckoutUrl);
        IsCheckoutOpen = true;
    }

    [RelayCommand]
    private void CloseCheckout()
    {
        // Clearing the URL resets the embedded page to the placeholder.
        IsCheckoutOpen    = false;
        SetCheckoutUrl(null);
    }

    /// <summary>
    /// Every path, including the silent returns, ends in CloseCheckout through the outer finally.
    /// </summary>
    public async Task HandleSuccessFromRedirect(string successUrl)
    {
        try
        {
            if (!CreditCheckoutResult.TryParse(successUrl, out var receipt) ||
                receipt is null)
            {
                // When the URL can't be fully parsed but still has a transaction id, a bare
                // receipt with empty fields is saved before the error is thrown. This keeps the
                // payment traceable.
                if (CreditCheckoutResult.TryReadTransactionId(
                        successUrl, out var transactionId))
                {
                    _ = await PreserveAsync(new PendingCreditReceipt(
                        transactionId, "", "", ""));
                }
                throw new InvalidDataException("Invalid checkout result.");
            }
            var accountId = checkoutAccountId;
            // Example: account 5 opened checkout and the user switched to 9. The receipt is saved
            // under account 5 with a login warning. If no account was recorded, or that save
            // fails, the receipt is saved without an account and an error is shown.
            if (!appDir.IsLogin || appDir.User is null ||
                (accountId is not null && accountId != appDir.User.Id))
            {
                if (accountId is not null &&
                    await PreserveAsync(receipt with { AccountId = accountId }))
                {
                    dialogService.ShowWarning(
                        Properties.Resource.Notification,
                        Properties.Resource.PaymentVerificationNeedsLogin);
                }
                else
                {
                    _ = await PreserveAsync(receipt);
                    dialogService.ShowError(
                        Properties.Resource.PaymentVerificationError);
                }
                return;
            }

            var user = appDir.User;
            lock (redirectsInFlight)
            {
                // A repeated redirect for a transaction that is in flight or already settled
                // returns quietly.
                if (settledThisRun.Contains((user.Id, receipt.TransactionId)) ||
                    !redirectsInFlight.Add(receipt.TransactionId))
                {
                    return;
                }
            }
            try
            {
                // Saved before verification, so any failure below still leaves a recoverable
                // pending receipt. The save result is ignored here.
                _ = await PreserveAsync(receipt with { AccountId = user.Id });
                var verification = await commerce.VerifyAsync(
                    receipt, user.Id, () => appDir.IsLogin && user == appDir.User);
                if (!verification.Response.Success)
                {
                    // An unverified payment goes to the outer catch and error dialog; the saved
                    // receipt stays for a later retry.
                    throw new InvalidOperationException(
                        "Payment was not verified.");
                }
                if (!appDir.IsLogin || user != appDir.User)
                {
                    return;
                }
                await CompleteVerifiedAsync(
                    verification, () => appDir.IsLogin && user == appDir.User);
            }
            finally
            {
                // The id is released whatever the outcome, so a later retry can pick the
                // transaction up.
                lock (redirectsInFlight)
                {
                    _ = redirectsInFlight.Remove(receipt.TransactionId);
                }
            }
        }
        catch (Exception ex)
        {
            systemLogger.LogWarning(
                ex,
                "{Message}",
                Properties.Resource.PaymentLog_VerificationIncomplete);
            dialogService.ShowError(Properties.Resource.PaymentVerificationError);
        }
        finally
        {
            CloseCheckout();
        }
    }

    /// <summary>
    /// The cancel URL is not inspected; any cancel redirect shows the same notice.
    /// </summary>
    public void HandleCancelFromRedirect(string cancelUrl)
    {
        dialogService.ShowInformation(Properties.Resource.Notification, Properties.Resource.PaymentCanceled);
        CloseCheckout();
    }

    /// <summary>
    /// Url has no stored value; it is derived from PriceId on each read.
    /// </summary>
    public class ProductInfo
    {
        public int Amount { get; init; }
        public string Url => PaddleConfig.LinkFor(PriceId);
        public string Price { get; init; } = "";
        public string Tier { get; init; } = "";
        public string PriceId { get; init; } = "";
    }
}
