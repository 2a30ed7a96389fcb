/*
 * Fetches the user's profile and applies its cash value as the account's credit balance.
 * Cancellation and whether the refresh is still current are checked after the fetch, and a
 * response for a different user is rejected.
 */
using Lantevel.Client.Api;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PELRELOR.Avalonia.ViewModels;

internal static class AccountBalanceRefresh
{
    internal static async Task<bool> RefreshAsync(
        OnlineAccountVM account,
        IProjectApiService profiles,
        CommerceAccountSession session,
        Func<bool> isCurrent,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var user = await profiles.GetUserWithAdsViewAsync();
        ct.ThrowIfCancellationRequested();
        // A refresh that is no longer current returns false without touching the account, so a
        // late response cannot overwrite newer data.
        if (!isCurrent()) return false;
        if (user.Id != session.User.Id) throw new InvalidDataException("Account mismatch.");
        return account.TryApplyCreditBalance(session, user.Cash);
    }
}
