/*
 * Holds one access and refresh token pair in memory behind a lock, with task-returning methods
 * that complete synchronously. Null inputs are stored as empty strings. After Dispose, the get and
 * set calls throw while Remove still clears.
 */
#nullable enable
using System.Threading.Tasks;
using PELRELOR.Contracts;

namespace PELRELOR.Platform.Desktop;

public sealed class InMemoryTokenStore : ITokenStore, IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Both tokens start as empty strings, which is also their value after Remove or Dispose.
    /// </summary>
    private (string AccessToken, string RefreshToken) _tokens = (string.Empty, string.Empty);
    private bool _disposed;

    public Task SetAsync(string accessToken, string refreshToken)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _tokens = (accessToken ?? string.Empty, refreshToken ?? string.Empty);
        }

        return Task.CompletedTask;
    }

    public Task<(string AccessToken, string RefreshToken)> GetAsync()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The value tuple is copied while the lock is held, so a reader never pairs an access
            // token with a refresh token from a different SetAsync call.
            return Task.FromResult(_tokens);
        }
    }

    /// <summary>
    /// Unlike the get and set calls, this does not check _disposed, so it still works after
    /// Dispose.
    /// </summary>
    public void Remove()
    {
        lock (_gate)
        {
            _tokens = (string.Empty, string.Empty);
        }
    }

    public bool TryRemove(out System.Exception error)
    {
        Remove();
        error = null!;
        return true;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _tokens = (string.Empty, string.Empty);
            _disposed = true;
        }
    }
}
