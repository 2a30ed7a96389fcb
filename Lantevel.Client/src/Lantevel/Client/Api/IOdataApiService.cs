/*
 * Refit client for the OData user endpoint, returning records wrapped in an ODataResponse.
 */
using Lantevel.Client.Models.Dtos;
using Lantevel.Client.Models.Requests;
using Lantevel.Client.Models.Responses;
using Refit;

namespace Lantevel.Client.Api;

/// <summary>
/// Common OData API (/odata/...)
/// </summary>
public interface IOdataApiService
{
    /// <summary>
    /// The select argument is sent as the $select query option, limiting the returned user fields.
    /// </summary>
    [Get("/odata/User")]
    Task<ODataResponse<UserDto>> GetUserCashInfoAsync([AliasAs("$select")] string select = "Id,Cash,TotSpentCash,RechargeableCount");
}
