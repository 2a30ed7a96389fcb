/*
 * Contract for holding one access token and its UTC expiry, which are read separately and replaced
 * together.
 */
using System;

namespace Lantevel.Auth.Msal;

public interface IAccessTokenStore
{
    string? AccessToken { get; }
    DateTimeOffset? ExpiresAtUtc { get; }
    void Set(string accessToken, DateTimeOffset expiresAtUtc);
    void Clear();
}
