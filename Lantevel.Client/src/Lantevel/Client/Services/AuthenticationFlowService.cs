/*
 * Drives sign-in end to end. InitializeAsync fetches server configuration and builds the Supabase
 * client from it. StartGoogleSignInAsync then begins a Google OAuth flow with that client, and
 * CompleteSignInAsync trades the returned code plus the stored PKCE verifier for a Supabase
 * session. Finally ProcessServerAuthAsync turns that session into the app's own user. The steps
 * depend on each other in that order. The last step writes the identity into the shared AppData,
 * registers it with the server, signs in, and leaves the result in AppData.LoginUser.
 */
using Lantevel.Client.Api;
using Lantevel.Client.Auth;
using Lantevel.Client.Models.Responses;
using Supabase.Gotrue;

namespace Lantevel.Client.Services;

/// <summary>
/// 인증 플로우를 처리하는 서비스 구현
/// </summary>
public class AuthenticationFlowService : IAuthenticationFlowService
{
    private readonly IConfigurationService _configService;
    private readonly ISupabaseClientService _supabaseService;
    private readonly ICommonApiService _commonApi;
    private readonly IProjectApiService _projectApi;
    private readonly AppData _appData;

    /// <summary>
    /// Raised only after the configuration has been fetched and Supabase initialization has been
    /// awaited, so handlers receive the same configuration InitializeAsync returns.
    /// </summary>
    public event Action<ConfigureResponse>? OnConfigurationCompleted;

    public AuthenticationFlowService(
        IConfigurationService configService,
        ISupabaseClientService supabaseService,
        ICommonApiService commonApi,
        IProjectApiService projectApi,
        AppData appData)
    {
        _configService = configService;
        _supabaseService = supabaseService;
        _commonApi = commonApi;
        _projectApi = projectApi;
        _appData = appData;
    }

    /// <summary>
    /// 서버 설정을 가져오고 Supabase 클라이언트 초기화
    /// </summary>
    public async Task<ConfigureResponse> InitializeAsync(string appName = "")
    {
        var config = await _configService.GetConfigurationAsync(appName);
        await _supabaseService.InitializeAsync(config);
        OnConfigurationCompleted?.Invoke(config);
        return config;
    }

    /// <summary>
    /// Google 로그인 시작
    /// </summary>
    public async Task<ProviderAuthState> StartGoogleSignInAsync()
    {
        // Fails fast when InitializeAsync has not run, because both the client and
        // CurrentConfiguration, read with ! below, come from that step.
        if (!_supabaseService.IsInitialized)
            throw new InvalidOperationException("Supabase client가 초기화되지 않았습니다.");

        var config = _configService.CurrentConfiguration!;

        var state = await SupabaseAuthHelper.TryGoogleSignInAsync(
            _supabaseService.Client!,
            config.RedirectUri);

        // A null state from the helper means the flow could not start; turning it into an
        // exception means callers get either a usable state or an error, never null.
        if (state == null)
            throw new InvalidOperationException("Google Sign-In을 시작할 수 없습니다.");
        return state;
    }

    /// <summary>
    /// 인증 완료 처리
    /// </summary>
    public Task<Session> CompleteSignInAsync(
        string authCode,
        ProviderAuthState providerState)
    {
        // The PKCEVerifier must come from the state returned by StartGoogleSignInAsync for the
        // same attempt, since the code exchange is paired with that verifier.
        return SupabaseAuthHelper.ExchangeCodeForSessionAsync(
            _supabaseService.Client!,
            providerState.PKCEVerifier,
            authCode);
    }

    /// <summary>
    /// 로그인 진행
    /// </summary>
    public async Task<UserDto?> ProcessServerAuthAsync(Session session)
    {
        var identities = session.User?.Identities;

        // 가장 최근 로그인된 정보 기준 Provider + UserId 가져오기
        var lastUsedIdentity = identities?.Count > 1 ? identities.OrderByDescending(i => i.LastSignInAt).FirstOrDefault() : identities?.FirstOrDefault();

        // With no identity the provider falls back to "email"; the value is lower-cased here
        // because SetOAuthInfo stores it unchanged.
        var provider = (lastUsedIdentity?.Provider ?? "email").ToLowerInvariant();
        var providerUserId = lastUsedIdentity?.Id ?? session.User?.Id ?? string.Empty;

        // user_metadata 구조에 따라 provider에 맞게 UserName, PictureUrl 추출
        var userMeta = session.User?.UserMetadata ?? new Dictionary<string, object>();

        // Returns the value of the first listed key that exists and is not blank, else an empty
        // string, so missing or empty metadata never throws.
        string UserMeta(params string[] keys)
        {
            foreach (var k in keys)
                if (userMeta.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v?.ToString()))
                    return v!.ToString()!;
            return string.Empty;
        }

        string FirstNonEmpty(params string[] values) => values.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? string.Empty;

        // Keys are tried in order and blanks skipped; for metadata {full_name: "", name: "x"} the
        // result is "x". Because "User" is passed last, userName is never empty, while pictureUrl
        // below can be.
        var userName = FirstNonEmpty(
            UserMeta("full_name"),
            UserMeta("name"),
            UserMeta("user_name"),
            UserMeta("nickname"),
            "User"
        );

        var pictureUrl = FirstNonEmpty(
            UserMeta("picture"),
            UserMeta("avatar_url")
        );

        var email = session.User?.Email ?? string.Empty;

        // AppData OAuth 정보 저장
        _appData.SetOAuthInfo(
            provider: provider,
            providerUserId: providerUserId,
            serviceName: "supabase",
            serviceUserId: session.User?.Id ?? string.Empty,
            userName: userName,
            email: email,
            profileUrl: pictureUrl,
            accessToken: session.AccessToken,
            locale: System.Globalization.CultureInfo.CurrentUICulture.Name);

        // 서버 SignUp 후 SignIn
        await _commonApi.SignUpAsync(_appData.OAuthInfo);

        // Sign-up is awaited first and its result is not used; sign-in then sends the same
        // OAuthInfo, and the user it returns is what AppData.LoginUser and the caller receive.
        var user = await _projectApi.SignInAsync(_appData.OAuthInfo);

        _appData.LoginUser = user;

        return user;
    }
}
