using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PELRELOR.Common.Properties;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Errors;
using PELRELOR.Contracts.Logging;
using Microsoft.Extensions.Logging;

namespace PELRELOR.Platform.Desktop.Keychain;

/// <summary>
/// Keeps the stored login in the user's keychain.
/// </summary>
/// <remarks>
/// <para>
/// One item holds both halves:
/// </para>
/// <list type="bullet">
///   <item><description>service <c>net.lantevel.pelrelor.login</c>, an account naming this installation;</description></item>
///   <item><description>the value <c>{"v":1,"AccessToken":"…","RefreshToken":"…"}</c>.</description></item>
/// </list>
/// <para>
/// The account embeds SHA-256 prefixes of the app data root and of the signer's designated
/// requirement, so a different installation or a different signing identity keeps its own entry
/// instead of reading somebody else's. Hashes replace the raw path and requirement, so no user name
/// or path ends up in the keychain attributes.
/// </para>
/// <para>
/// The keychain is used only when the process is signed as <c>net.lantevel.pelrelor</c> with a
/// designated requirement; otherwise the login stays in memory.
/// </para>
/// <para>
/// <b>Calls are serialized.</b> Every read, save and removal runs after the previous one, so a
/// reader that starts while a save is still in flight waits for it and sees the new login.
/// </para>
/// <para>
/// Any failing keychain call switches the store to memory for the rest of the run, and each kind of
/// failure is logged once.
/// </para>
/// </remarks>
public sealed class KeychainTokenStore : ITokenStore
{
    /// <summary>Keychain service name for the login item.</summary>
    internal const string Service = "net.lantevel.pelrelor.login";

    internal const string Label = "PELRELOR login";

    /// <summary>Largest value saved; a larger login stays in memory.</summary>
    internal const int MaxValueBytes = 64 * 1024;

    /// <summary>
    /// Both halves empty stands for "no login". Load, RemoveSaved and Dispose reset to this value.
    /// </summary>
    private static readonly (string AccessToken, string RefreshToken) Empty = (string.Empty, string.Empty);

    private readonly IKeychainItems _keychain;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards _queue and _disposed only. The queued operations themselves run one at a time by
    /// chaining, not under this lock.
    /// </summary>
    private readonly object _gate = new();

    // Every read, save and removal runs strictly one after another.
    private Task _queue = Task.CompletedTask;

    private bool _disposed;
    /// <summary>
    /// Once true it never goes back to false for this instance, so one failed call keeps every
    /// later call off the keychain for the rest of the run.
    /// </summary>
    private bool _memoryOnly;
    /// <summary>
    /// The last login read or saved. It is what callers get back once the store is memory-only.
    /// </summary>
    private (string AccessToken, string RefreshToken) _memory = Empty;
    /// <summary>
    /// The first removal result after switching to memory, replayed so later removals skip the
    /// keychain.
    /// </summary>
    private RemovalResult? _memoryOnlyRemoval;
    /// <summary>
    /// Keys of the form "operation:status", "operation:exception type" or a named case, so each
    /// kind of failure is logged once per instance.
    /// </summary>
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    internal KeychainTokenStore(IKeychainItems keychain, string account, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(keychain);
        ArgumentException.ThrowIfNullOrEmpty(account);

        _keychain = keychain;
        Account = account;
        _logger = logger;
    }

    /// <summary>Account this store reads and writes; exposed for tests.</summary>
    internal string Account { get; }

    /// <summary>
    /// The login store for this desktop installation. Off macOS, and when the app cannot prove its
    /// own identity, this is a private in-memory copy instead.
    /// </summary>
    public static ITokenStore CreateForThisApp(
        IStoragePaths storagePaths, ILoggerService? loggerService = null)
    {
        ArgumentNullException.ThrowIfNull(storagePaths);

        // Off macOS there is no keychain.
        if (!OperatingSystem.IsMacOS())
        {
            return new InMemoryTokenStore();
        }

        ILogger? logger = null;
        try
        {
            logger = loggerService?.CreateSystemLogger<KeychainTokenStore>();
        }
        catch (Exception)
        {
            // Reporting is optional; the store works without it.
        }

        // The account is derived in Create only after the signature checks pass.
        return Create(new MacSecurityKeychain(), storagePaths.AppDataRoot, logger);
    }

