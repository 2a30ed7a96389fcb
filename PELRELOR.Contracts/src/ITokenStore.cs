/*
 * Contract for saving, reading and deleting an access and refresh token pair; TryRemove hands back
 * any error through an out parameter.
 */
namespace PELRELOR.Contracts;

public interface ITokenStore
{
    Task SetAsync(string accessToken, string refreshToken);
    Task<(string AccessToken, string RefreshToken)> GetAsync();
    void Remove();
    bool TryRemove(out Exception? error);
}
