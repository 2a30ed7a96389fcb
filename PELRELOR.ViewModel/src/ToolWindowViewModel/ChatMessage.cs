using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    /// <summary>
    /// 채팅 메시지.
    /// </summary>
    /// <param name="Id">메시지 고유 식별자.</param>
    /// <param name="Text">메시지 본문 또는 구조화된 콘텐츠의 텍스트 부분.</param>
    /// <param name="IsMine">내가 보낸 메시지이면 true.</param>
    /// <param name="Timestamp">발신 시각.</param>
    /// <param name="IsSystem">시스템/이벤트 메시지이면 true.</param>
    /// <param name="UserId">발신자 식별자.</param>
    public sealed record ChatMessage(
        Guid Id,
        string Text,
        bool IsMine,
        DateTime Timestamp,
        bool IsSystem,
        string? UserId = null)
    {
        /// <summary>로컬에서 보낸 메시지 생성.</summary>
        public static ChatMessage FromLocal(string t) =>
            new(Guid.NewGuid(), t, true, DateTime.Now, false, null);

        /// <summary>원격에서 수신한 메시지 생성.</summary>
        public static ChatMessage FromRemote(string t, string? userId = null) =>
            new(Guid.NewGuid(), t, false, DateTime.Now, false, userId);

        /// <summary>시스템 메시지 생성 (참가, 종료 등).</summary>
        public static ChatMessage System(string t) =>
            new(Guid.NewGuid(), t, false, DateTime.Now, true, null);

        /// <summary>경고(알람) 메시지 여부.</summary>
        public bool IsAlarm { get; init; }

        /// <summary>참가자 역할 (consultant / manager 등).</summary>
        public string? Role { get; init; }

        /// <summary>참가자 식별자.</summary>
        public string? ParticipantId { get; init; }

        /// <summary>선택한 현재 참가자가 작성한 메시지이면 true.</summary>
        public bool IsFromSelectedParticipant { get; init; }

        /// <summary>권한별 강조 색. 없을 수 있음.</summary>
        public string? AccentColor { get; init; }

        /// <summary>아이콘 URL. 없을 수 있음.</summary>
        public string? IconUrl { get; init; }

        /// <summary>원격 메시지는 발신자와 본문을 리소스 형식으로, 그 외에는 본문을 반환.</summary>
        public override string ToString()
        {
            // Only messages received from others that carry a UserId use the sender format. The
            // resource string gets UserId as argument 0 and Text as argument 1, in the current
            // culture. A remote message without a UserId, such as one built by FromRemote with no
            // userId, falls through to the bare text.
            if (!IsMine && !IsSystem && !string.IsNullOrEmpty(UserId))
                return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, Resource.Vm_ChatMessageFromSender, UserId, Text);

            // Local messages, system messages and sender-less remote messages show just the body.
            return Text;
        }
    }
}
