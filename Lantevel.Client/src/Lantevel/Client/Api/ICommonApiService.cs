using Lantevel.Client.Auth;
using Lantevel.Client.Models.Dtos;
using Lantevel.Client.Models.Requests;
using Lantevel.Client.Models.Responses;
using Refit;

namespace Lantevel.Client.Api;

/// <summary>
/// Common OpenAPI calls (Refit).
/// </summary>
public interface ICommonApiService
{
    /// <summary>
    /// Creates or updates the signed-in user.
    /// </summary>
    [Post("/signup")]
    Task<UserDto> SignUpAsync([Body] OAuthUserInfo request);

    /// <summary>
    /// Sends a request to deduct cash and returns the resulting balance.
    /// </summary>
    [Post("/request/cash/sub")]
    Task<CashDto> SubCashInfoAsync([Body] SubCashRequest request);

    /// <summary>
    /// Verifies a purchase on the server and credits the top-up.
    /// </summary>
    [Post("/request/recharge")]
    Task<RechargeResponse> RechargeAsync([Body] VerifyPurchaseRequest request);
}
