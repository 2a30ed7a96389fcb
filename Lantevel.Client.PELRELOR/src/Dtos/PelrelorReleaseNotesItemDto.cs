namespace Lantevel.Client.PELRELOR.Dtos
{
    /// <summary>
    /// One row of the release notes list; a version may come in several rows. Like
    /// PelrelorReleaseNotesResponseDto, the serializer's naming options decide the JSON names.
    /// </summary>
    public sealed class PelrelorReleaseNotesItemDto
    {
        public string Version { get; set; } = string.Empty;

        public DateTime ReleasedAt { get; set; }

        public bool IsLatest { get; set; }

        public string? NewNotes { get; set; }

        public string? ImprovementNotes { get; set; }

        public string? BugfixNotes { get; set; }
    }
}
