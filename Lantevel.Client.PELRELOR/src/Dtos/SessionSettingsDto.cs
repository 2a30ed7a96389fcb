/*
 * Carries the permission, capacity and billing options of a collaboration session. SettlementMode
 * is a free-form string that defaults to host pay.
 */
namespace Lantevel.Client.PELRELOR.Dtos
{
    public sealed class SessionSettingsDto
    {
        public bool IsPublic { get; set; }                  // 공개/개인
        public bool RequiresAuth { get; set; }              // 인증 필요 여부
        public bool AllowMemberCommand { get; set; }
        public bool AllowMemberChat { get; set; }
        public bool AllowGuestCommand { get; set; }
        public bool AllowGuestChat { get; set; }
        public byte MaxParticipants { get; set; }
        public decimal CostPerSecond { get; set; }          // Unit Cost Per Second
        public const string SettlementModeHostPay = "HOST_PAY";
        public const string SettlementModeDutchPay = "DUTCH_PAY";
        public string SettlementMode { get; set; } = SettlementModeHostPay;

        /// <summary>
        /// Matching ignores case, so "dutch_pay" also counts. Any other value, including empty or
        /// null, counts as host pay through IsHostPay.
        /// </summary>
        public bool IsDutchPay => string.Equals(SettlementMode, SettlementModeDutchPay, StringComparison.OrdinalIgnoreCase);

        public bool IsHostPay => !IsDutchPay;
    }
}
