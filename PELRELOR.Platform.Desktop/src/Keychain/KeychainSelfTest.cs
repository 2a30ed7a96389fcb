using System.Runtime.Versioning;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using Microsoft.Extensions.Logging;

namespace PELRELOR.Platform.Desktop.Keychain;

/// <summary>
/// Proves the keychain works from this process before it is trusted with the login it will hold.
/// </summary>
/// <remarks>
/// Adds, reads, updates and deletes a throwaway item with prompts off. The outcome is written under
/// the desktop data directory as <c>selftest-keychain.txt</c>, or to standard error when that file
/// cannot be written.
/// </remarks>
public sealed class KeychainSelfTest
{
    /// <summary>Environment variable that turns the self-test on.</summary>
    public const string RequestVariable = "PELRELOR_SELFTEST_KEYCHAIN";

    /// <summary>File the outcome is written to under the desktop data directory.</summary>
    public const string ResultFileName = "selftest-keychain.txt";

    // Distinct from the login item (net.lantevel.pelrelor.login), so a self-test run can never touch a
    // saved login. The per-run account below keeps repeated runs from stepping on each other.
    internal const string Service = "net.lantevel.pelrelor.selftest";

    internal const string Label = "PELRELOR keychain self-test";

    private KeychainSelfTest()
    {
    }

    /// <summary>Whether the current process was asked to run the self-test.</summary>
    public static bool IsRequested() => IsRequested(Environment.GetEnvironmentVariable);

    internal static bool IsRequested(Func<string, string?> getEnvironmentVariable)
        => string.Equals(getEnvironmentVariable(RequestVariable), "1", StringComparison.Ordinal);

    /// <summary>Writes the outcome and returns the process exit code: 0 on pass, 1 on fail.</summary>
    [SupportedOSPlatform("macos")]
    public static int Run()
    {
        // Stays null if the constructor below throws, so Report then skips the file and logger and
        // writes the line to standard error.
        IStoragePaths? paths = null;
        (bool, string) result;

        try
        {
            paths = new DesktopStoragePaths();
            // Both the storage paths and the native keychain are built inside the try, so a load
            // or setup failure becomes a FAIL line and exit code 1 rather than an unhandled
            // exception.
            result = Run(new MacSecurityKeychain());
        }
        catch (Exception ex)
        {
            result = (false, "FAIL setup: " + ex.GetType().Name + ": " + ex.Message);
        }

        // Exit code 0 needs both a pass and a written result file; a pass reported only on
        // standard error still returns 1.
        return Report(paths, result.Item1, result.Item2) ? 0 : 1;
    }

    /// <summary>
    /// Returns (passed, one-line outcome) and never throws for a keychain failure. Every failure
    /// path ends with the signer description, so a FAIL line also says which identity ran.
    /// </summary>
    internal static (bool Passed, string Line) Run(IKeychainItems keychain)
    {
        ArgumentNullException.ThrowIfNull(keychain);

        string signerLine;
        try
        {
            // The signer is described before anything else and separately, so an unreadable
            // signature does not stop the keychain steps from running.
            signerLine = DescribeSigner(keychain.CurrentSigner());
        }
        catch (Exception ex)
        {
            signerLine = "unreadable (" + ex.GetType().Name + ")";
        }

        bool noPrompts;
        try
        {
            // Reading this property can itself fail when the native calls cannot load, which is
            // reported as a load failure.
            noPrompts = keychain.DisablesInteraction;
        }
        catch (Exception ex)
        {
            return (false, $"FAIL load: {ex.GetType().Name}: {ex.Message}; signer {signerLine}");
        }

        // Nothing is written unless prompts are off, so the self-test can never show a keychain
        // dialog.
        if (!noPrompts)
        {
            return (
                false,
                "FAIL interaction-off: SecKeychainSetUserInteractionAllowed is not available, so nothing was written; signer " + signerLine);
        }

        // A per-run account, so this cannot collide with a stale item left by an interrupted run or
        // a concurrently running copy of the build.
        string account = "selftest;run=" + Guid.NewGuid().ToString("N");
        // Two different values, so the read after update proves the update replaced the value
        // instead of leaving the first one.
        byte[] first = System.Text.Encoding.UTF8.GetBytes("PELRELOR keychain self-test value 1");
        byte[] second = System.Text.Encoding.UTF8.GetBytes("PELRELOR keychain self-test value 2");

        string? failure = null;
        // True only while the throwaway item may still exist in the keychain; the finally block
        // uses it to decide whether to clean up.
        var written = false;

        try
        {
            failure = Expect(keychain, "add", keychain.Add(Service, account, Label, first), 0);
            // Set only when add succeeded. A failed add leaves nothing to clean up.
            written = failure is null;
            // Each ??= step runs only while every earlier step has passed, so the first failing
            // step is the one reported.
            failure ??= ExpectValue(keychain, "read", account, first);
            failure ??= Expect(keychain, "update", keychain.Update(Service, account, second), 0);
            failure ??= ExpectValue(keychain, "read-after-update", account, second);
            failure ??= Expect(keychain, "delete", keychain.Delete(Service, account), 0);
            if (failure is null)
            {
                // The item is gone once delete succeeds, so cleanup is no longer needed even if
                // the last read fails.
                written = false;
            }

            // After a successful delete, the read must return exactly this status; a success or
            // any other status fails the step.
            failure ??= Expect(keychain, "read-after-delete", keychain.Read(Service, account, out _), -25300);
        }
        catch (Exception ex)
        {
            // Keeps an earlier step's failure if one was already recorded, so the first cause is
            // reported rather than a later exception.
            failure ??= ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            // Runs after a failure or exception between add and delete, so a failed run does not
            // leave its item behind.
            if (written)
            {
                int cleanup;
                try
                {
                    cleanup = keychain.Delete(Service, account);
                }
                catch (Exception)
                {
                    // int.MinValue is a sentinel, used so the line can tell a thrown exception
                    // apart from a returned OSStatus.
                    cleanup = int.MinValue;
                }

                // Appends the cleanup outcome to the failure already recorded, so the line shows
                // both the cause and whether the item was removed.
                failure += cleanup == int.MinValue
                    ? "; cleanup delete threw"
                    : "; cleanup delete: OSStatus " + cleanup;
            }
        }

        if (failure is not null)
        {
            return (false, "FAIL " + failure + "; signer " + signerLine);
        }

        return (true,
            "OK add, read, update, read, delete, read-after-delete with prompts off; signer " + signerLine);
    }

