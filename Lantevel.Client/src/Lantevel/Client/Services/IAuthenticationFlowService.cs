/*
 * Declares the sign-in steps: fetch configuration by app name, start Google sign-in, exchange an
 * authorization code for a Session, then turn that Session into an app UserDto, which may be null.
 */
using Lantevel.Client.Models.Dtos;
using Lantevel.Client.Models.Responses;
using Supabase.Gotrue;

namespace Lantevel.Client.Services;

public interface IAuthenticationFlowService
{
    Task<ConfigureResponse> InitializeAsync(string appName = "");
    Task<ProviderAuthState> StartGoogleSignInAsync();
    Task<Session> CompleteSignInAsync(string authCode, ProviderAuthState providerState);
    Task<UserDto?> ProcessServerAuthAsync(Session session);

    event Action<ConfigureResponse> OnConfigurationCompleted;
}
