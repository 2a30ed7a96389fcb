using Lantevel.Client.Properties;

namespace Lantevel.Client;

/// <summary>
/// Error response model
/// </summary>
public class ErrorResponse
{
    /// <summary>
    /// Error code (e.g., "COMMON.NotEnoughCash")
    /// </summary>
    public string Code { get; set; } = "COMMON.None";

    /// <summary>
    /// Initializes a new instance of the <see cref="ErrorResponse"/> class.
    /// </summary>
    public ErrorResponse()
    {
        // Default constructor
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ErrorResponse"/> class with specified error code.
    /// </summary>
    /// <param name="code">The error code.</param>
    public ErrorResponse(string code)
    {
        // The code is stored as given; an unlisted or null code falls to the unknown-error message
        // in GetErrorMessage.
        Code = code;
    }

    /// <summary>
    /// Get localized error message based on error code
    /// </summary>
    public string GetErrorMessage() =>
        Code switch
        {
            "COMMON.None" => Resource.None, // 성공
            "COMMON.InvalidUser" => Resource.InvalidUser, // 유효하지 않은 회원
            "COMMON.NotEnoughCash" => Resource.NotEnoughCash, // 잔금 부족
            "COMMON.NoPermission" => Resource.NoPermission, // 권한이 없습니다
            "COMMON.ServerBusy" => Resource.ServerBusy, // 서버가 혼잡합니다 잠시후 이용해주세요
            "COMMON.NoItem" => Resource.NoItem, // 제품이 없습니다
            "PELRELOR.SessionFull" => Resource.SessionFull, // 세션이 가득 찼습니다
            _ => Resource.UnknownError
        };
}
