using PELRELOR.ViewModel.ToolWindowViewModel;
using Lantevel;
using System.Collections.Generic;
using System.Drawing;

namespace PELRELOR.ViewModel.Message
{
    public class ChangeToInputMode
    {
        public ChangeToInputMode(DocumentViewModel.DocumentVM messenger)
        {
            Messenger = messenger;
        }

        public DocumentViewModel.DocumentVM Messenger
        {
            get; set;
        }
    }

    public class ComHistoryConfigChangedMessage
    {
        /// <summary>
        /// 시간 표시 여부
        /// </summary>
        public bool DisplayTime { get; }

        /// <summary>
        /// 단어 강조 여부
        /// </summary>
        public bool WordHighlight { get; }

        /// <summary>
        /// 시간 포맷
        /// </summary>
        public string TimeFormat { get; }

        /// <summary>
        /// 설정이 변경되었다는 메시지
        /// </summary>
        /// <param name="displayTime">시간을 표시하는지 여부</param>
        /// <param name="wordHighlight">단어를 강조하는지 여부</param>
        public ComHistoryConfigChangedMessage(bool DisplayTime, bool wordHighlight, string timeFormat = "HH:mm:ss")
        {
            this.DisplayTime = DisplayTime;
            this.WordHighlight = wordHighlight;
            this.TimeFormat = timeFormat;
        }
    }

    public class COMPortConfigChangedMessage
    {
        /// <summary>
        /// 설정이 변경된 COM 포트
        /// </summary>
        public COMPortProperty ChangedCOMPortProperty { get; }

        /// <summary>
        /// COM 포트 설정 변경됨 메시지
        /// </summary>
        /// <param name="changedComPortProperty">설정이 변경된 COM 포트속성</param>
        public COMPortConfigChangedMessage(COMPortProperty changedComPortProperty)
        {
            this.ChangedCOMPortProperty = changedComPortProperty;
        }
    }

    public sealed class COMPortExplorerConfigChangedMessage
    {
        public bool ShowComPortCaption { get; }

        public COMPortExplorerConfigChangedMessage(bool showComPortCaption)
        {
            this.ShowComPortCaption = showComPortCaption;
        }
    }

    public class COMPortExplorerMessage
    {
        /// <summary>
        /// COM 포트 탐색기의 기능 종류
        /// </summary>
        public MessageType MsgType { get; private set; }

        /// <summary>
        /// 목적지 viewModel
        /// </summary>
        public object TargetVM { get; private set; }

        /// <summary>
        /// 중계할 메시지 제목
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// 중계할 메시지 내용
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// COM 포트 탐색기를 통한 메시지
        /// </summary>
        /// <param name="messageType">메시지 종류</param>
        /// <param name="targetVM">목적지</param>
        /// <param name="title">메시지 제목</param>
        /// <param name="message">메시지 내용</param>
        public COMPortExplorerMessage(MessageType messageType, object targetVM, string title, string message)
        {
            this.MsgType = messageType;
            this.TargetVM = targetVM;
            this.Title = title;
            this.Message = message;
        }

        public enum MessageType
        {
            OpenConfigureComport,
        }
    }

    /// <summary>
    /// Com 포트 리스트를 보내는 메시지
    /// </summary>
    internal class COMPortListMessage
    {
        /// <summary>
        /// 액세스 가능한 포트 리스트
        /// </summary>
        public IEnumerable<COMPortVM> NowCOMList => _comPortList;

        /// <summary>
        /// 내부 포트 리스트
        /// </summary>
        private readonly List<COMPortVM> _comPortList = new List<COMPortVM>();

        /// <summary>
        /// 액세스 가능한 포트 리스트를 보내는 메시지
        /// </summary>
        /// <param name="comPortList">액세스 가능한 포트 리스트</param>
        internal COMPortListMessage(IEnumerable<COMPortVM> comPortList)
        {
            // Copies the list at construction, so later changes to the source do not reach
            // receivers.
            _comPortList.AddRange(comPortList);
        }
    }

    internal class OpenedPortListMessage
    {
        /// <summary>
        /// 열려있는 포트 리스트
        /// </summary>
        public IEnumerable<PortVM> PortList => _portList;

        /// <summary>
        /// 내부 포트 리스트
        /// </summary>
        private readonly HashSet<PortVM> _portList = new HashSet<PortVM>();

