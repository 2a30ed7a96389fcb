/*
 * Verifies purchased-credit receipts with the server and keeps each one as a pending JSON file
 * until it is confirmed. VerifyAsync merges concurrent calls for the same account and transaction
 * into one shared task. Each verification saves its receipt to disk before calling the server, so
 * a record exists if the call fails. CompleteAsync later deletes the matching pending files. One
 * semaphore lets only one server verification run at a time, and another serializes writes and
 * deletes in the receipts folder. ReadAsync and ReceiptPath limit reads to pending_*.json names of
 * at most 64 KiB inside that folder.
 */
using PELRELOR.Contracts.Services;
using Lantevel.Client.PELRELOR.Dtos;
using PELRELOR.ViewModel.Properties;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PELRELOR.ViewModel.Accounts;

public sealed class CreditCommerceService
{
    readonly PELRELOR.Contracts.Services.IApiService _api;
    readonly PELRELOR.Contracts.AppConfiguration _configuration;
    /// <summary>
    /// Held for a whole VerifyCoreAsync run, so only one account check, save and server call is in
    /// flight at a time.
    /// </summary>
    readonly SemaphoreSlim _verification = new(1, 1);
    /// <summary>
    /// Serializes saves and deletions of receipt files. GetPendingAsync and ReadAsync take no lock,
    /// which lets CompleteCoreAsync call them while it holds this semaphore without deadlocking.
    /// </summary>
    readonly SemaphoreSlim _receiptFiles = new(1, 1);
    readonly object _requestsGate = new();
    /// <summary>
    /// In-flight verifications keyed by account and transaction, read and changed only under
    /// _requestsGate. An entry is removed before its task completes.
    /// </summary>
    readonly Dictionary<(ulong AccountId, string TransactionId), Task<CreditVerification>> _requests = [];
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    public const int MaximumReceiptBytes = 64 * 1024;

