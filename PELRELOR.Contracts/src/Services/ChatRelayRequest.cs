/*
 * Request body carrying a string under the JSON key "data" to relay, and a result holding only
 * success.
 */
using System.Text.Json.Serialization;

namespace PELRELOR.Contracts.Services
{
    public sealed class ChatRelayRequest
    {
        [JsonPropertyName("data")]
        public string Data { get; set; } = string.Empty;
    }

    public sealed class RelayResult
    {
        public bool Success { get; set; }
    }
}
