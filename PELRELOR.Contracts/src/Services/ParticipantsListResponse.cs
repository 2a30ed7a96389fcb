/*
 * Shapes the participant list returned for a session and makes each participant bindable. Every
 * settable property returns early when given an unchanged value and otherwise raises
 * PropertyChanged, so UI bindings refresh only on real changes. Role is the single source for
 * RoleType and the three Is...Role flags, which are computed on each read. IsSelf and AccentColor
 * are never read from or written to JSON.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace PELRELOR.Contracts.Services
{
    public sealed class ParticipantsListResponse
    {
        [JsonPropertyName("sid")]
        public string Sid { get; set; } = string.Empty;

        [JsonPropertyName("count")]
        public int Count { get; set; }

        [JsonPropertyName("participants")]
        public List<ParticipantItem> Participants { get; set; } = new();
    }

    public sealed class ParticipantItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string id = string.Empty;
        [JsonPropertyName("id")]
        public required string Id
        {
            get => id;
            set
            {
                if (id == value) return;
                id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        private string role = string.Empty;
        [JsonPropertyName("role")]
        public required string Role
        {
            get => role;
            set
            {
                if (role == value) return;
                role = value;
                OnPropertyChanged(nameof(Role));
                // RoleType and the Is...Role flags have no setters of their own, so the Role
                // setter must announce them too, or bound views would keep showing the old role.
                OnPropertyChanged(nameof(RoleType));
                OnPropertyChanged(nameof(IsHostRole));
                OnPropertyChanged(nameof(IsMemberRole));
                OnPropertyChanged(nameof(IsGuestRole));
            }
        }
        private string name = string.Empty;
        [JsonPropertyName("name")]
        public required string Name
        {
            get => name;
            set
            {
                if (name == value) return; // 같은 값이면 통신(UI 갱신) 차단
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private bool allowChat;
        [JsonPropertyName("allowChat")]
        public bool AllowChat
        {
            get => allowChat;
            set
            {
                if (allowChat == value) return;
                allowChat = value;
                OnPropertyChanged(nameof(AllowChat));
            }
        }

        private bool allowCommand;
        [JsonPropertyName("allowCommand")]
        public bool AllowCommand
        {
            get => allowCommand;
            set
            {
                if (allowCommand == value) return;
                allowCommand = value;
                OnPropertyChanged(nameof(AllowCommand));
            }
        }

        private DateTime joinedAt;
        [JsonPropertyName("joinedAt")]
        public DateTime JoinedAt
        {
            get => joinedAt;
            set
            {
                if (joinedAt == value) return;
                joinedAt = value;
                OnPropertyChanged(nameof(JoinedAt));
            }
        }

        private bool isHost;
        [JsonPropertyName("isHost")]
        public bool IsHost
        {
            get => isHost;
            set
            {
                if (isHost == value) return;
                isHost = value;
                OnPropertyChanged(nameof(IsHost));
            }
        }

        private bool isGuest;
        [JsonPropertyName("isGuest")]
        public bool IsGuest
        {
            get => isGuest;
            set
            {
                if (isGuest == value) return;
                isGuest = value;
                OnPropertyChanged(nameof(IsGuest));
            }
        }

        [JsonIgnore]
        public ParticipantRole RoleType => Role switch
        {
            "host" => ParticipantRole.Host,
            "member" => ParticipantRole.Member,
            "guest" => ParticipantRole.Guest,
            _ => ParticipantRole.Unknown
        };

        /// <summary>
        /// These are not marked JsonIgnore, so serializing an item also writes these three computed
        /// values; deserialization skips them because they have no setter.
        /// </summary>
        public bool IsHostRole => RoleType == ParticipantRole.Host;
        public bool IsMemberRole => RoleType == ParticipantRole.Member;
        public bool IsGuestRole => RoleType == ParticipantRole.Guest;

        private bool isSelf;
        /// <summary>
        /// Excluded from JSON, so its value comes only from code that sets it after
        /// deserialization.
        /// </summary>
        [JsonIgnore]
        public bool IsSelf
        {
            get => isSelf;
            set
            {
                if (isSelf == value) return;
                isSelf = value;
                OnPropertyChanged(nameof(IsSelf));
            }
        }

        private string iconUrl = string.Empty;
        [JsonPropertyName("iconUrl")]
        public string IconUrl
        {
            get => iconUrl;
            set
            {
                if (iconUrl == value) return;
                iconUrl = value;
                OnPropertyChanged(nameof(IconUrl));
            }
        }

        private string accentColor = string.Empty;
        [JsonIgnore]
        public string AccentColor
        {
            get => accentColor;
            set
            {
                if (accentColor == value) return;
                accentColor = value;
                OnPropertyChanged(nameof(AccentColor));
            }
        }

        /// <summary>
        /// Returns Name, so lists or text built from the object show the participant's name.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
