/*
 * Holds the settings MSALRefresh.Init needs. All four must be supplied when the object is created
 * and cannot change afterwards.
 */
namespace Lantevel.Auth.Msal;

public sealed class MsalConfig
{
    public required string ClientId { get; init; }
    public required string Authority { get; init; }
    public required string RedirectUri { get; init; }
    public required string[] Scopes { get; init; }
}
