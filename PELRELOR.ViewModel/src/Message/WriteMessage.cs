using System.IO.Ports;
using System.Net.Sockets;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.ViewModel.Message;

/// <summary>
/// Each public constructor sets exactly one target; the receiver picks the transport by whichever
/// is not null.
/// </summary>
public class WriteMessage
{
    // 단일 포트로 정보 송신시 사용
    public PortVM? Target { get; set; }

    // TCP 통신시 사용
    public TcpClient? TcpClient { get; }

    // UDP 통신시 사용
    public UdpClient? UdpClient { get; }

    // Port 미정 시 사용
    public SerialPort? SerialPort { get; }

    /// <summary>
    /// The bytes are sent as given; IsHexFormat tells how they should be shown or read.
    /// </summary>
    public byte[] WriteData { get; }

    public bool IsHexFormat { get; }
    
    /// <summary>
    /// Shared by the public constructors so the payload is always set the same way.
    /// </summary>
    private WriteMessage(byte[] message, bool isHexFormat)
    {
        WriteData = message;
        IsHexFormat = isHexFormat;
    }
    
    /// <summary>
    /// Target keeps a public setter, so it can be reassigned after construction. Raw bytes given
    /// without a format are binary, so they count as hex.
    /// </summary>
    public WriteMessage(PortVM? target, byte[] message, bool isHexFormat = true) : this(message, isHexFormat)
    {
        Target = target;
    }

    public WriteMessage(TcpClient? tcpClient, byte[] message, bool isHexFormat) : this(message, isHexFormat)
    {
        TcpClient = tcpClient;
    }

    public WriteMessage(UdpClient? udpClient, byte[] message, bool isHexFormat) : this(message, isHexFormat)
    {
        UdpClient = udpClient;
    }
}
