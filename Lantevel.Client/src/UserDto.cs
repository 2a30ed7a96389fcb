using System.Text.Json.Serialization;

/// <summary>
/// Plain data shape for a user record; IsAdmin is derived from AdminLevel and kept out of JSON by
/// JsonIgnore, so it is never sent or read, and any nonzero AdminLevel counts as admin.
/// ExtensionData starts as an empty dictionary, so it is not null unless a deserializer sets it to
/// null.
/// </summary>
public class UserDto
{
    /// <summary>회원 번호</summary>
    public ulong Id { get; set; }

    /// <summary>OAuth 공급자 (e.g., supabase, google)</summary>
    public string Provider { get; set; } = string.Empty;

    /// <summary>공급자 기준 사용자 ID</summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>사용자 이름</summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>사용자 이메일</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>프로필 이미지 URL</summary>
    public string PictureUrl { get; set; } = string.Empty;

    /// <summary>잔액</summary>
    public decimal Cash { get; set; }

    /// <summary>합계 사용금액</summary>
    public decimal TotSpentCash { get; set; }

    /// <summary>관리자 레벨</summary>
    public byte AdminLevel { get; set; }

    /// <summary>관리자 여부</summary>
    [JsonIgnore]
    public bool IsAdmin => AdminLevel > 0;

    /// <summary>무료 충전 가능 횟수</summary>
    public byte RechargeableCount { get; set; }

    /// <summary>가입 일시</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>최근 체류 시간</summary>
    public DateTime RecentComeAt { get; set; }

    /// <summary>다음 무료 충전 가능 시각 (UTC)</summary>
    public DateTime NextChargeableTimeUTC { get; set; }

    /// <summary>오늘 '광고 시청' 완료 횟수</summary>
    public byte AdsViewCount { get; set; }

    /// <summary>서버에서 내려온 추가 확장 데이터</summary>
    public Dictionary<string, object> ExtensionData { get; set; } = new();
}
