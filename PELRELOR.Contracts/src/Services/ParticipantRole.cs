namespace PELRELOR.Contracts.Services;

/// <summary>
/// Mirrors the server's ParticipantRole enum. Declaration order must match exactly,
/// since the value travels over the wire as its numeric value.
/// </summary>
public enum ParticipantRole
{
    /// <summary>
    /// Unknown is zero and is the default for an unset value.
    /// </summary>
    Unknown,
    Host,
    Member,
    Guest
}
