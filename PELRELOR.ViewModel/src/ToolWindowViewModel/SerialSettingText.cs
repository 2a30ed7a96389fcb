using System.Globalization;
using System.IO.Ports;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

/// <summary>
/// Shared user-facing text for SerialPort metadata and settings.
/// </summary>
public static class SerialSettingText
{
    /// <summary>
    /// Values outside the named members fall back to the enum's own name instead of throwing, so
    /// unexpected values still get a label.
    /// </summary>
    public static string Parity(Parity value) => value switch
    {
        System.IO.Ports.Parity.None => Properties.Resource.Vm_ParityNone,
        System.IO.Ports.Parity.Odd => Properties.Resource.Vm_ParityOdd,
        System.IO.Ports.Parity.Even => Properties.Resource.Vm_ParityEven,
        System.IO.Ports.Parity.Mark => Properties.Resource.Vm_ParityMark,
        System.IO.Ports.Parity.Space => Properties.Resource.Vm_ParitySpace,
        _ => value.ToString()
    };

    /// <summary>
    /// OnePointFive is formatted with the current culture so the decimal separator matches the
    /// user's locale, e.g. "1,5" under a comma-decimal culture.
    /// </summary>
    public static string StopBits(NewStopBits value) => value switch
    {
        NewStopBits.One => "1",
        NewStopBits.OnePointFive => 1.5.ToString(CultureInfo.CurrentCulture),
        NewStopBits.Two => "2",
        _ => value.ToString()
    };

    /// <summary>
    /// Only None is localized; the flow-control names are standard signal abbreviations and stay as
    /// literal text in every language.
    /// </summary>
    public static string Handshake(Handshake value) => value switch
    {
        System.IO.Ports.Handshake.None => Properties.Resource.Vm_HandshakeNone,
        System.IO.Ports.Handshake.XOnXOff => "XON/XOFF",
        System.IO.Ports.Handshake.RequestToSend => "RTS/CTS",
        System.IO.Ports.Handshake.RequestToSendXOnXOff => "RTS/CTS + XON/XOFF",
        _ => value.ToString()
    };

    /// <summary>
    /// Normalizes persisted session tokens such as "Even" to user-facing labels.
    /// </summary>
    public static string? ParityToken(string? token) =>
        Enum.TryParse<System.IO.Ports.Parity>(token, ignoreCase: true, out var parity)
            ? Parity(parity)
            : token;

    /// <summary>
    /// Normalizes persisted session tokens such as "One" to user-facing labels.
    /// </summary>
    public static string? StopBitsToken(string? token) =>
        Enum.TryParse<NewStopBits>(token, ignoreCase: true, out var stopBits)
            ? StopBits(stopBits)
            : token;

    /// <summary>
    /// Normalizes persisted session tokens such as "None" to user-facing labels.
    /// </summary>
    public static string? HandshakeToken(string? token) =>
        Enum.TryParse<System.IO.Ports.Handshake>(token, ignoreCase: true, out var handshake)
            ? Handshake(handshake)
            : token;
}