    /// <summary>
    /// Writes the one-line outcome to the data directory and, when possible, through the logger, then
    /// returns whether the self-test passed and its outcome was written. When the file cannot be
    /// written, the line goes to standard error instead, so the run still leaves something to read.
    /// </summary>
    internal static bool Report(IStoragePaths? paths, bool passed, string line)
    {
        var written = false;
        // Without paths there is no data directory and no logger configuration, so only standard
        // error is left.
        if (paths is not null)
        {
            try
            {
                Directory.CreateDirectory(paths.AppDataRoot);
                // Overwrites any earlier result, so the file always holds the latest run's single
                // line.
                File.WriteAllText(Path.Combine(paths.AppDataRoot, ResultFileName), line + "\n");
                written = true;
            }
            catch (Exception)
            {
                // Reported on standard error below.
            }

            // Also through the logger, when the log directory happens to be writable.
            try
            {
                // The logger is created and disposed just for this line, so the log is flushed
                // before the process exits.
                using var logging = new DesktopLoggerService(new AppConfiguration(paths));
                logging.CreateSystemLogger<KeychainSelfTest>().Log(
                    passed ? LogLevel.Information : LogLevel.Warning, "Keychain self-test: {Result}", line);
            }
            catch (Exception)
            {
                // Logging is not required for the declared outcome.
            }
        }

        // Standard error is the fallback only when the file was not written. A written file is the
        // declared outcome even if logging failed.
        if (!written)
        {
            try
            {
                Console.Error.WriteLine("Keychain self-test (" + ResultFileName + " not written): " + line);
            }
            catch (Exception)
            {
                // Nowhere left to report to.
            }
        }

        // A pass that could not be written still counts as failure, matching the exit code from
        // Run.
        return passed && written;
    }

    private static string? Expect(IKeychainItems keychain, string step, int status, int expected)
        => status == expected ? null : $"{step}: OSStatus {status} ({Describe(keychain, status)})";

    private static string? ExpectValue(IKeychainItems keychain, string step, string account, byte[] expected)
    {
        int status = keychain.Read(Service, account, out byte[]? actual);
        // Any status other than success is reported with its description, and the value comparison
        // is skipped.
        if (status != PELRELOR.Contracts.Errors.KeychainStatus.Success)
        {
            return $"{step}: OSStatus {status} ({Describe(keychain, status)})";
        }

        // The comparison is byte for byte. A null value counts as a mismatch, not an error.
        return actual is not null && actual.AsSpan().SequenceEqual(expected)
            ? null
            : step + ": the value read back is different";
    }

    /// <summary>
    /// A failing description must not hide the status it was asked to describe.
    /// </summary>
    private static string Describe(IKeychainItems keychain, int status)
    {
        try
        {
            return keychain.Describe(status);
        }
        catch (Exception)
        {
            return "no description";
        }
    }

    private static string DescribeSigner(CodeSignature? signer)
    {
        string who = signer is null
            ? "unreadable"
            : signer.Identifier is null
                ? "none (unsigned)"
                : string.IsNullOrEmpty(signer.TeamIdentifier)
                    ? signer.Identifier + " (no team: ad-hoc)"
                    : signer.Identifier + " (team " + signer.TeamIdentifier + ")";
        // The same test the token store applies in Create, so the line says where the saved login
        // will live for this signer.
        bool bound = signer is not null
                     && signer.Identifier == "net.lantevel.pelrelor"
                     && !string.IsNullOrEmpty(signer.DesignatedRequirement);
        return who + (bound ? ", the saved login uses the keychain" : ", the saved login stays in memory");
    }
}
