/*
 * Holds two response shapes from the PELRELOR service. The first is a single post whose properties
 * map to fixed camelCase JSON keys. The second is a release notes list that pairs a locale with
 * its items. A post can point to a parent by id and group code; both parent fields are nullable
 * and stay null for a post without a parent.
 */
using System.Text.Json.Serialization;

namespace Lantevel.Client.PELRELOR.Dtos
{
    /// <summary>
    /// Post detail response.
    /// </summary>
    public sealed class PelrelorPostDto
    {
        [JsonPropertyName("id")]
        public ulong Id { get; set; }

        [JsonPropertyName("groupCode")]
        public string GroupCode { get; set; } = string.Empty;

        [JsonPropertyName("parentId")]
        public ulong? ParentId { get; set; }

        [JsonPropertyName("parentGroupCode")]
        public string? ParentGroupCode { get; set; }

        [JsonPropertyName("branchType")]
        public string BranchType { get; set; } = string.Empty;

        [JsonPropertyName("writerId")]
        public ulong WriterId { get; set; }

        [JsonPropertyName("langCode")]
        public string LangCode { get; set; } = string.Empty;

        [JsonPropertyName("localizationId")]
        public ulong LocalizationId { get; set; }

        [JsonPropertyName("isOriginal")]
        public bool IsOriginal { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;

        /// <summary>
        /// When the JSON timestamp ends in Z, DateTime.Kind is Utc. With another offset it is
        /// Local, and with no suffix it is Unspecified.
        /// </summary>
        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonPropertyName("updatedAt")]
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// PELRELOR release notes list response.
    /// </summary>
    public sealed class PelrelorReleaseNotesResponseDto
    {
        /// <summary>
        /// Unlike PelrelorPostDto, these properties carry no JsonPropertyName, so the serializer's
        /// naming options decide their names.
        /// </summary>
        public string Locale { get; set; } = string.Empty;

        /// <summary>
        /// Items starts as an empty list, so a response that omits items gives an empty list rather
        /// than null. An explicit JSON null still sets it to null.
        /// </summary>
        public List<PelrelorReleaseNotesItemDto> Items { get; set; } = new();
    }
}
