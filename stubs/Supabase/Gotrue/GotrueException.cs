// Stand-in for the Supabase Gotrue library: the error a refused call raises, written from
// PELRELOR's calls, not the vendor's code.
namespace Supabase.Gotrue.Exceptions;

/// <summary>
/// The sign-in service refused a call. The message is the service's error body, so its error
/// code (e.g. refresh_token_already_used) can be read from it.
/// </summary>
public class GotrueException : Exception
{
    public GotrueException(string? message, int statusCode) : base(message) => StatusCode = statusCode;

    /// <summary>HTTP status of the refusal.</summary>
    public int StatusCode { get; }
}
