/*
 * Keeps the current token and expiry in fields guarded by a reader-writer lock. Readers can
 * proceed together, while Set and Clear replace both values under one write lock.
 */
using System;
using System.Threading;

namespace Lantevel.Auth.Msal;

public sealed class InMemoryAccessTokenStore : IAccessTokenStore
{
    private string? _token;
    private DateTimeOffset? _exp;
    private readonly ReaderWriterLockSlim _lock = new();

    public string? AccessToken
    {
        get { _lock.EnterReadLock(); try { return _token; } finally { _lock.ExitReadLock(); } }
    }

    /// <summary>
    /// Each getter takes its own read lock, so reading AccessToken and then ExpiresAtUtc can return
    /// values from two different Set calls.
    /// </summary>
    public DateTimeOffset? ExpiresAtUtc
    {
        get { _lock.EnterReadLock(); try { return _exp; } finally { _lock.ExitReadLock(); } }
    }

    public void Set(string accessToken, DateTimeOffset expiresAtUtc)
    {
        _lock.EnterWriteLock(); try { _token = accessToken; _exp = expiresAtUtc; } finally { _lock.ExitWriteLock(); }
    }

    public void Clear()
    {
        _lock.EnterWriteLock(); try { _token = null; _exp = null; } finally { _lock.ExitWriteLock(); }
    }
}
