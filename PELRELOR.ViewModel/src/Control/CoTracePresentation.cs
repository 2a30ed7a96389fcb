/*
 * Turns co-trace backend results, settlement data and guest state into localized display strings,
 * and converts session settings between the DTO and the contract shapes. Status codes are matched
 * as exact strings, and any code without its own case falls back to the generic unknown-error
 * text. The settings conversions invert the auth flag: a DTO that requires auth maps to options
 * that disallow guests, and the reverse. Elapsed time is formatted by FormatElapsed, which the
 * guest exit summary and the share status line both use. The class has no fields, so its methods
 * can be called in any order.
 */
using System;
using MST = Lantevel.Client.PELRELOR.Dtos;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.Services;
using PELRELOR.ViewModel.Collaboration;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.Control
{
    public static class CoTracePresentation
    {
        #region Backend Result

        /// <summary>
        /// Matching is case-sensitive, and a null Status reaches the discard arm, giving the
        /// unknown-error text. "start_failed" and "state_unavailable" share one message.
        /// </summary>
        public static string DescribeStart(CoTraceResult result)
        {
            return result.Status switch
            {
                "login_required" => PELRELOR.ViewModel.Properties.Resource.CoTraceStartLoginRequired,
                "not_connected" => PELRELOR.ViewModel.Properties.Resource.CoTraceStartNotConnected,
                "document_unavailable" => PELRELOR.ViewModel.Properties.Resource.CoTraceDocumentUnavailable,
                "billing_rejected" => PELRELOR.ViewModel.Properties.Resource.CoTraceStartBillingRejected,
                "access_denied" => PELRELOR.ViewModel.Properties.Resource.CoTraceStartAccessDenied,
                "application_closing" => PELRELOR.ViewModel.Properties.Resource.CoTraceStartAppClosing,
                "account_changing" => PELRELOR.ViewModel.Properties.Resource.CoTraceStartAccountChanging,
                "start_failed" or "state_unavailable" => PELRELOR.ViewModel.Properties.Resource.CoTraceStartFailed,
                _ => PELRELOR.ViewModel.Properties.Resource.CoTraceUnknownError,
            };
        }

        public static string DescribeSettings(CoTraceResult result)
        {
            // "ok" and "not_sharing" produce the same text, so a successful read with no active
            // share looks identical to the user.
            return result.Status switch
            {
                "ok" or "not_sharing" => PELRELOR.ViewModel.Properties.Resource.CoTraceSettingsNotSharing,
                "state_unavailable" => PELRELOR.ViewModel.Properties.Resource.CoTraceSettingsReadFailed,
                "payment_mode_locked" => PELRELOR.ViewModel.Properties.Resource.CoTraceSettingsPaymentModeLocked,
                "payment_mode_changed" => PELRELOR.ViewModel.Properties.Resource.CoTraceSettingsPaymentModeChanged,
                "settings_unknown" => PELRELOR.ViewModel.Properties.Resource.CoTraceSettingsUnknown,
                "document_unavailable" => PELRELOR.ViewModel.Properties.Resource.CoTraceDocumentUnavailable,
                _ => PELRELOR.ViewModel.Properties.Resource.CoTraceUnknownError,
            };
        }

        /// <summary>
        /// Only three stop outcomes get their own text; a stop failure code falls through to the
        /// unknown-error text.
        /// </summary>
        public static string DescribeStop(CoTraceResult result) => result.Status switch
        {
            "stopped" => PELRELOR.ViewModel.Properties.Resource.CoTraceStopped,
            "settlement_pending" => PELRELOR.ViewModel.Properties.Resource.CoTraceStopSettlementPending,
            "stopped_unconfirmed" => PELRELOR.ViewModel.Properties.Resource.CoTraceStopUnconfirmed,
            _ => PELRELOR.ViewModel.Properties.Resource.CoTraceUnknownError,
        };

        public static string DescribePhase(string phase) => phase switch
        {
            "starting" => PELRELOR.ViewModel.Properties.Resource.OverlayTitleStartingShare,
            "stopping" => PELRELOR.ViewModel.Properties.Resource.OverlayMessageExitingSharedSession,
            _ => PELRELOR.ViewModel.Properties.Resource.CoTracePhaseUnknown,
        };

        public static string DescribeSettlement(CoTraceSettlement settlement)
        {
            // With no settlement yet, the pending text is shown instead of formatting zero values.
            if (!settlement.HasSettlement)
                return PELRELOR.ViewModel.Properties.Resource.CoTraceStopSettlementPending;

            // ExitSharing takes three arguments in order: total seconds, credits used, then
            // remaining credits.
            return string.Format(PELRELOR.ViewModel.Properties.Resource.ExitSharing, settlement.TotalDurationSec,
                settlement.CreditUsed, settlement.RemainedCredits);
        }

        public static string DescribeGuest(string status) => DocumentViewModel.LocalCoTraceGuestVM.Describe(status);

        public static string DescribeGuestPayment(CoTraceGuestState state)
        {
            var settings = state.Settings;
            if (settings == null)
                return string.Empty;

            // A null Self gives a null role, so isMember is false and the host-pay text is shown.
            // The "0.######" format keeps at most six decimals and drops trailing zeros, so 1.50
            // becomes "1.5".
            var isMember = state.Self?.Role == "member";
            return isMember && settings.IsDutchPay
                ? string.Format(PELRELOR.ViewModel.Properties.Resource.SettlementModeInfo_DutchPay, settings.CostPerSecond.ToString("0.######"))
                : PELRELOR.ViewModel.Properties.Resource.SettlementModeInfo_HostPay;
        }

        public static string DescribeGuestExit(CoTraceGuestState state, DateTimeOffset startedAt, DateTimeOffset now)
        {
            var elapsed = now - startedAt;
            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;

            var settings = state.Settings;
            // Unlike DescribeGuestPayment, a zero or negative cost also falls back to the host-pay
            // text here.
            var isDutchPay = state.Self?.Role == "member" && settings != null &&
                settings.IsDutchPay && settings.CostPerSecond > 0;

            // The estimate multiplies cost by elapsed seconds, fractions included: 0.02 per second
            // over 90.5 seconds gives "1.81".
            var paymentInfo = isDutchPay
                ? string.Format(PELRELOR.ViewModel.Properties.Resource.ExitShareSummaryDutchPay,
                    (settings!.CostPerSecond * (decimal)elapsed.TotalSeconds).ToString("0.######"),
                    settings.CostPerSecond.ToString("0.######"))
                : PELRELOR.ViewModel.Properties.Resource.ExitShareSummaryHostPay;

            string[] lines =
            [
                string.Format(PELRELOR.ViewModel.Properties.Resource.SessionSettlementInfoDuration, FormatElapsed(startedAt, now)),
                paymentInfo,
            ];
            return string.Join(Environment.NewLine, lines);
        }

        public static string DescribeGuestSettlement(SessionSettlementDto settlement)
        {
            if (!settlement.HasSettlement)
                return PELRELOR.ViewModel.Properties.Resource.CoTraceStopSettlementPending;

            string[] lines =
            [
                string.Format(PELRELOR.ViewModel.Properties.Resource.SessionSettlementInfoHeader, settlement.Sid),
                string.Format(PELRELOR.ViewModel.Properties.Resource.SessionSettlementInfoCreditUsed, settlement.CreditUsed),
                string.Format(
                    PELRELOR.ViewModel.Properties.Resource.SessionSettlementInfoDuration,
                    TimeSpan.FromSeconds(settlement.TotalDurationSec)
                ),
                string.Format(PELRELOR.ViewModel.Properties.Resource.SessionSettlementInfoSettledAt, settlement.SettledAt),
                string.Format(PELRELOR.ViewModel.Properties.Resource.SessionSettlementInfoRemaining, settlement.RemainedCredits),
            ];
            return string.Join(Environment.NewLine, lines);
        }

        #endregion

        #region Settings DTO <-> Contracts

        /// <summary>
        /// AllowGuest is the negation of RequiresAuth, and IsPublic is not carried over.
        /// </summary>
        public static CoTraceOptions ToOptions(MST.SessionSettingsDto settings) => new(
            settings.SettlementMode,
            !settings.RequiresAuth,
            settings.AllowMemberCommand,
            settings.AllowGuestCommand,
            settings.AllowMemberChat,
            settings.AllowGuestChat,
            settings.MaxParticipants);

        /// <summary>
        /// Same field mapping and argument order as ToOptions, but it builds a patch.
        /// </summary>
        public static CoTraceOptionsPatch ToPatch(MST.SessionSettingsDto settings) => new(
            settings.SettlementMode,
            !settings.RequiresAuth,
            settings.AllowMemberCommand,
            settings.AllowGuestCommand,
            settings.AllowMemberChat,
            settings.AllowGuestChat,
            settings.MaxParticipants);

        /// <summary>
        /// Converting back does not always restore the original options. When AllowGuest is false,
        /// both guest flags are forced to false.
        /// </summary>
        public static MST.SessionSettingsDto ToSettings(CoTraceOptions options) => new()
        {
            IsPublic = false,
            RequiresAuth = !options.AllowGuest,
            AllowMemberCommand = options.AllowMemberCommand,
            AllowGuestCommand = options.AllowGuest && options.AllowGuestCommand,
            AllowMemberChat = options.AllowMemberChat,
            AllowGuestChat = options.AllowGuest && options.AllowGuestChat,
            MaxParticipants = checked((byte)options.MaxParticipants),
            SettlementMode = options.SettlementMode,
        };

        #endregion

        #region Display Text

        public static string FormatElapsed(DateTimeOffset startedAt, DateTimeOffset now)
        {
            // Clamping keeps a clock skew where now precedes startedAt from showing a negative
            // time.
            var elapsed = now - startedAt;
            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;
            // "hh" is the hours component only, with days dropped, so 25 hours elapsed shows
            // "01:00:00".
            return elapsed.ToString(@"hh\:mm\:ss");
        }

        public static string ShareStatus(string baseText, DateTimeOffset startedAt, DateTimeOffset now, string? settlementText = null)
        {
            // A blank or whitespace base text is replaced with the in-progress text, so the line
            // never starts empty.
            if (string.IsNullOrWhiteSpace(baseText))
                baseText = PELRELOR.ViewModel.Properties.Resource.ShareSession_InProgress;
            var duration = string.Format(PELRELOR.ViewModel.Properties.Resource.ShareSession_ElapsedFormat, FormatElapsed(startedAt, now));
            // Parts are separated by three spaces. Settlement text, when present, sits between the
            // base text and the duration, such as "base   settlement   elapsed".
            return string.IsNullOrWhiteSpace(settlementText)
                ? baseText + "   " + duration
                : $"{baseText}   {settlementText}   {duration}";
        }

        #endregion
    }
}