        /// <summary>
        /// 열려있는 포트 리스트를 보내는 메시지
        /// </summary>
        /// <param name="portList">열려있는 포트 리스트</param>
        internal OpenedPortListMessage(IEnumerable<PortVM> portList)
        {
            // The HashSet removes duplicate ports, and null entries are skipped.
            _portList.AddRangeExceptNull(portList);
        }
    }

    public class DataSenderConfigChangedMessage
    {
        /// <summary>
        /// 전송 데이터서식 변경
        /// </summary>
        public bool SmakeEffect { get; }

        /// <summary>
        /// 단어 강조 여부
        /// </summary>
        public bool WordHighlight { get; }

        public DataSenderConfigChangedMessage(bool smakeEffect, bool wordHighlight)
        {
            this.SmakeEffect = smakeEffect;
            this.WordHighlight = wordHighlight;
        }
    }

    public sealed class DocumentBinaryMessage
    {
        /// <summary>
        /// 메시지를 보낸 Messenger Document
        /// </summary>
        public DocumentViewModel.DocumentVM Messenger { get; }

        /// <summary>
        /// 보내려는 데이터
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// 데이터 속성
        /// </summary>
        public DataProperty DataProp { get; }

        /// <summary>
        /// 데이터 표시 접두어
        /// </summary>
        public string Prefix { get; }

        public string ParticipantId { get; }

        public string ParticipantRole { get; }

        public DocumentBinaryMessage(DocumentViewModel.DocumentVM messenger, byte[] data, DataProperty dataProperty = DataProperty.Received)
            : this(messenger, data, dataProperty, string.Empty)
        {
        }

        public DocumentBinaryMessage(DocumentViewModel.DocumentVM messenger, byte[] data, DataProperty dataProperty, string prefix)
            : this(messenger, data, dataProperty, prefix, null, null)
        {
        }

        public DocumentBinaryMessage(DocumentViewModel.DocumentVM messenger, byte[] data, DataProperty dataProperty, string prefix, string participantId, string participantRole)
        {
            this.Messenger = messenger;
            this.Data = data;
            this.DataProp = dataProperty;
            // A null prefix becomes empty, so receivers can concatenate it without null checks.
            this.Prefix = prefix ?? string.Empty;
            this.ParticipantId = participantId;
            this.ParticipantRole = participantRole;
        }
    }

    /// <summary>
    /// Document 및 모든 DockingPositionVM 간 메시지
    /// </summary>
    public class DocumentMessage
    {
        /// <summary>
        /// 메시지를 보낸 Messenger Document
        /// </summary>
        public DocumentViewModel.DocumentVM Messenger
        {
            get; private set;
        }

        /// <summary>
        /// 메시지 타입
        /// </summary>
        public DocumentMessageType MessageType { get; private set; }

        /// <summary>
        /// 데이터(string)
        /// </summary>
        public string Data { get; set; } = string.Empty;

        /// <summary>
        /// 글자 색상 지정
        /// </summary>
        public Color ForeColor { get; set; } = Color.Empty;

        /// <summary>
        /// 데이터 속성
        /// </summary>
        public DataProperty DataProp { get; private set; } = DataProperty.Received;

        /// <summary>
        /// Document의 텍스트를 Data 멤버로 전달
        /// </summary>
        /// <param name="messenger">메시지를 보내는 Messenger Document</param>
        public DocumentMessage(DocumentViewModel.DocumentVM messenger, string data, DataProperty dataProperty = DataProperty.Received)
        {
            this.Messenger = messenger;
            this.Data = data;
            this.DataProp = dataProperty;
        }

        /// <summary>
        /// Document의 텍스트를 Data 멤버로 전달
        /// </summary>
        /// <param name="messenger">메시지를 보내는 Messenger Document</param>
        public DocumentMessage(DocumentViewModel.DocumentVM messenger, string data, Color foreColor)
        {
            this.Messenger = messenger;
            this.Data = data;
            this.ForeColor = foreColor;
        }

        /// <summary>
        /// Document 또는 DockPositionVM의 텍스트를 Data 멤버로 전달 요청
        /// </summary>
        /// <param name="messenger"></param>
        public DocumentMessage(DocumentViewModel.DocumentVM messenger)
        {
            // This constructor marks a GetText request; the other constructors leave MessageType
            // at its default value.
            this.Messenger = messenger;
            this.MessageType = DocumentMessageType.GetText;
        }
    }
}
