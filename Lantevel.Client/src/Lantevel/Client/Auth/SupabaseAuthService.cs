/*
 * Signs users in through Supabase OAuth with PKCE on the desktop. It binds an HttpListener on a
 * random loopback port, opens the provider URL in the default browser, waits for the redirect
 * carrying the authorization code, and exchanges that code for a Session. InitializeAsync must run
 * before an interactive login, because it fetches the configuration through
 * IAuthenticationFlowService and picks up the Supabase client the other methods use;
 * SilentLoginAsync runs it on demand. Successful interactive and silent logins both pass through
 * FinalizeLoginAsync, which gets the app user, stores CurrentUser and AccessToken, and raises
 * LoginCompleted. Login, refresh and silent login report failures as LoginResult objects with
 * Success set to false.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Web;
using Lantevel.Client.Extensions;
using Lantevel.Client.Models.Responses;
using Lantevel.Client.Services;
using Supabase.Gotrue;
using Constants = Supabase.Gotrue.Constants;

namespace Lantevel.Client.Auth;

/// <summary>
/// Supabase PKCE login service.
/// </summary>
public class SupabaseAuthService : IAuthenticationService
{
    /// <summary>
    /// Set by FinalizeLoginAsync and cleared by LogoutAsync; RefreshTokenAsync reports it
    /// unchanged.
    /// </summary>
    public UserDto? CurrentUser { get; private set; }
    /// <summary>
    /// Starts empty and returns to empty after logout; a successful refresh replaces it with the
    /// new token.
    /// </summary>
    public string AccessToken { get; private set; } = string.Empty;
    
    public event EventHandler<AuthenticationEventArgs>? LoginCompleted;
    public event EventHandler? LogoutCompleted;

    /// <summary>
    /// Supplies AppName and LoginUser, receives the configuration in InitializeAsync, and is
    /// cleared on logout.
    /// </summary>
    private readonly AppData _appData;
    private readonly IAuthenticationFlowService _authFlowService;
    private readonly ISupabaseClientService _supabaseClientService;
    /// <summary>
    /// Redirect URI of the listener bound for the current login, overwritten at the start of each
    /// LoginAsync.
    /// </summary>
    private string _redirectUri = string.Empty;

    // Supabase 기본 callback path. 포트만 매 로그인마다 바뀐다.
    private const string CallbackPath = "/lantevel-oauth/callback/";
    /// <summary>
    /// How long the listener waits for the browser redirect before it is stopped and the login
    /// fails.
    /// </summary>
    private const int CallbackTimeoutSeconds = 120;

    // 呼叫埠隨機化池：49152~65535(IANA 私有/動態範圍)。
    private const int RandomPortMin = 49152;
    /// <summary>
    /// Inclusive upper bound: the draw adds one because RandomNumberGenerator.GetInt32 excludes its
    /// upper limit.
    /// </summary>
    private const int RandomPortMaxInclusive = 65535;
    /// <summary>
    /// Number of distinct ports tried before giving up. This is far fewer than the 16384 ports in
    /// the pool, so the redraw loop always finds an untried port.
    /// </summary>
    private const int RandomPortAttempts = 20;

    /// <summary>
    /// Null until InitializeAsync runs; code that dereferences it with ! depends on that call
    /// having happened.
    /// </summary>
    private Supabase.Client? _client;

    public SupabaseAuthService(
        AppData appData,
        IAuthenticationFlowService authFlowService,
        ISupabaseClientService supabaseClientService,
        LantevelClientOptions options)
    {
        _appData = appData;
        _authFlowService = authFlowService;
        _supabaseClientService = supabaseClientService;
    }

    /// <summary>
    /// Supabase 초기화 (Config 서버에서 설정 조회)
    /// </summary>
    public async Task InitializeAsync()
    {
        // Configuration fetched via AuthenticationFlowService
        var config = await _authFlowService.InitializeAsync(_appData.AppName)
            .ConfigureAwait(false);

        // Client was initialized via SupabaseClientService
        _client = _supabaseClientService.Client;
        
        // If the flow service throws, neither _client nor the stored configuration changes.
        _appData.ConfigureResponse = config;
    }

    /// <summary>
    /// OAuth PKCE 로그인 (Google)
    /// </summary>
    public async Task<LoginResult> LoginAsync(
        Constants.Provider authProvider = Constants.Provider.Google)
    {
        HttpListener? listener = null;
        try
        {
            // The port is bound first so the redirect URI is known before Supabase is asked for
            // the provider URL.
            var (boundListener, boundRedirectUri, _) = BindFirstAvailableListener();
            listener = boundListener;
            _redirectUri = boundRedirectUri;

            // Each named helper, and the default branch for any other provider, runs the same PKCE
            // flow; only the provider value differs.
            Session? session = authProvider switch
            {
                Constants.Provider.Apple => await LoginWithAppleAsync(listener, _redirectUri).ConfigureAwait(false),
                Constants.Provider.Azure => await LoginWithAzureAsync(listener, _redirectUri).ConfigureAwait(false),
                Constants.Provider.Facebook => await LoginWithFacebookAsync(listener, _redirectUri).ConfigureAwait(false),
                Constants.Provider.Github => await LoginWithGithubAsync(listener, _redirectUri).ConfigureAwait(false),
                Constants.Provider.Google => await LoginWithGoogleAsync(listener, _redirectUri).ConfigureAwait(false),
                _ => await LoginWithGenericAsync(authProvider, listener, _redirectUri).ConfigureAwait(false)
            };

            // By this point WaitForOAuthCallbackAsync has already stopped and closed the listener.
            // A failure before this line leaves it set, so finally closes it.
            listener = null; // Prevent double dispose in finally
            // A failure in the server step is caught below, so LoginCompleted then fires with
            // Success false even though a Supabase session exists.
            await FinalizeLoginAsync(session!).ConfigureAwait(false);

            // Tokens come from the Supabase session, while AppUser is read from AppData rather
            // than from CurrentUser.
            return new LoginResult
            {
                Success = true,
                AccessToken = session!.AccessToken!,
                RefreshToken = session.RefreshToken!,
                TokenType = session.TokenType!,
                ExpiresAtUtc = session.ExpiresAt(),
                ExpiresInSeconds = session.ExpiresIn,
                Provider = GetCurrentProvider(session),
                SupabaseUserId = session.User?.Id ?? string.Empty,
                Email = session.User?.Email ?? string.Empty,
                ProviderAccessToken = session.ProviderToken,
                ProviderRefreshToken = session.ProviderRefreshToken,
                AppUser = _appData.LoginUser
            };
        }
        catch (HttpListenerException ex)
        {
            // Only an HttpListenerException that reaches here gets the port message. Running out
            // of ports in BindFirstAvailableListener throws InvalidOperationException, which is
            // handled by the general branch instead.
            var failMsg = $"Failed to bind callback port. {ex.Message}";
            // LoginCompleted also fires on failure, so subscribers must check Success.
            LoginCompleted?.Invoke(this, new AuthenticationEventArgs
            {
                Success = false,
                Exception = ex,
                ErrorMessage = failMsg
            });
            return new LoginResult { Success = false, Exception = ex, ErrorMessage = failMsg };
        }
        catch (Exception ex)
        {
            // Covers every other failure, including a null client when InitializeAsync was not
            // called, the callback timeout, OAuth errors and running out of ports.
            var failMsg = $"Login failed: {ex.Message}";
            LoginCompleted?.Invoke(this, new AuthenticationEventArgs
            {
                Success = false,
                Exception = ex,
                ErrorMessage = failMsg
            });
            return new LoginResult { Success = false, Exception = ex, ErrorMessage = failMsg };
        }
        finally
        {
            // Ensure listener is closed if not already handled (exception path)
            try { listener?.Stop(); } catch { }
            // Both calls swallow exceptions, because the callback handler may already have stopped
            // and closed this listener.
            try { listener?.Close(); } catch { }
        }
    }

    /// <summary>
    /// 로그아웃
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            // Supabase SignOut
            if (_client?.Auth != null)
            {
                await _client.Auth.SignOut().ConfigureAwait(false);
            }
        }
        catch
        {
            // Supabase signout 실패해도 로컬 상태 초기화는 진행
        }
        finally
        {
            // Runs whether SignOut succeeded, threw or was skipped for lack of a client, so the
            // service ends signed out locally.
            AccessToken = string.Empty;
            CurrentUser = null;
            _appData.ClearAuth();

            LogoutCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Token Refresh
    /// </summary>
    public async Task<LoginResult> RefreshTokenAsync()
    {
        try
        {
            // Without a current session there is nothing to refresh; this also covers
            // InitializeAsync never having run.
            if (_client?.Auth?.CurrentSession == null)
            {
                return new LoginResult
                {
                    Success = false,
                    ErrorMessage = "No active session to refresh"
                };
            }

            // Refreshes the session Supabase already holds rather than tokens supplied by the
            // caller.
            var session = await _client.Auth.RefreshSession().ConfigureAwait(false);
            if (session != null)
            {
                // Only AccessToken is updated: CurrentUser stays as it is, no server step runs and
                // LoginCompleted is not raised.
                AccessToken = session.AccessToken!;
                return new LoginResult
                {
                    Success = true,
                    AccessToken = session.AccessToken!,
                    RefreshToken = session.RefreshToken!,
                    TokenType = session.TokenType!,
                    ExpiresAtUtc = session.ExpiresAt(),
                    ExpiresInSeconds = session.ExpiresIn,
                    Provider = GetCurrentProvider(session),
                    SupabaseUserId = session.User?.Id ?? string.Empty,
                    Email = session.User?.Email ?? string.Empty,
                    AppUser = CurrentUser
                };
            }

            return new LoginResult
            {
                Success = false,
                ErrorMessage = "Failed to refresh session"
            };
        }
        catch (Exception ex)
        {
            // Only the message is kept; Exception is left unset here, unlike the LoginAsync
            // failure results.
            return new LoginResult
            {
                Success = false,
                ErrorMessage = $"Refresh failed: {ex.Message}"
            };
        }
    }



    #region Platform-Specific Login Implementations
    /// <summary>
    /// Each provider helper forwards to RunPkceOAuthAsync with its own provider value.
    /// </summary>
    private Task<Session> LoginWithGoogleAsync(HttpListener listener, string redirectUri) => RunPkceOAuthAsync(Constants.Provider.Google, listener, redirectUri);

    private Task<Session> LoginWithAppleAsync(HttpListener listener, string redirectUri) => RunPkceOAuthAsync(Constants.Provider.Apple, listener, redirectUri);

    private Task<Session> LoginWithFacebookAsync(HttpListener listener, string redirectUri) => RunPkceOAuthAsync(Constants.Provider.Facebook, listener, redirectUri);

    private Task<Session> LoginWithAzureAsync(HttpListener listener, string redirectUri) => RunPkceOAuthAsync(Constants.Provider.Azure, listener, redirectUri);

    private Task<Session> LoginWithGithubAsync(HttpListener listener, string redirectUri) => RunPkceOAuthAsync(Constants.Provider.Github, listener, redirectUri);

    private Task<Session> LoginWithGenericAsync(Constants.Provider provider, HttpListener listener, string redirectUri) => RunPkceOAuthAsync(provider, listener, redirectUri);

    /// <summary>
    /// Common PKCE OAuth flow (Supabase SignIn + open browser + callback)
    /// </summary>
    private async Task<Session> RunPkceOAuthAsync(Constants.Provider provider, HttpListener listener, string redirectUri)
    {
        // Returns a ProviderAuthState whose Uri is opened in the browser and which is later handed
        // to CompleteSignInAsync together with the code.
        var providerState = await _client!.Auth.SignIn(provider, new SignInOptions
        {
            FlowType = Constants.OAuthFlowType.PKCE,
            RedirectTo = redirectUri
        }).ConfigureAwait(false);

        // UseShellExecute makes the operating system open the URL in the default browser instead
        // of running it as a program.
        Process.Start(new ProcessStartInfo
        {
            FileName = providerState.Uri.ToString(),
            UseShellExecute = true
        });

        // The state value from the callback is discarded.
        var (code, _, error) = await WaitForOAuthCallbackAsync(
            listener, TimeSpan.FromSeconds(CallbackTimeoutSeconds)).ConfigureAwait(false);

        // An error takes precedence over a code, and a missing code also fails the login; both
        // exceptions reach LoginAsync's general catch.
        if (!string.IsNullOrEmpty(error))
            throw new Exception($"OAuth error: {error}");
        if (string.IsNullOrEmpty(code))
            throw new Exception("No authorization code received.");

        // The flow service exchanges the authorization code for the Supabase Session.
        return await _authFlowService.CompleteSignInAsync(code, providerState).ConfigureAwait(false);
    }

    // Callback port randomization
    /// <summary>
    /// Tries random ports from the pool and returns the first <see cref="HttpListener"/> that starts.
    /// A port already in use makes <see cref="HttpListener.Start"/> throw <see cref="HttpListenerException"/>,
    /// so the next port is tried.
    /// </summary>
    private (HttpListener listener, string redirectUri, int port) BindFirstAvailableListener()
    {
        // Remembers drawn ports so that one call never tries the same port twice.
        var tried = new HashSet<int>();
        for (var i = 0; i < RandomPortAttempts; i++)
        {
            int port;
            // Example: GetInt32(49152, 65536) yields a value from 49152 to 65535; if that port is
            // already in tried, another is drawn.
            do { port = RandomNumberGenerator.GetInt32(RandomPortMin, RandomPortMaxInclusive + 1); }
            while (!tried.Add(port)); // already tried: draw again

            // A loopback-only prefix; HttpListener requires the trailing slash that ends
            // CallbackPath.
            var candidate = $"http://127.0.0.1:{port}{CallbackPath}";
            var listener = new HttpListener();
            listener.Prefixes.Add(candidate);
            try
            {
                listener.Start();
                // From here the caller owns the started listener and must stop and close it.
                return (listener, candidate, port); // success: hand it to the login flow as-is
            }
            catch (HttpListenerException)
            {
                listener.Close(); // close the failed instance and try the next port
            }
        }
        // Reached only after 20 binds have failed; LoginAsync reports this through its general
        // catch.
        throw new InvalidOperationException(Properties.Resource.CallbackPortBindFailed);
    }

    /// <summary>
    /// Receives the OAuth callback (the browser's GET with the code) on the HttpListener.
    /// On timeout the listener is stopped; it is always stopped and closed afterwards.
    /// </summary>
    private static async Task<(string? code, string? state, string? error)> WaitForOAuthCallbackAsync(
        HttpListener listener, TimeSpan timeout)
    {
        // Cancels after the timeout. GetContextAsync takes no token, so the registration below
        // turns cancellation into stopping the listener.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            // Only the first request to the prefix is handled; the listener is closed afterwards.
            var getContextTask = listener.GetContextAsync();
            // Disposed when the method exits, so a late timeout cannot fire after the callback has
            // been handled.
            using var registration = cts.Token.Register(() =>
            {
                try { listener.Stop(); } catch { }
            });

            // After a timeout stop this await throws, and the catch returns the exception message
            // as the error.
            var context = await getContextTask.ConfigureAwait(false);
            // ParseQueryString accepts the leading question mark in Url.Query.
            var query = HttpUtility.ParseQueryString(context.Request.Url!.Query);
            var code = query["code"];
            var state = query["state"];
            // error takes precedence; error_description is used only when error is absent.
            var error = query["error"] ?? query["error_description"];

            // Result page shown in the browser
            var html = BuildResultHtml(success: error == null && !string.IsNullOrEmpty(code));
            var buffer = System.Text.Encoding.UTF8.GetBytes(html);
            context.Response.ContentType = "text/html; charset=utf-8";
            // The length is the UTF-8 byte count, not the character count, so non-ASCII resource
            // texts are sent in full.
            context.Response.ContentLength64 = buffer.Length;
            await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            // Closing the output stream ends the response, so the browser stops waiting.
            context.Response.OutputStream.Close();

            return (code, state, error);
        }
        catch (Exception ex)
        {
            // Any failure, including the timeout, becomes the error element, with code and state
            // null.
            return (null, null, ex.Message);
        }
        finally
        {
            // Also runs after a successful callback, so the caller gets the listener back already
            // stopped and closed.
            try { listener.Stop(); } catch { }
            try { listener.Close(); } catch { }
        }
    }

    /// <summary>
    /// Builds a fixed dark-themed page whose title and message are chosen from resources by
    /// success.
    /// </summary>
    private static string BuildResultHtml(bool success)
    {
        // Texts come from the resources and are HTML-encoded.
        var title = System.Net.WebUtility.HtmlEncode(success ? Properties.Resource.LoginResultSucceededTitle : Properties.Resource.LoginResultFailedTitle);
        var message = System.Net.WebUtility.HtmlEncode(success ? Properties.Resource.LoginResultSucceededMessage : Properties.Resource.LoginResultFailedMessage);
        return $"<html><head><meta charset='utf-8'><title>{title}</title></head>" +
               "<body style='background:#121212;color:#E0E0E0;font-family:Arial;display:flex;" +
               "align-items:center;justify-content:center;height:100vh;'>\r\n" +
               $"<div style='text-align:center;'>\r\n<h1>{title}</h1>\r\n<p>{message}</p>\r\n</div>\r\n</body></html>";
    }

    #endregion
    /// <summary>
    /// Silent login using Supabase API
    /// </summary>
    public async Task<LoginResult> SilentLoginAsync(string accessToken, string refreshToken)
    {
        // refreshToken is checked first, so when both tokens are blank the refresh-token message
        // is returned.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return new LoginResult
            {
                Success = false,
                ErrorMessage = "refreshToken이 비어 있습니다."
            };
        }

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new LoginResult
            {
                Success = false,
                ErrorMessage = "accessToken이 비어 있습니다."
            };
        }

        try
        {
            // Lets a silent login succeed even when InitializeAsync was never called.
            if (_client == null)
            {
                await InitializeAsync().ConfigureAwait(false);
            }

            // Restores the session from the given tokens; a null session or an empty access token
            // counts as failure.
            var session = await _client!.Auth.SetSession(accessToken, refreshToken, true).ConfigureAwait(false);
            if (session == null || string.IsNullOrEmpty(session.AccessToken))
            {
                return new LoginResult
                {
                    Success = false,
                    ErrorMessage = "Silent login 실패: 세션을 복구할 수 없습니다."
                };
            }

            // Uses the same finalization as an interactive login, so LoginCompleted fires here on
            // success too.
            await FinalizeLoginAsync(session).ConfigureAwait(false);

            return new LoginResult
            {
                Success = true,
                AccessToken = session.AccessToken,
                RefreshToken = session.RefreshToken,
                TokenType = session.TokenType,
                ExpiresAtUtc = session.ExpiresAt(),
                ExpiresInSeconds = session.ExpiresIn,
                Provider = GetCurrentProvider(session),
                SupabaseUserId = session.User?.Id ?? string.Empty,
                Email = session.User?.Email ?? string.Empty,
                ProviderAccessToken = session.ProviderToken,
                ProviderRefreshToken = session.ProviderRefreshToken,
                AppUser = _appData.LoginUser
            };
        }
        catch (Exception ex)
        {
            // Also catches initialization failures, because InitializeAsync is awaited inside the
            // try.
            return new LoginResult
            {
                Success = false,
                ErrorMessage = $"Silent login 실패: {ex.Message}"
            };
        }
    }

    #region Common Logic
    /// <summary>
    /// 서버 AuthMiddleware를 통한 사용자 저장 및 인증 처리
    /// </summary>
    private async Task<AuthenticationEventArgs> FinalizeLoginAsync(Session session, bool raiseEvent = true)
    {
        // The returned user may be null; it is stored as is and reported in the event.
        var user = await _authFlowService.ProcessServerAuthAsync(session)
            .ConfigureAwait(false);
            
        CurrentUser = user;
        AccessToken = session.AccessToken!;
        
        var result = new AuthenticationEventArgs
        {
            Success = true,
            User = CurrentUser
        };

        // Both callers use the default, so every successful finalization raises the event.
        if (raiseEvent)
        {
            LoginCompleted?.Invoke(this, result);
        }

        return result;
    }

    /// <summary>
    /// Returns the provider of the active identity in Session.User.Identities.
    /// </summary>
    private static string GetCurrentProvider(Session session)
    {
        // The method returns "email" when the session has no user or no identities.
        var identities = session.User?.Identities;
        if (identities == null || identities.Count == 0)
            return "email";

        // Use the most recently signed-in identity if there are multiple providers
        var lastIdentity = identities.Count <= 1
            ? identities.FirstOrDefault()
            : identities.OrderByDescending(i => i.LastSignInAt).FirstOrDefault();

        // Example: with a google identity signed in earlier and a github identity signed in later,
        // the result is "github". A null Provider also falls back to "email".
        return lastIdentity?.Provider ?? "email";
    }
    #endregion
}
