using PELRELOR.Contracts.Services;
using PELRELOR.Infrastructure.Services;

namespace PELRELOR.ViewModel.Message;

/// <summary>
/// RealtimeService의 AddAsync가 정상 반환된 직후 발행(단, 재입장한 경우 제외).
/// 이후 모델에서 SaveBinary 등이 호출되기 전에 overlay를 미리 활성화하는 용도.
/// </summary>
public sealed record ShareSessionStartedMessage(
    string Sid,
    IRealtime Realtime,
    string Title,
    ParticipantItem Self);

/// <summary>
/// Sent when the shared session with this Sid ends so receivers can tear down their overlay.
/// </summary>
public sealed record ShareSessionEndedMessage(string Sid);

/// <summary>
/// Carries the full participant list for the session, not a delta.
/// </summary>
public sealed record ShareSessionParticipantsMessage(
    string Sid,
    IReadOnlyList<ParticipantItem> Participants);

/// <summary>
/// 참가자 닉네임이 서버 원장으로 갱신됨. Title 그룹 순서/판정은 바뀌지 않으므로
/// overlay만 닉네임을 다시 그리면 된다.
/// </summary>
public sealed record ParticipantRenamedMessage(
    string Sid,
    ParticipantItem Participant);
