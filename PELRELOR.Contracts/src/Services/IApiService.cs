/*
 * Refit interface for the backend HTTP API: Refit generates an implementation that turns each
 * method into a request with the attribute's verb and relative path, [Query] parameters into
 * query-string values, [Body] parameters into the request body and the response into the return
 * type, and throws ApiException on a non-success status by default. The calls cover configuration,
 * sign-in, AI completion, payment verification, session negotiation and settings, chat and command
 * relay, renaming, credit history and release notes. Refit does not send a CancellationToken
 * parameter; it only cancels the request.
 */
using Lantevel.Client.Models.Requests;
using Lantevel.Client.Models.Responses;
using Refit;

namespace PELRELOR.Contracts.Services;

public interface IApiService
{
    /// <summary>
    /// Sent as a POST with req serialized as the body, not as a GET.
    /// </summary>
    [Post("/configuration")]
    Task<ConfigureResponse> GetConfigurationAsync(
        [Body] ConfigureRequest req,
        CancellationToken ct = default);

    /// <summary>
    /// Sends the OAuth user info as the body and deserializes the signed-in user from the response.
    /// </summary>
    [Post("/signin")]
    Task<UserDto> SignInAsync(
        [Body] Lantevel.Client.Auth.OAuthUserInfo req,
        CancellationToken ct = default);

    /// <summary>
    /// Non-streaming AI completions endpoint.
    /// </summary>
    [Post("/ai/v1/consume")]
    Task<AIResponse> ConsumeAiAsync(
        [Body] AIRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Unlike the other calls, this one takes no CancellationToken, so callers cannot cancel it.
    /// </summary>
    [Post("/verify-transaction")]
    Task<VerifyTransactionResponse> VerifyPayment([Body] VerifyTransactionRequest request);

    // ------------------------------------------------------------
    // PELRELOR sessions API
    // ------------------------------------------------------------

    [Post("/negotiate/serial")]
    Task<NegotiateResponse> NegotiateHostAsync(
        [Body] Lantevel.Client.PELRELOR.Dtos.CollaborationSettingsRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Both values go into the query string on a GET, for example sid a and ip b give
    /// /negotiate-guest?sid=a&amp;ip=b.
    /// </summary>
    [Get("/negotiate-guest")]
    Task<NegotiateResponse> NegotiateGuestAsync(
        [Query] string sid,
        [Query] string ip,
        CancellationToken ct = default);

    /// <summary>
    /// Authenticated guest variant: it sends only sid and no ip.
    /// </summary>
    [Get("/negotiate-guest-auth")]
    Task<NegotiateResponse> NegotiateGuestAuthAsync(
        [Query] string sid,
        CancellationToken ct = default);

    /// <summary>
    /// sid has no attribute and matches the {sid} placeholder, so Refit puts it in the path, for
    /// example sid abc posts to /sessions/abc/close, and no body is sent.
    /// </summary>
    [Post("/sessions/{sid}/close")]
    Task<CloseSessionResult> CloseSessionAsync(
        string sid,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the per-session credit settlement (charged / refunded / kept).
    /// </summary>
    [Get("/sessions/settlement")]
    Task<SessionSettlementDto> GetSessionSettlementAsync(
        [Query] string sid,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the current two-axis session rules.
    /// </summary>
    [Get("/sessions/settings/get")]
    Task<Lantevel.Client.PELRELOR.Dtos.SessionSettingsDto> GetSessionSettingsAsync(
        [Query] string sid,
        CancellationToken ct = default);

    /// <summary>
    /// Updates and returns the two-axis session rules. Host-only.
    /// </summary>
    [Post("/sessions/settings/set")]
    [Headers("Content-Type: application/json")]
    Task<Lantevel.Client.PELRELOR.Dtos.SessionSettingsDto> UpdateSessionSettingsAsync(
        [Query] string sid,
        [Body] Lantevel.Client.PELRELOR.Dtos.SessionSettingsDto request,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the shared serial monitor policy without granting UART access.
    /// </summary>
    [Get("/serial/monitor/status")]
    Task<Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest> GetSerialMonitorStatusAsync(
        [Query] string sid,
        CancellationToken ct = default);

    /// <summary>
    /// Updates the shared serial monitor policy.
    /// </summary>
    [Post("/serial/monitor/update")]
    [Headers("Content-Type: application/json")]
    Task<Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest> UpdateSerialMonitorSettingsAsync(
        [Query] string sid,
        [Body] Lantevel.Client.PELRELOR.Dtos.SerialSettingsRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Reads the participants of the session named by the sid query value.
    /// </summary>
    [Get("/participants/list")]
    Task<ParticipantsListResponse> GetParticipantsAsync(
        [Query] string sid,
        CancellationToken ct = default);

    /// <summary>
    /// Anonymous chat relay: the sender travels as a query value next to sid, and the request is
    /// sent as JSON.
    /// </summary>
    [Post("/chat/relay-public")]
    [Headers("Content-Type: application/json")]
    Task<RelayResult> RelayChatAnonymousAsync(
        [Query] string sid,
        [Query] string sender,
        [Body] ChatRelayRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Member chat relay: the same body as the anonymous call but no sender query value.
    /// </summary>
    [Post("/chat/relay-member")]
    [Headers("Content-Type: application/json")]
    Task<RelayResult> RelayChatMemberAsync(
        [Query] string sid,
        [Body] ChatRelayRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// The Stream is sent as raw bytes with an octet-stream content type, not serialized; the
    /// sender is a query value, as in the anonymous chat relay.
    /// </summary>
    [Post("/cmd/relay-public")]
    [Headers("Content-Type: application/octet-stream")]
    Task<RelayResult> RelayCmdAnonymousAsync(
        [Query] string sid,
        [Query] string sender,
        [Body] Stream body,
        CancellationToken ct = default);

    /// <summary>
    /// Member command relay: only sid and the raw body, with no sender.
    /// </summary>
    [Post("/cmd/relay-member")]
    [Headers("Content-Type: application/octet-stream")]
    Task<RelayResult> RelayCmdMemberAsync(
        [Query] string sid,
        [Body] Stream body,
        CancellationToken ct = default);

    /// <summary>
    /// Member rename: only sid in the query, with the new name in the JSON body.
    /// </summary>
    [Post("/participants/rename-member")]
    [Headers("Content-Type: application/json")]
    Task<RenameResult> RenameMemberAsync(
        [Query] string sid,
        [Body] ChangeDisplayNameRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Guest rename: also passes sender, matching the other public endpoints.
    /// </summary>
    [Post("/participants/rename-public")]
    [Headers("Content-Type: application/json")]
    Task<RenameResult> RenameGuestAsync(
        [Query] string sid,
        [Query] string sender,
        [Body] ChangeDisplayNameRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// page and pageSize default to 1 and 50 and are still sent, so a call with no arguments
    /// requests ?page=1&amp;pageSize=50.
    /// </summary>
    [Get("/credits/history")]
    Task<Lantevel.Client.PELRELOR.Dtos.CreditTransactionHistoryDto> GetMyCreditHistoryAsync(
        [Query] int page = 1,
        [Query] int pageSize = 50,
        CancellationToken ct = default);

    /// <summary>
    /// lang is the only query value sent with this request.
    /// </summary>
    [Get("/release-notes")]
    Task<Lantevel.Client.PELRELOR.Dtos.PelrelorReleaseNotesResponseDto> GetReleaseNotesAsync(
        [Query] string lang,
        CancellationToken ct = default);
}
