/*
 * Value types for working with a remote SSH server: an endpoint identity, a pinned host key
 * checked against keys the server presents, snapshots of SFTP listings and command results, and a
 * password-only authentication choice.
 */
using System.Security.Cryptography;

namespace PELRELOR.Contracts.Remote;

/// <summary>
/// 원격 서버의 완전한 식별자.
/// </summary>
public sealed record SshEndpoint(string Host, int Port, string UserName);

public sealed class SshHostKeyPin
{
    private readonly byte[] _hostKey;

    public SshEndpoint Endpoint { get; }
    public string Algorithm { get; }
    public string Sha256Fingerprint { get; }

    public SshHostKeyPin(SshEndpoint endpoint, string algorithm, ReadOnlySpan<byte> hostKey)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(algorithm);

        // OpenSSH의 host public key 파일은 크기 제한을 명시한다. 이 길이는
        // 512비트 ECDSA/FIDO 키 등 실제 서버 키 형식을 수용하는 넉넉한 상한이다.
        if (hostKey.IsEmpty || hostKey.Length > 16384)
            throw new ArgumentOutOfRangeException(nameof(hostKey));

        Endpoint = endpoint;
        Algorithm = algorithm;
        // ToArray copies the key, so later changes to the caller's buffer cannot alter the pin.
        _hostKey = hostKey.ToArray();
        // OpenSSH-style fingerprint: the 32-byte SHA-256 digest is 44 Base64 characters ending in
        // one '=', which is trimmed to leave 43 after the prefix.
        Sha256Fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(_hostKey)).TrimEnd('=');
    }

    /// <summary>
    /// The endpoint uses record value equality over host, port and user, and the algorithm is
    /// compared case-sensitively. The key bytes are compared in time that does not depend on where
    /// they differ.
    /// </summary>
    public bool Matches(SshEndpoint endpoint, string algorithm, ReadOnlySpan<byte> hostKey)
        => Endpoint == endpoint
           && string.Equals(Algorithm, algorithm, StringComparison.Ordinal)
           && _hostKey.Length == hostKey.Length
           && CryptographicOperations.FixedTimeEquals(_hostKey, hostKey);
}

public sealed record SftpEntrySnapshot(
    string Name,
    string FullPath,
    bool IsDirectory,
    bool IsSymbolicLink,
    long Length,
    DateTime LastWriteTimeUtc);

public sealed record SftpDirectorySnapshot(
    string Path,
    IReadOnlyList<SftpEntrySnapshot> Entries,
    bool WasTruncated);

public sealed record SshCommandSnapshot(
    string StandardOutput,
    string StandardError,
    int? ExitStatus,
    string? ExitSignal);

public sealed class SshExplicitAuthentication
{
    public string? Password { get; }

    private SshExplicitAuthentication(string? password)
    {
        Password = password;
    }

    public static SshExplicitAuthentication WithPassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        return new SshExplicitAuthentication(password);
    }

    /// <summary>
    /// Returns fixed text, so ToString output never contains the password.
    /// </summary>
    public override string ToString() => "Explicit password authentication";
}
