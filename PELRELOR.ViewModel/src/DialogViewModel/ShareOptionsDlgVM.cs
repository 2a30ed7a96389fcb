/*
 * Holds the sharing options edited in a dialog and converts them to and from SessionSettingsDto.
 * LoadFrom fills the bound properties from a DTO. Ok or Cancel records the outcome in IsConfirmed
 * and sends a CloseViewMessage so the view can close. The caller can then read IsConfirmed and
 * build the result with ToSessionSettingsDto.
 */
using PELRELOR.Shared.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Lantevel.Client.PELRELOR.Dtos;

namespace PELRELOR.ViewModel.DialogViewModel
{
    public partial class ShareOptionsDlgVM : ObservableObject
    {
        [ObservableProperty]
        private bool allowGuest = true;

        [ObservableProperty]
        private bool allowAuthSendCommands = true;

        [ObservableProperty]
        private bool allowAuthChat = true;

        [ObservableProperty]
        private bool allowGuestSendCommands = true;

        [ObservableProperty]
        private bool allowGuestChat = true;

        /// <summary>
        /// A value of 0 means there is no participant limit, and IsMaxParticipantsUnlimited is
        /// derived from it.
        /// </summary>
        [ObservableProperty]
        private byte maxParticipants = 10;

        public bool IsMaxParticipantsUnlimited
        {
            get => MaxParticipants == 0;
            set
            {
                // Turning unlimited off while the limit is 0 restores a default of 10, while a
                // nonzero limit is kept. For example, a limit of 25 becomes 0 when unlimited is
                // turned on and 10 when it is turned off again.
                var newValue = value ? (byte)0 : (byte)(MaxParticipants == 0 ? 10 : MaxParticipants);
                if (newValue == MaxParticipants) return;
                MaxParticipants = newValue;
            }
        }

        /// <summary>
        /// IsMaxParticipantsUnlimited has no backing field, so its change notification is raised
        /// here each time MaxParticipants changes.
        /// </summary>
        partial void OnMaxParticipantsChanged(byte value) => OnPropertyChanged(nameof(IsMaxParticipantsUnlimited));

        [ObservableProperty]
        private bool isHostPay = true;

        [ObservableProperty]
        private bool isDutchPay = false;

        /// <summary>정산 방식(settlement mode) 편집 허용 여부.</summary>
        [ObservableProperty]
        private bool canEditSettlementMode = true;

        [RelayCommand]
        private void Ok()
        {
            IsConfirmed = true;
            WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
        }

        [RelayCommand]
        private void Cancel()
        {
            IsConfirmed = false;
            WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
        }

        /// <summary>
        /// Stays null until Ok or Cancel has run.
        /// </summary>
        public bool? IsConfirmed { get; private set; }

        /// <summary>ToSessionSettingsDto() 반환값으로 서버에 전송할 DTO를 생성한다.</summary>
        public SessionSettingsDto ToSessionSettingsDto()
        {
            // Guest command and chat permissions are sent as false whenever guests are not
            // allowed, even if their own checkboxes stay on. The settlement mode is read from
            // IsDutchPay alone.
            return new SessionSettingsDto
            {
                // 초대 모드 전용 정책: 공개 방 지원 중단.
                IsPublic = false,

                RequiresAuth = !AllowGuest,
                AllowMemberCommand = AllowAuthSendCommands,
                AllowMemberChat = AllowAuthChat,
                AllowGuestCommand = AllowGuest && AllowGuestSendCommands,
                AllowGuestChat = AllowGuest && AllowGuestChat,
                MaxParticipants = MaxParticipants,
                SettlementMode = IsDutchPay ? "DUTCH_PAY" : "HOST_PAY"
            };
        }

        /// <summary>서버 DTO 값으로 UI 바인딩 속성을 채운다.</summary>
        public void LoadFrom(SessionSettingsDto dto)
        {
            // A null DTO leaves every property unchanged.
            if (dto is null) return;
            AllowGuest = !dto.RequiresAuth;
            AllowAuthSendCommands = dto.AllowMemberCommand;
            AllowAuthChat = dto.AllowMemberChat;
            AllowGuestSendCommands = dto.AllowGuestCommand;
            AllowGuestChat = dto.AllowGuestChat;
            MaxParticipants = dto.MaxParticipants;
            IsDutchPay = dto.IsDutchPay;
            IsHostPay = dto.IsHostPay;
        }
    }
}
