/*
 * Holds one licensee and key pair, taken from environment variables or else from an embedded
 * license, and uses it both to register the license and to blank those values out of diagnostic
 * text. Register and Redact read the same readonly fields, so redaction matches exactly what
 * registration received, including inside a license error message.
 */
using System;
using System.Linq;
using System.Text;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Captures one Actipro registration source and its exact literal values before
/// UI configuration can throw with those values included in its diagnostic.
/// </summary>
internal sealed class ActiproLicenseDiagnosticSnapshot
{
    private readonly string? _licensee;
    private readonly string? _licenseKey;
    private readonly string[] _redactions;

    internal ActiproLicenseDiagnosticSnapshot(string? licensee, string? licenseKey)
    {
        _licensee = licensee;
        _licenseKey = licenseKey;

        // The shortened form of a long key is redacted as well.
        string? keyPrefix = licenseKey?.Length > 20
            ? licenseKey[..17] + "..."
            : null;
        // Blank values are dropped and duplicates merged, then the list is sorted longest first so
        // Redact prefers the full key over its prefix form; a 30-character key yields the key
        // itself and its first 17 characters followed by three dots.
        _redactions = new[] { licensee, licenseKey, keyPrefix }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(value => value!.Length)
            .Cast<string>()
            .ToArray();
    }

    internal static ActiproLicenseDiagnosticSnapshot Capture(
        Func<string, string?> readEnvironment,
        Func<(string Licensee, string Key)?>? readEmbedded = null)
    {
        ArgumentNullException.ThrowIfNull(readEnvironment);

        string? licensee = readEnvironment("PELRELOR_ACTIPRO_AVALONIA_LICENSEE");
        string? licenseKey = readEnvironment("PELRELOR_ACTIPRO_AVALONIA_LICENSE_KEY");
        // The embedded license is consulted only when both variables are blank; if just one is set
        // there is no fallback, and Register later throws.
        if (string.IsNullOrWhiteSpace(licensee) &&
            string.IsNullOrWhiteSpace(licenseKey) &&
            readEmbedded?.Invoke() is { } embedded)
        {
            return new(embedded.Licensee, embedded.Key);
        }

        return new(licensee, licenseKey);
    }

    internal bool Register(Action<string, string> registerLicense)
    {
        ArgumentNullException.ThrowIfNull(registerLicense);
        if (string.IsNullOrWhiteSpace(_licensee) && string.IsNullOrWhiteSpace(_licenseKey))
            return false;

        if (string.IsNullOrWhiteSpace(_licensee) || string.IsNullOrWhiteSpace(_licenseKey))
            throw new InvalidOperationException("Actipro Avalonia 라이선스 이름과 키를 함께 설정해야 합니다.");

        try
        {
            registerLicense(_licensee, _licenseKey);
        }
        catch (Exception ex)
        {
            // Only the redacted message is kept; the original exception is not attached as an
            // inner exception.
            throw new InvalidOperationException("Actipro Avalonia 라이선스 등록에 실패했습니다. " + Redact(ex.Message));
        }

        return true;
    }

    internal string Redact(string diagnostic)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        if (_redactions.Length == 0 || diagnostic.Length == 0)
            return diagnostic;

        var redacted = new StringBuilder(diagnostic.Length);
        // Scans left to right: at each position the first listed value that starts there is
        // replaced by the marker and skipped whole, otherwise one character is copied. With key
        // K1, the text "x K1" becomes "x [redacted]".
        for (int index = 0; index < diagnostic.Length;)
        {
            string? match = null;
            foreach (string value in _redactions)
            {
                if (diagnostic.AsSpan(index).StartsWith(value, StringComparison.Ordinal))
                {
                    match = value;
                    break;
                }
            }

            if (match is null)
            {
                redacted.Append(diagnostic[index++]);
            }
            else
            {
                redacted.Append("[redacted]");
                index += match.Length;
            }
        }

        return redacted.ToString();
    }

    public override string ToString() => "Actipro license diagnostic snapshot";
}
