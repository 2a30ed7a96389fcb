/*
 * Request and result bodies for changing a display name; the request's Name uses the JSON key
 * "name".
 */
using System.Text.Json.Serialization;

namespace PELRELOR.Contracts.Services
{
    public sealed class ChangeDisplayNameRequest
    { [JsonPropertyName("name")] public string Name { get; set; } = string.Empty; }

    public sealed class RenameResult
    { public bool Success { get; set; } public string Name { get; set; } = string.Empty; }
}
