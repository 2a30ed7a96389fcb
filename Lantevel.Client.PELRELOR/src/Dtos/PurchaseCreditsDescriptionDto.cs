using System.Text.Json.Serialization;
using Lantevel.Client.PELRELOR.Properties;

namespace Lantevel.Client.PELRELOR.Dtos
{
    /// <summary>
    /// Description JSON of a PurchaseCredits transaction: the product bought, the amount paid and
    /// the credits granted.
    /// </summary>
    public sealed class PurchaseCreditsDescriptionDto
    {
        [JsonPropertyName("product")]
        public string Product { get; set; } = string.Empty;

        [JsonPropertyName("paid")]
        public decimal Paid { get; set; }

        [JsonPropertyName("granted")]
        public decimal Granted { get; set; }

        /// <summary>
        /// Labels come from Resource, like the other description DTOs.
        /// </summary>
        public override string ToString()
        {
            return $"{Resource.Product}: {Product}, {Resource.Paid}: {Paid:0.######}, {Resource.Granted}: {Granted:0.######}";
        }
    }
}