    /// <summary>
    /// Checks the attached signature and returns a keychain store, or a memory-only one when
    /// the Keychain cannot be used from what this process is.
    /// </summary>
    internal static ITokenStore Create(IKeychainItems keychain, string appDataRoot, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(keychain);

        CodeSignature? signature;
        bool noPrompts;
        try
        {
            // Both are read inside one try, so a native load failure on either goes to memory and
            // nothing is written.
            signature = keychain.CurrentSigner();
            noPrompts = keychain.DisablesInteraction;
        }
        catch (Exception ex)
        {
            Log(logger, LogLevel.Warning, CommonStrings.Com_KeychainSignatureUnreadable, ex.GetType().Name, ex.Message);
            return new InMemoryTokenStore();
        }

        // Only the app's own signature, with a designated requirement to bind the item to, gets the keychain.
        if (signature is null
            || signature.Identifier != "net.lantevel.pelrelor"
            || string.IsNullOrEmpty(signature.DesignatedRequirement))
        {
            Log(logger, LogLevel.Information, CommonStrings.Com_KeychainMemoryOnly, signature?.Identifier ?? CommonStrings.Com_KeychainSignerNone);
            return new InMemoryTokenStore();
        }

        Log(logger, LogLevel.Information, CommonStrings.Com_KeychainInUse, Service);
        // Prompts that cannot be turned off do not block the keychain; they are only logged.
        if (!noPrompts)
        {
            Log(logger, LogLevel.Warning, CommonStrings.Com_KeychainPromptsPossible);
        }

        // The designated requirement is known to be non-empty here, which AccountFor requires.
        return new KeychainTokenStore(keychain, AccountFor(appDataRoot, signature.DesignatedRequirement), logger);
    }

