using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.Contracts.Services;
using PELRELOR.Infrastructure.Services;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

/// <summary>상담(세션) 하나에 대한 상태.</summary>
public sealed partial class ChatSession : ObservableObject
{
    public string Sid { get; }
    public bool IsEnded => !IsConnected;

    /// <summary>
    /// 세션 제목. 변경 시 <see cref="DisplayTitle"/> 변경도 알림.
    /// </summary>
    [ObservableProperty]
    private string title;

    /// <summary>실시간 채널에 연결되어 있으면 true. 변경 시 <see cref="IsEnded"/> 변경도 알림.</summary>
    [ObservableProperty]
    private bool isConnected;

    /// <summary>참가자 수.</summary>
    [ObservableProperty]
    private int participantCount;

    /// <summary>숨겨진(미처리) 알람이 있으면 true.</summary>
    [ObservableProperty]
    private bool hasHiddenAlarms;

    /// <summary>현재 세션의 &quot;나&quot;에 해당하는 참가자 식별자.</summary>
    [ObservableProperty]
    private string selfParticipantId;

    /// <summary>참가자 역할 (consultant / manager 등).</summary>
    [ObservableProperty]
    private string selfParticipantRole;

    /// <summary>
    /// 현재 선택된 참가자 — 선택 변경 시 <see cref="UpdateSelectedParticipantHighlight"/> 호출.
    /// </summary>
    [ObservableProperty]
    private ParticipantItem? selectedParticipant;

    partial void OnTitleChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayTitle));
    }

    partial void OnIsConnectedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsEnded));
    }

    /// <summary>
    /// <see cref="SelectedParticipant"/> 변경 시 <see cref="ChatMessage.IsFromSelectedParticipant"/> 비트를 갱신.
    /// </summary>
    partial void OnSelectedParticipantChanged(ParticipantItem? value)
    {
        UpdateSelectedParticipantHighlight();
    }

    /// <summary>
    /// 표시용 제목 (<see cref="Title"/>과 동일).
    /// </summary>
    public string DisplayTitle => Title;

    /// <summary>채팅 전송/수신에 사용하는 연결.</summary>
    public IRealtime? Realtime { get; set; }

    public ObservableCollection<ChatMessage> Messages { get; } = new();
    public ObservableCollection<ParticipantItem> ParticipantItems { get; } = new();
    /// <summary>
    /// Entries compare case-insensitively, so two ids differing only in case count as one.
    /// </summary>
    internal HashSet<string> ParticipantChanges { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ChatSession(string sid, string sessionTitle, IRealtime? realtime)
    {
        Sid = sid;
        // The backing fields are set directly, so no change notifications or partial change hooks
        // run during construction.
        title = sessionTitle;
        Realtime = realtime;
        // The connection state is read once here. Later changes reach the view only through
        // IsConnected, and a null connection starts as disconnected.
        isConnected = realtime?.IsConnected == true;
        participantCount = 0;
    }

    public override string ToString() => DisplayTitle;

    /// <summary>
    /// 선택 참가자와 메시지 작성자 매칭으로 <see cref="ChatMessage.IsFromSelectedParticipant"/>를 일괄 갱신. System 메시지는 항상 false로 둠.
    /// </summary>
    private void UpdateSelectedParticipantHighlight()
    {
        if (Messages.Count == 0)
            return;

        string? selectedId = SelectedParticipant?.Id;
        string? selectedRole = SelectedParticipant?.Role;

        for (int i = 0; i < Messages.Count; i++)
        {
            var m = Messages[i];
            // System messages are forced to false, which also clears a flag set by an earlier
            // pass.
            if (m.IsSystem)
            {
                if (m.IsFromSelectedParticipant)
                    Messages[i] = m with { IsFromSelectedParticipant = false };
                continue;
            }

            // A match needs a non-blank selected id, the same id and the same role, compared
            // case-insensitively. A null selected role matches only messages with a null role.
            // Clearing the selection leaves no match, so every highlight is reset.
            bool match = !string.IsNullOrWhiteSpace(selectedId)
                && !string.IsNullOrWhiteSpace(m.ParticipantId)
                && string.Equals(m.ParticipantId, selectedId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(m.Role, selectedRole, StringComparison.OrdinalIgnoreCase);

            // Records are immutable, so a changed flag means replacing the item in the collection.
            // Writing only when the value differs avoids a Replace notification for every message.
            if (m.IsFromSelectedParticipant != match)
                Messages[i] = m with { IsFromSelectedParticipant = match };
        }
    }
}
