// Stand-in for the Supabase client library: only the members PELRELOR calls, written from
// PELRELOR's calls, not the vendor's code. The client holds just the sign-in (Gotrue) part.
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;

namespace Supabase;

/// <summary>
/// Options the app sets when it creates a <see cref="Client"/>.
/// </summary>
public class SupabaseOptions
{
    /// <summary>
    /// Kept for the caller's sake; this stand-in refreshes only when asked (the app's own session
    /// keeper does the timing).
    /// </summary>
    public bool AutoRefreshToken { get; set; }

    /// <summary>Kept for the caller's sake; this stand-in has no realtime channel.</summary>
    public bool AutoConnectRealtime { get; set; }
}

/// <summary>
/// A project client: the sign-in service at <c>{supabaseUrl}/auth/v1</c>, called with the
/// project's public key.
/// </summary>
public class Client
{
    /// <summary>The sign-in client of this project.</summary>
    public IGotrueClient<User, Session> Auth { get; }

    public Client(string supabaseUrl, string? supabaseKey, SupabaseOptions? options = null)
    {
        Auth = new Gotrue.Client(supabaseUrl.TrimEnd('/') + "/auth/v1", supabaseKey);
    }
}
