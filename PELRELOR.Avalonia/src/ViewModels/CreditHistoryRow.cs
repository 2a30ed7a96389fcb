/*
 * Turns one credit transaction DTO into a row of display strings: a local timestamp, a localized
 * type label, amounts and balances, and a length-capped description.
 */
using Lantevel.Client.PELRELOR.Dtos;
using PELRELOR.Avalonia.Properties;
using System;
using System.Globalization;

namespace PELRELOR.Avalonia.ViewModels;

public sealed record CreditHistoryRow(
    string Date,
    string Type,
    string Amount,
    string Before,
    string After,
    string Description)
{
    public static CreditHistoryRow From(CreditTransactionItemDto item)
    {
        // CreatedAt is relabelled as UTC whatever its Kind, so an Unspecified value is shifted to
        // local time and not read as already local.
        var local = DateTime.SpecifyKind(item.CreatedAt, DateTimeKind.Utc).ToLocalTime();
        var type = item.TransactionType switch
        {
            CreditTransactionType.CollaborationUsage => Strings.Desk_CreditTypeCoTraceUsage,
            CreditTransactionType.AIUsage => Strings.Desk_CreditTypeAIUsage,
            CreditTransactionType.PurchaseCredits => Strings.Desk_CreditTypePurchase,
            CreditTransactionType.DailyLoginBonus => Strings.Desk_CreditTypeLoginBonus,
            _ => Strings.Desk_CreditTypeOther,
        };
        return new(
            local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture),
            type,
            Format(item.Amount),
            Format(item.BalanceBefore),
            Format(item.BalanceAfter),
            item.DescriptionSummary?.Length > 8192
                ? item.DescriptionSummary[..8192] + "…"
                : item.DescriptionSummary);
    }

    /// <summary>
    /// Drops trailing zeros and keeps at most six decimals, using the current culture's separator:
    /// 12.500000 gives "12.5", 3 gives "3", and 1.2345678 rounds to "1.234568".
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.######", CultureInfo.CurrentCulture);
}
