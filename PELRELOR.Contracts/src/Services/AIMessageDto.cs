/*
 * Data contracts for the service API: chat requests to an AI model and their billing result,
 * payment transaction verification, the latest session settlement, and a user profile holding an
 * access token. Each is a plain mutable property bag, and every string property starts empty
 * rather than null.
 */
namespace PELRELOR.Contracts.Services
{
    public class AIMessageDto
    {
        public string Role { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }

    public class AIRequest
    {
        public string Model { get; set; } = string.Empty;
        public StreamState State { get; set; }
        /// <summary>
        /// Null by default, so a request that never set any messages can be told apart from one
        /// with an empty list.
        /// </summary>
        public List<AIMessageDto>? Messages { get; set; } = null;
    }

    public class AIResponse
    { 
        public bool Success { get; set; }
        public AIRequestAlarmCode AlarmCode { get; set; }
        public decimal RemainedCash { get; set; }
    }

    public class CommonResponse
    {
        public bool Success { get; set; }
        public decimal RemainedCredits { get; set; }
    }

    public class VerifyTransactionRequest
    {
        public string TransactionId { get; set; } = string.Empty;
        public string PriceId { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
    }

    public class VerifyTransactionResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string TransactionId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal UserCredits { get; set; }
        public string Currency { get; set; } = string.Empty;
        public string PriceId { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public DateTime VerifiedAt { get; set; }
    }

    /// <summary>
    /// 현재 인증된 사용자의 가장 최근 정산 내역.
    /// </summary>
    public sealed class SessionSettlementDto
    {
        /// <summary>
        /// The other fields are independent properties, and nothing in this class clears them when
        /// this is false.
        /// </summary>
        public bool HasSettlement { get; set; }
        public string Sid { get; set; } = string.Empty;
        public decimal CreditUsed { get; set; }
        /// <summary>
        /// Unsigned, so a negative duration cannot be represented.
        /// </summary>
        public uint TotalDurationSec { get; set; }
        public DateTime SettledAt { get; set; }
        public decimal RemainedCredits { get; set; }
    }

    public class UserProfile
    {
        public string TenantId { get; set; } = string.Empty;
        public string ProviderUserId { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string PhotoUri { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
        /// <summary>
        /// Stored as float, unlike the decimal credit and amount fields in the other responses.
        /// </summary>
        public float Cash { get; set; }
    }
}
