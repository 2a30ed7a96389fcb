namespace Lantevel.Http;

/// <summary>
/// Hands out the bearer token that authorizes calls to the server.
/// </summary>
public interface ITokenService
{
    /// <summary>
    /// The current access token; empty when no one is signed in.
    /// </summary>
    Task<string> GetAccessTokenAsync();
}
