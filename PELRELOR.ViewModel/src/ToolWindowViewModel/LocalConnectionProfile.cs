using System.IO.Ports;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

/// <summary>
/// A saved serial or TCP connection of the Session Manager. Serial profiles use the port fields,
/// TCP profiles <see cref="Host"/> and <see cref="Port"/>.
/// </summary>
public sealed class LocalConnectionProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public LocalConnectionKind Kind { get; set; }

    public string PortName { get; set; } = string.Empty;

    /// <summary>
    /// The serial defaults match <see cref="COMPortProperty"/>: 115200 8N1 without handshake.
    /// </summary>
    public int BaudRate { get; set; } = 115200;
    public int DataBits { get; set; } = 8;
    public Parity Parity { get; set; } = Parity.None;
    public NewStopBits StopBits { get; set; } = NewStopBits.One;
    public Handshake Handshake { get; set; } = Handshake.None;

    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }

    public override string ToString() => Name;
}
