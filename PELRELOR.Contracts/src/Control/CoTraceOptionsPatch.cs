namespace PELRELOR.Contracts.Control;

/// <summary>
/// Patch to change sharing options during a session. Only non-null fields are applied.
/// </summary>
public sealed record CoTraceOptionsPatch(
    string? SettlementMode = null,
    bool? AllowGuest = null,
    bool? AllowMemberCommand = null,
    bool? AllowGuestCommand = null,
    bool? AllowMemberChat = null,
    bool? AllowGuestChat = null,
    int? MaxParticipants = null);
