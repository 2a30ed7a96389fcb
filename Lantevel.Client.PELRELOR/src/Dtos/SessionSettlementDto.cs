/*
 * Reports a session's settlement: whether one exists, the credits spent, the billed duration in
 * seconds, when it was settled and the credits left.
 */
namespace Lantevel.Client.PELRELOR.Dtos
{
    /// <summary>
    /// 세션 정산 정보
    /// </summary>
    public sealed class SessionSettlementDto
    {
        public string Sid { get; set; } = string.Empty;
        public bool HasSettlement { get; set; }
        public decimal CreditUsed { get; set; }
        public uint TotalDurationSec { get; set; }
        public DateTime SettledAt { get; set; }
        public decimal RemainedCredits { get; set; }
    }
}
