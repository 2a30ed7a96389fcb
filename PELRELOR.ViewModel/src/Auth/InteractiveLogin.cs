/*
 * Handle for one interactive login held by LoginSessionKeeper; internal properties carry per-login
 * state, and disposal ends it with the keeper.
 */
namespace PELRELOR.ViewModel.Auth;

public sealed class InteractiveLogin : IDisposable
{
    private readonly LoginSessionKeeper _owner;
    private int _disposed;

    internal InteractiveLogin(LoginSessionKeeper owner)
    {
        _owner = owner;
    }

    public bool IsSuperseded => _owner.IsSuperseded(this);
    internal bool Superseded { get; set; }
    internal Uri? CallbackUri { get; set; }
    internal bool CancelSent { get; set; }
    internal Task<bool>? BrowserLoginEnded { get; set; }

    public void Dispose()
    {
        // The atomic exchange makes End run at most once, even when Dispose is called
        // concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _owner.End(this);
    }
}
