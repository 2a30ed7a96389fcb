namespace PELRELOR.Contracts.Control;

/// <summary>Option display DTO for SharePanel — a ReadOnly of the host sharing policy.</summary>
public sealed record CoTraceOptions(
    string SettlementMode = "HOST_PAY",   // HOST_PAY | GUEST_PAY | FREE
    bool AllowGuest = true,
    bool AllowMemberCommand = false,
    bool AllowGuestCommand = false,
    bool AllowMemberChat = true,
    bool AllowGuestChat = true,
    int MaxParticipants = 10);
