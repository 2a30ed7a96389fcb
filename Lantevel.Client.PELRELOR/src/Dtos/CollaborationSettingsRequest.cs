/*
 * Defines the JSON request body for changing collaboration settings. The Settings block is created
 * non-null by default. The Serial port block is optional and holds plain strings and numbers under
 * lowercase keys.
 */
using System.Text.Json.Serialization;

namespace Lantevel.Client.PELRELOR.Dtos
{
    public class CollaborationSettingsRequest
    {
        [JsonPropertyName("serial")]
        public SerialSettingsRequest? Serial { get; set; }

        [JsonPropertyName("settings")]
        public SessionSettingsDto Settings { get; set; } = new();
    }

    public class SerialSettingsRequest
    {
        [JsonPropertyName("portname")]
        public string PortName { get; set; } = string.Empty;  // COM3

        /// <summary>
        /// Numeric fields default to 0 and text fields to empty until the caller fills them.
        /// </summary>
        [JsonPropertyName("baudrate")]
        public uint Baudrate { get; set; } = 0;

        [JsonPropertyName("databits")]
        public byte Databits { get; set; } = 0;

        [JsonPropertyName("parity")]
        public string Parity { get; set; } = string.Empty;    // None/Odd/Even/Mark/Space

        [JsonPropertyName("stopbits")]
        public string Stopbits { get; set; } = string.Empty;  // None/One/OnePointFive/Two

        [JsonPropertyName("handshake")]
        public string Handshake { get; set; } = string.Empty; // None/XOnXOff/RequestToSend/RequestToSendXOnXOff
    }
}
