/*
 * Declares the Refit calls for project configuration, sign-in, the user profile, ad-based cash
 * recharge, TalkGym conversations and avatars, and audio upload for transcription. Refit builds
 * the implementation from the attributes and posts each [Body] argument as JSON. The calls that
 * take a CancellationToken pass it through to the HTTP request.
 */
using Lantevel.Client.Auth;
using Lantevel.Client.Models.Dtos;
using Lantevel.Client.Models.Requests;
using Lantevel.Client.Models.Responses;
using Refit;

namespace Lantevel.Client.Api;

/// <summary>
/// Project OpenAPI calls (Refit).
/// </summary>
public interface IProjectApiService
{
    [Post("/configuration")]
    Task<ConfigureResponse> GetConfigurationAsync([Body] ConfigureRequest request);

    /// <summary>
    /// Creates or updates the signed-in user.
    /// </summary>
    [Post("/signin")]
    Task<UserDto> SignInAsync([Body] OAuthUserInfo request);

    [Get("/user_profile")]
    Task<UserDto> GetUserWithAdsViewAsync();

    /// <summary>
    /// Answers with a full UserDto rather than a separate cash record.
    /// </summary>
    [Post("/recharge/cash/ads")]
    Task<UserDto> RechargeCashFromAdsAsync([Body] RechargeCashRequest request);

    /// <summary>
    /// TalkGym avatar session management
    /// </summary>
    [Post("/conversation")]
    Task<TalkGymConversationResponse> CreateConversationAsync([Body] TalkGymConversationRequest request, CancellationToken cancellationToken = default);

    [Post("/conversation/end")]
    Task<TalkGymEndConversationResponseDto> EndConversationAsync([Body] TalkGymEndConversationRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deserialized straight into a list, with no OData wrapper.
    /// </summary>
    [Get("/avatars")]
    Task<List<TalkGymAvatarDto>> GetActiveAvatarsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads an audio file for transcription.
    /// </summary>
    [Multipart]
    [Post("/File/upload-and-transcribe")]
    Task<UploadResponse> UploadAudio([AliasAs("file")] StreamPart file);
}
