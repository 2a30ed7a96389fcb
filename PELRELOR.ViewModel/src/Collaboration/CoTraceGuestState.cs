using PELRELOR.Contracts.Services;
using Lantevel.Client.PELRELOR.Dtos;
using SessionSettlementDto = PELRELOR.Contracts.Services.SessionSettlementDto;

namespace PELRELOR.ViewModel.Collaboration;

/// <summary>
/// 참여자(guest) cotrace 상태 스냅샷. 엔진이 불변 레코드로 게시하고
/// ViewModel은 스냅샷 간 차이만 반영한다.
/// </summary>
public sealed record CoTraceGuestState(
    string Phase = "stopped",
    string? SessionId = null,
    bool IsConnected = false,
    ParticipantItem? Self = null,
    SessionSettingsDto? Settings = null,
    SerialSettingsRequest? SerialSettings = null,
    IReadOnlyList<ParticipantItem>? Participants = null,
    SessionSettlementDto? Settlement = null,
    string? ErrorCode = null)
{
    /// <summary>채팅 창 부착 키로 쓰이는 세션 id(호스트 CoTraceState.SessionId와 대응).</summary>
    public string? Sid => SessionId;
}
