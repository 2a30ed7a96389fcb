// Stand-in for the Supabase Gotrue library: the enumerations PELRELOR names, written from
// PELRELOR's calls, not the vendor's code.
namespace Supabase.Gotrue.Constants;

/// <summary>Sign-in providers; the lower-case name is what the authorize route takes.</summary>
public enum Provider
{
    Apple,
    Azure,
    Facebook,
    Github,
    Google,
}

/// <summary>OAuth flows the client can start; only PKCE is used.</summary>
public enum OAuthFlowType
{
    PKCE,
}

/// <summary>What a state-change listener is told.</summary>
public enum AuthState
{
    SignedIn,
    SignedOut,
    TokenRefreshed,
}

/// <summary>Which sessions a sign-out ends on the server.</summary>
public enum SignOutScope
{
    Global,
    Local,
}