    /// <summary>
    /// Names the item for this installation and signer: SHA-256 prefixes of the full app data root
    /// and of the designated requirement, so neither appears in the keychain attributes.
    /// </summary>
    internal static string AccountFor(string appDataRoot, string designatedRequirement)
    {
        ArgumentException.ThrowIfNullOrEmpty(appDataRoot);
        ArgumentException.ThrowIfNullOrEmpty(designatedRequirement);

        // Full path, no trailing separator, Unicode form C, so "/a/b", "/a/b/" and a decomposed
        // spelling of the same path all give the same account.
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDataRoot)).Normalize(NormalizationForm.FormC);

        // Each hash is 32 hex characters, so the account is always 76 characters: "v1;root=" (8) +
        // 32 + ";dr=" (4) + 32.
        return "v1;root=" + Hash16(fullRoot) + ";dr=" + Hash16(designatedRequirement);
    }

    /// <inheritdoc />
    public Task SetAsync(string? accessToken, string? refreshToken)
    {
        // Null halves are stored as empty, so a null pair reads back as ("", "").
        var tokens = (accessToken ?? string.Empty, refreshToken ?? string.Empty);

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The disposed check and the enqueue share the lock, so no call can be queued after
            // Dispose has queued the memory wipe.
            return Enqueue(() => Save(tokens));
        }
    }

    /// <inheritdoc />
    public Task<(string? AccessToken, string? RefreshToken)> GetAsync()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return Enqueue(Load);
        }
    }

    /// <inheritdoc />
    public void Remove()
    {
        // The result and error are dropped; a failed removal has already switched the store to
        // memory and been logged.
        _ = TryRemove(out _);
    }

    /// <inheritdoc />
    public bool TryRemove(out Exception? error)
    {
        Task<RemovalResult> removal;
        // Not checked against _disposed. A removal after Dispose still runs, after the memory
        // wipe.
        lock (_gate)
        {
            removal = Enqueue(RemoveSaved);
        }

        // Blocks the caller until this removal and everything queued before it have finished.
        RemovalResult result = removal.GetAwaiter().GetResult();
        error = result.Error;
        return result.Removed;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // Behind any call still queued, so the in-memory copy is cleared last.
            _ = Enqueue(() => _memory = Empty);
        }
    }

    /// <summary>Runs <paramref name="call"/> after every earlier call has finished.</summary>
    private Task<T> Enqueue<T>(Func<T> call)
    {
        // A continuation runs whether the previous task succeeded or faulted, so one failed call
        // never stalls the queue.
        Task<T> next = _queue.ContinueWith(
            _ => call(),
            CancellationToken.None,
            TaskContinuationOptions.DenyChildAttach,
            TaskScheduler.Default);
        // Written under _gate by every caller, so each new call chains behind the one queued just
        // before it.
        _queue = next;
        return next;
    }

    // --- operations ------------------------------------------------------------------------

    private (string? AccessToken, string? RefreshToken) Load()
    {
        if (_memoryOnly)
        {
            return _memory;
        }

        int status;
        byte[]? value;
        try
        {
            status = _keychain.Read(Service, Account, out value);

            if (status == KeychainStatus.ItemNotFound)
            {
                // No item means no login. The memory copy is reset so an older login is not
                // returned.
                return _memory = Empty;
            }

            if (status != KeychainStatus.Success)
            {
                // Any other status moves the store to memory and returns whatever was last known
                // there.
                SwitchToMemory("read", status);
                return _memory;
            }

            try
            {
                if (value is null || value.Length == 0)
                {
                    return _memory = Empty;
                }

                if (TryParse(value, out var tokens))
                {
                    return _memory = tokens;
                }
            }
            finally
            {
                if (value is not null)
                {
                    // The raw value holds both tokens, so it is zeroed on every path, including a
                    // parse failure.
                    CryptographicOperations.ZeroMemory(value);
                }
            }

            // Someone else's item under our account, or a value from a format nothing here writes.
            if (_reported.Add("read:unreadable"))
            {
                Log(_logger, LogLevel.Warning, CommonStrings.Com_KeychainItemUnreadable);
            }

            // Best effort, and only under this installation's own account.
            Delete();
            return _memory = Empty;
        }
        catch (Exception ex)
        {
            SwitchToMemory("read", ex);
            return _memory;
        }
    }

    /// <summary>Returns whether the login is now in the keychain.</summary>
    private bool Save((string AccessToken, string RefreshToken) tokens)
    {
        // Set before anything else, so the login stays available for this session even when the
        // keychain save fails.
        _memory = tokens;

        if (_memoryOnly)
        {
            return false;
        }

        byte[]? value = null;
        var operation = "update";

        try
        {
            value = Serialize(tokens);
            if (value.Length > MaxValueBytes)
            {
                // Never expected for a login this app issues; rather than split or drop either
                // half, keep the whole login active for this session.
                _memoryOnly = true;
                if (_reported.Add("save:too-large"))
                {
                    Log(_logger, LogLevel.Warning, CommonStrings.Com_KeychainLoginTooLarge, value.Length, MaxValueBytes);
                }

                return false;
            }

            // Update first: nearly every save after the first lands here.
            int status = _keychain.Update(Service, Account, value);
            // Add is tried only when update found no item.
            if (status == KeychainStatus.ItemNotFound)
            {
                operation = "add";
                status = _keychain.Add(Service, Account, Label, value);
                // If add reports a duplicate, the update is tried once more; a second failure
                // moves the store to memory.
                if (status == KeychainStatus.DuplicateItem)
                {
                    // Another writer won the race between Update and Add.
                    operation = "update";
                    status = _keychain.Update(Service, Account, value);
                }
            }

            if (status == KeychainStatus.Success)
            {
                return true;
            }

            // The operation names the call that last failed, so the log says whether add or update
            // was refused.
            SwitchToMemory(operation, status);
            return false;
        }
        catch (Exception ex)
        {
            SwitchToMemory(operation, ex);
            return false;
        }
        finally
        {
            if (value is not null)
            {
                CryptographicOperations.ZeroMemory(value);
            }
        }
    }

    /// <summary>
    /// Removes the saved login: the keychain item and the copy kept from an earlier read, so a
    /// logged out client does not sign the user back in on the next launch without asking.
    /// </summary>
    private RemovalResult RemoveSaved()
    {
        _memory = Empty;

        // After the switch to memory, only the first removal reaches the keychain; later ones
        // return its result unchanged.
        if (_memoryOnly && _memoryOnlyRemoval is { } remembered)
        {
            return remembered;
        }

        RemovalResult result = Delete();
        if (_memoryOnly)
        {
            _memoryOnlyRemoval = result;
        }

        return result;
    }

    /// <remarks>
    /// Removes only the item under this installation's own account, so an update or sign-out never
    /// deletes another installation's login.
    /// </remarks>
    private RemovalResult Delete()
    {
        var operation = "delete";
        try
        {
            int status = _keychain.Delete(Service, Account);
            // An item that is already missing counts as removed, so removal is idempotent.
            if (status is KeychainStatus.ItemNotFound or KeychainStatus.Success)
            {
                return RemovalResult.Done;
            }

            // For this status only, the value is overwritten with zero bytes instead. Load treats
            // an empty value as no login.
            if (status == -25244)
            {
                // The item may not be deleted by this process: overwrite its value with nothing
                // instead, so no login stays behind.
                if (_reported.Add("delete:-25244"))
                {
                    Log(_logger, LogLevel.Information, CommonStrings.Com_KeychainDeleteRefused, status, Describe(status));
                }

                operation = "update";
                status = _keychain.Update(Service, Account, []);
                // Any other status, or a failed overwrite, falls through to the failure path and
                // switches the store to memory.
                if (status is KeychainStatus.ItemNotFound or KeychainStatus.Success)
                {
                    return RemovalResult.Done;
                }
            }

            string? description = Describe(status);
            SwitchToMemory(operation, status, description);
            // The status is described once and reused for both the log line and the exception.
            return new RemovalResult(false, new KeychainStatusException(OperationText(operation), status, description));
        }
        catch (Exception ex)
        {
            SwitchToMemory(operation, ex);
            return new RemovalResult(false, ex);
        }
    }

    private readonly record struct RemovalResult(bool Removed, Exception? Error)
    {
        public static RemovalResult Done => new(true, null);
    }

    private void SwitchToMemory(string operation, int status, string? description = null)
    {
        _memoryOnly = true;

        // One line per operation and status for the whole run: a keychain that rejects once is
        // usually rejecting every call, and one line per call would bury the log.
        if (_reported.Add(operation + ":" + status))
        {
            Log(_logger, LogLevel.Warning, CommonStrings.Com_KeychainCallFailedStatus, OperationText(operation), status, description ?? Describe(status));
        }
    }

    private void SwitchToMemory(string operation, Exception error)
    {
        _memoryOnly = true;
        // Keyed by the exception's full type name, so different messages from the same type log
        // only once.
        if (_reported.Add(operation + ":" + error.GetType().FullName))
        {
            Log(_logger, LogLevel.Warning, CommonStrings.Com_KeychainCallFailedError, OperationText(operation), error.GetType().Name, error.Message);
        }
    }

    private string Describe(int status)
    {
        try
        {
            return _keychain.Describe(status);
        }
        catch (Exception)
        {
            return CommonStrings.Com_KeychainNoDescription;
        }
    }

    private static string OperationText(string operation)
        => operation switch
        {
            "read" => CommonStrings.Com_KeychainOperationRead,
            "add" => CommonStrings.Com_KeychainOperationAdd,
            "update" => CommonStrings.Com_KeychainOperationUpdate,
            _ => CommonStrings.Com_KeychainOperationDelete
        };

    private static void Log(ILogger? logger, LogLevel level, string text, params object[] args)
    {
        if (logger is null)
        {
            return;
        }

        try
        {
            // The text is formatted with the invariant culture before logging and then passed as
            // one argument, so braces inside the tokens or messages cannot be read as a template.
            logger.Log(level, "{Message}", string.Format(CultureInfo.InvariantCulture, text, args));
        }
        catch (Exception)
        {
            // Logging must never change what the keychain decides.
        }
    }

    // --- serialization ---------------------------------------------------------------------

    private static byte[] Serialize((string AccessToken, string RefreshToken) tokens)
    {
        var buffer = new ArrayBufferWriter<byte>(512);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", 1);
            writer.WriteString("AccessToken", tokens.AccessToken);
            writer.WriteString("RefreshToken", tokens.RefreshToken);
            writer.WriteEndObject();
        }

        var bytes = buffer.WrittenSpan.ToArray();
        // Clears the working buffer after copying it; the returned copy is zeroed by Save.
        buffer.Clear(); // the buffer still holds the token text
        return bytes;
    }

    private static bool TryParse(byte[] value, out (string AccessToken, string RefreshToken) tokens)
    {
        tokens = Empty;

        try
        {
            using var document = JsonDocument.Parse(value);
            JsonElement root = document.RootElement;
            // The "v" field is not checked. Any JSON object whose two halves are strings, null or
            // missing parses.
            if (root.ValueKind != JsonValueKind.Object
                || !TryGetString(root, "AccessToken", out var access)
                || !TryGetString(root, "RefreshToken", out var refresh))
            {
                return false;
            }

            tokens = (access, refresh);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = string.Empty;
        if (!root.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            // A missing or null property is not a failure. Only a value that is not a string makes
            // the whole parse fail.
            return true; // an absent or null half reads as empty
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString() ?? string.Empty;
        return true;
    }

    /// <summary>Hex of the first 16 bytes of the SHA-256 of <paramref name="text"/>.</summary>
    private static string Hash16(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 16);
}