    public CreditCommerceService(PELRELOR.Contracts.Services.IApiService api, PELRELOR.Contracts.AppConfiguration configuration)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }
    public Task<CreditTransactionHistoryDto> GetHistoryAsync(int page, CancellationToken ct = default)
    {
        // The upper bound keeps page times the page size of 50 inside int: the largest page,
        // 42,949,672, gives 2,147,483,600.
        if (page is < 1 or > int.MaxValue / 50) throw new ArgumentOutOfRangeException(nameof(page));
        return _api.GetMyCreditHistoryAsync(page, 50, ct);
    }
    public Task<CreditVerification> VerifyAsync(PendingCreditReceipt receipt, ulong accountId, Func<bool> isCurrentAccount, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(isCurrentAccount);
        // Bad input comes back as a faulted or canceled task rather than a thrown exception, so
        // callers see every failure through the task they await.
        if (!IsSupportedReceipt(receipt)) return Task.FromException<CreditVerification>(new ArgumentException(Resource.Vm_ReceiptCheckTransactionId, nameof(receipt)));
        if (receipt.AccountId is { } owner && owner != accountId) return Task.FromException<CreditVerification>(new InvalidOperationException(Resource.Vm_ReceiptOtherAccount));
        if (ct.IsCancellationRequested) return Task.FromCanceled<CreditVerification>(ct);
        // An account switch before the work starts yields a task canceled with an already-canceled
        // token, not an exception.
        if (!isCurrentAccount()) return Task.FromCanceled<CreditVerification>(new CancellationToken(true));
        var key = (accountId, receipt.TransactionId);
        TaskCompletionSource<CreditVerification> completion;
        lock (_requestsGate)
        {
            // A second caller for the same key joins the running task. WaitAsync lets that
            // caller's own token end its wait without canceling the shared work.
            if (_requests.TryGetValue(key, out var existing)) return existing.WaitAsync(ct);
            // RunContinuationsAsynchronously keeps awaiters' continuations off the thread that
            // completes the task.
            completion = new TaskCompletionSource<CreditVerification>(TaskCreationOptions.RunContinuationsAsynchronously);
            _requests.Add(key, completion.Task);
        }
        // Started without awaiting; callers get the completion source's task, which
        // CompleteVerificationAsync settles.
        _ = CompleteVerificationAsync(receipt, accountId, isCurrentAccount, key, ct, completion);
        return completion.Task;
    }
    async Task CompleteVerificationAsync(PendingCreditReceipt receipt, ulong accountId, Func<bool> isCurrentAccount, (ulong AccountId, string TransactionId) key, CancellationToken ct, TaskCompletionSource<CreditVerification> completion)
    {
        CreditVerification? result = null;
        Exception? failure = null;
        try { result = await VerifyCoreAsync(receipt, accountId, isCurrentAccount, ct); }
        catch (Exception ex) { failure = ex; }
        finally
        {
            // The key is removed before the task completes, so a call made after completion starts
            // a new verification instead of reusing a finished task.
            lock (_requestsGate) _requests.Remove(key);
        }
        // Cancellation, including the account-changed exceptions thrown in VerifyCoreAsync, ends
        // the task as canceled rather than faulted.
        if (failure is OperationCanceledException canceled) completion.TrySetCanceled(canceled.CancellationToken);
        else if (failure is not null) completion.TrySetException(failure);
        else completion.TrySetResult(result!);
    }
    async Task<CreditVerification> VerifyCoreAsync(PendingCreditReceipt receipt, ulong accountId, Func<bool> isCurrentAccount, CancellationToken ct)
    {
        await _verification.WaitAsync(ct);
        try
        {
            // The account is checked after the semaphore wait and again after the save, because
            // the user may switch accounts while either one takes time.
            if (!isCurrentAccount()) throw new OperationCanceledException(Resource.Vm_AccountChanged, ct);
            // Saving first leaves a pending file stamped with this account if the server call
            // fails. The saved copy, merged with any earlier file, supplies the request fields.
            var saved = await SavePendingAsync(receipt with { AccountId = accountId }, ct);
            ct.ThrowIfCancellationRequested();
            if (!isCurrentAccount()) throw new OperationCanceledException(Resource.Vm_AccountChanged, ct);
            var response = await _api.VerifyPayment(new VerifyTransactionRequest
            {
                TransactionId = saved.TransactionId,
                PriceId = saved.PriceId,
                CustomerEmail = saved.CustomerEmail
            });
            // A success reported for a different transaction is rejected instead of being credited
            // to this receipt.
            if (response.Success && response.TransactionId != saved.TransactionId) throw new InvalidDataException(Resource.Vm_ServerReturnedOtherTransaction);
            return new CreditVerification(response, saved);
        }
        finally { _verification.Release(); }
    }
    public async Task<PendingCreditReceipt> SavePendingAsync(PendingCreditReceipt receipt, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (!IsSupportedReceipt(receipt)) throw new ArgumentException("Invalid receipt.", nameof(receipt));
        await _receiptFiles.WaitAsync(ct);
        try { return await SavePendingCoreAsync(receipt, ct); }
        finally { _receiptFiles.Release(); }
    }

    async Task<PendingCreditReceipt> SavePendingCoreAsync(PendingCreditReceipt receipt, CancellationToken ct)
    {
        // Creates the receipts folder on the first save.
        Directory.CreateDirectory(_configuration.ReceiptsDir);
        var fileName = $"pending_{receipt.TransactionId}.json";
        string path = ReceiptPath(fileName);
        // A receipt without a creation time is given the current UTC time.
        var current = receipt with
        {
            FileName = fileName,
            CreatedAt = receipt.CreatedAt ?? DateTimeOffset.UtcNow
        };
        if (File.Exists(path))
        {
            PendingCreditReceipt existing = await ReadAsync(path, ct);
            // An existing file owned by another account is never overwritten. A null owner in the
            // new receipt also counts as a different owner.
            if (existing.AccountId is { } existingAccount
                && existingAccount != current.AccountId)
            {
                throw new InvalidOperationException(Resource.Vm_PendingReceiptOtherAccount);
            }
            // Fields left empty in this save keep their stored values, and the stored creation
            // time wins. Re-saving therefore neither loses data nor changes the receipt's place in
            // GetPendingAsync's order.
            current = current with
            {
                PriceId = string.IsNullOrEmpty(current.PriceId) ? existing.PriceId : current.PriceId,
                CustomerEmail = string.IsNullOrEmpty(current.CustomerEmail) ? existing.CustomerEmail : current.CustomerEmail,
                PaddleCustomerId = string.IsNullOrEmpty(current.PaddleCustomerId) ? existing.PaddleCustomerId : current.PaddleCustomerId,
                CreatedAt = existing.CreatedAt ?? current.CreatedAt
            };
        }
        // The temporary name starts with a dot and ends in .tmp, so it never matches the
        // pending_*.json listing.
        string temporaryPath = Path.Combine(_configuration.ReceiptsDir, $".{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(current, JsonOptions), ct);
            // The target is replaced only after the new content has been fully written to the
            // temporary file.
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // Removes the temporary file when the write or the move failed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
        return current;
    }
    public async Task<IReadOnlyList<PendingCreditReceipt>> GetPendingAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_configuration.ReceiptsDir)) return [];
        var result = new List<PendingCreditReceipt>();
        foreach (string path in Directory.EnumerateFiles(_configuration.ReceiptsDir, "pending_*.json", SearchOption.TopDirectoryOnly))
        {
            ct.ThrowIfCancellationRequested();
            try { result.Add(await ReadAsync(path, ct)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                // An unreadable file becomes a placeholder with empty fields, its file name and an
                // error text, so one bad file does not hide the others.
                result.Add(new PendingCreditReceipt("", "", "", "", null, null, Path.GetFileName(path), Resource.Conn_ReceiptUnreadable));
            }
        }
        // Newest first. Receipts with no creation time, such as placeholders, sort last, and equal
        // times fall back to ordinal file-name order.
        return [.. result.OrderByDescending(static receipt => receipt.CreatedAt).ThenBy(static receipt => receipt.FileName, StringComparer.Ordinal)];
    }
    public async Task CompleteAsync(PendingCreditReceipt verified, CancellationToken ct = default, Func<bool>? isCurrentAccount = null)
    {
        ArgumentNullException.ThrowIfNull(verified);
        if (!IsSupportedReceipt(verified)) throw new ArgumentException("Invalid receipt.", nameof(verified));
        await _receiptFiles.WaitAsync(ct);
        try { await CompleteCoreAsync(verified, ct, isCurrentAccount); }
        finally { _receiptFiles.Release(); }
    }

    async Task CompleteCoreAsync(PendingCreditReceipt verified, CancellationToken ct, Func<bool>? isCurrentAccount)
    {
        foreach (PendingCreditReceipt receipt in await GetPendingAsync(ct))
        {
            // Returns quietly as soon as the account changes, leaving the remaining files in
            // place.
            if (isCurrentAccount is not null && !isCurrentAccount()) return;
            if (receipt.TransactionId != verified.TransactionId || !receipt.CanVerify) continue;
            if (receipt.AccountId is { } receiptOwner && receiptOwner != verified.AccountId) continue;
            string path = ReceiptPath(receipt.FileName);
            // The file is read again just before deletion, so it is deleted only if it still holds
            // the same transaction and owner. A file that has become unreadable makes this call
            // throw.
            PendingCreditReceipt current = await ReadAsync(path, ct);
            if (isCurrentAccount is not null && !isCurrentAccount()) return;
            if (current.TransactionId == verified.TransactionId && current.AccountId == receipt.AccountId) File.Delete(path);
        }
    }
    async Task<PendingCreditReceipt> ReadAsync(string path, CancellationToken ct)
    {
        // Only the file name is kept and rebuilt through ReceiptPath, which confines any path to
        // the receipts folder and the pending_*.json pattern.
        path = ReceiptPath(Path.GetFileName(path));
        var info = new FileInfo(path);
        // Oversized files and reparse points such as symbolic links are refused before the file is
        // opened.
        if (info.Length > MaximumReceiptBytes || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Unsupported receipt file.");
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumReceiptBytes) throw new InvalidDataException("Receipt too large.");
        // The buffer is one byte larger than the limit so that growth after the length checks is
        // caught. With the 65,536-byte limit, a larger file fills all 65,537 bytes and is
        // rejected.
        var bytes = new byte[MaximumReceiptBytes + 1];
        // With throwOnEndOfStream set to false, a short file returns fewer bytes instead of
        // throwing.
        var read = await stream.ReadAtLeastAsync(bytes, bytes.Length, false, ct);
        if (read > MaximumReceiptBytes) throw new InvalidDataException("Receipt too large.");
        using JsonDocument doc = JsonDocument.Parse(bytes.AsMemory(0, read));
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid receipt object.");
        ulong? accountId = null;
        foreach (JsonProperty property in root.EnumerateObject())
        {
            // AccountId is matched case-insensitively. A null value leaves it unset, and if the
            // property repeats, the last one wins.
            if (string.Equals(property.Name, "AccountId", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind is not JsonValueKind.Null)
            {
                // Any value other than a whole number from 0 to ulong.MaxValue fails the whole
                // file.
                if (property.Value.ValueKind is not JsonValueKind.Number || !property.Value.TryGetUInt64(out ulong parsed)) throw new InvalidDataException("Invalid account ID.");
                accountId = parsed;
            }
        }

        // A missing or unparseable createdAt gives null. A time without an offset is taken as
        // local time.
        DateTimeOffset? date = DateTimeOffset.TryParse(Text("createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset parsedDate)
            ? parsedDate
            : null;
        var receipt = new PendingCreditReceipt(Text("transactionId"), Text("priceId"), Text("customerEmail"), Text("paddleCustomerId"), accountId, date, "", "");
        // These length limits and the CanVerify check below match IsSupportedReceipt, so any
        // receipt read back passes it when saved or completed.
        if (receipt.PriceId.Length > 128 || receipt.CustomerEmail.Length > 320 || receipt.PaddleCustomerId.Length > 128)
            throw new InvalidDataException("Invalid receipt field length.");
        if (!receipt.CanVerify) throw new InvalidDataException("Invalid receipt transaction ID.");
        // FileName comes from the file actually read, not from the JSON.
        return receipt with { FileName = info.Name };

        string Text(string name)
        {
            // The first property whose name matches in any case is used. A non-string value reads
            // as an empty string.
            foreach (JsonProperty property in root.EnumerateObject())
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    return property.Value.ValueKind is JsonValueKind.String ? property.Value.GetString() ?? "" : "";
            return "";
        }
    }
    string ReceiptPath(string name)
    {
        // Rejects empty names, names with any directory part, and names outside pending_*.json.
        // The prefix match is case-sensitive; the extension match is not.
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || !name.StartsWith("pending_", StringComparison.Ordinal) || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid receipt path.");
        return Path.Combine(Path.GetFullPath(_configuration.ReceiptsDir), name);
    }
    /// <summary>
    /// Null text fields fail the length patterns, so a receipt needs all three fields present and
    /// within 128, 320 and 128 characters, as well as CanVerify.
    /// </summary>
    static bool IsSupportedReceipt(PendingCreditReceipt receipt)
        => receipt.CanVerify && receipt.PriceId is { Length: <= 128 } && receipt.CustomerEmail is { Length: <= 320 } && receipt.PaddleCustomerId is { Length: <= 128 };
}
