/*
 * Models one credit transaction and turns its raw Description into readable text.
 * DescriptionSummary picks a description type from TransactionType, deserializes the Description
 * JSON into it and returns that object's ToString, which labels each field with a localized string
 * from Resource. A parse failure, a null result or a type without a matching DTO leaves the raw
 * Description unchanged. JsonStringEnumConverter reads and writes the enum by member name.
 */
using System.Text.Json.Serialization;
using Lantevel.Client.PELRELOR.Properties;

namespace Lantevel.Client.PELRELOR.Dtos
{
    public class CreditTransactionItemDto
    {
        public CreditTransactionType TransactionType { get; set; }

        public decimal Amount { get; set; }

        public decimal BalanceBefore { get; set; }

        public decimal BalanceAfter { get; set; }

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// JsonIgnore keeps this computed text out of serialized output; it is rebuilt from
        /// Description on every read.
        /// </summary>
        [JsonIgnore]
        public string DescriptionSummary
        {
            get
            {
                // Blank descriptions short-circuit to an empty string rather than returning the
                // whitespace itself.
                if (string.IsNullOrWhiteSpace(Description))
                {
                    return string.Empty;
                }

                try
                {
                    switch (TransactionType)
                    {
                        case CreditTransactionType.CollaborationUsage:
                            return System.Text.Json.JsonSerializer
                                .Deserialize<CollaborationUsageDescriptionDto>(Description)?.ToString() ?? Description;

                        case CreditTransactionType.PurchaseCredits:
                            return System.Text.Json.JsonSerializer
                                .Deserialize<PurchaseCreditsDescriptionDto>(Description)?.ToString() ?? Description;

                        case CreditTransactionType.AIUsage:
                            return System.Text.Json.JsonSerializer
                                .Deserialize<AiUsageDescriptionDto>(Description)?.ToString() ?? Description;

                        // Unknown, DailyLoginBonus and any unlisted value have no structured
                        // description and show the raw text.
                        default:
                            return Description;
                    }
                }
                catch
                {
                    return Description;
                }
            }
        }

        public string Description { get; set; } = string.Empty;
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum CreditTransactionType
    {
        Unknown = 0,

        /// <summary>
        /// JsonStringEnumConverter ignores these Description attributes and uses the member names,
        /// so the strings matter only to code that reads the attribute.
        /// </summary>
        [System.ComponentModel.Description("COLLABORATION_USAGE")]
        CollaborationUsage = 1,

        [System.ComponentModel.Description("AI_USAGE")]
        AIUsage = 2,

        [System.ComponentModel.Description("PURCHASE_CREDITS")]
        PurchaseCredits = 3,

        [System.ComponentModel.Description("DAILY_LOGIN_BONUS")]
        DailyLoginBonus = 4,
    }

    public sealed class CollaborationUsageDescriptionDto
    {
        [JsonPropertyName("settlementId")]
        public ulong SettlementId { get; set; }

        [JsonPropertyName("sid")]
        public string Sid { get; set; } = string.Empty;

        [JsonPropertyName("payerUserId")]
        public ulong PayerUserId { get; set; }

        [JsonPropertyName("unitCost")]
        public decimal UnitCost { get; set; }

        [JsonPropertyName("totalSeconds")]
        public uint TotalSeconds { get; set; }

        [JsonPropertyName("totalCost")]
        public decimal TotalCost { get; set; }

        public override string ToString()
        {
            // The 0.###### format keeps up to six decimals and drops trailing zeros. For example,
            // unitCost 0.5, totalSeconds 120 and totalCost 60 print as 0.5, 120 and 60 after their
            // labels.
            return $"{Resource.UnitCost}: {UnitCost:0.######}, {Resource.TotalSeconds}: {TotalSeconds}, {Resource.TotalCost}: {TotalCost:0.######}";
        }
    }

    public sealed class AiUsageDescriptionDto
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        [JsonPropertyName("inputTokens")]
        public int InputTokens { get; set; }

        [JsonPropertyName("outputTokens")]
        public int OutputTokens { get; set; }

        public override string ToString()
        {
            return $"{Resource.Model}: {Model}, {Resource.InputTokens}: {InputTokens}, {Resource.OutputTokens}: {OutputTokens}";
        }
    }
}
