/*
 * Models the endpoints the explorer can list: an abstract base exposing a name and an open state,
 * process and network variants identified by a host string, and a serial variant that wraps a
 * SerialPort and exposes its settings as notifying properties. Each variant compares equal by
 * PortName alone, so two instances for the same name are interchangeable in lists and hash sets.
 * The serial variant's settings move to and from COMPortProperty for editing, and its Open and
 * Close act directly on the wrapped port.
 */
using System.Diagnostics;
using System.IO.Ports;
using PELRELOR.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

public abstract class PortVM : ObservableObject
{
    public abstract string PortName { get; }

    public abstract bool IsPortOpen { get; }

    #region Overrides
    /// <summary>
    /// List controls that show the object without a template display the port name.
    /// </summary>
    public override string ToString() => PortName;
    #endregion
}

public class ProcessPortVM : PortVM
{
    public override string PortName => Host;

    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// Full command line string (e.g., "exe arg1 arg2 ...").
    /// </summary>
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Reports open in every case; this variant has no open or close step.
    /// </summary>
    public override bool IsPortOpen => true;

    #region Overrides
    /// <summary>
    /// Identity is the host alone, so Command is ignored: two entries with the same host but
    /// different commands are equal and hash alike.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is ProcessPortVM portVM &&
               PortName == portVM.PortName;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(PortName);
    }

    public static bool operator ==(ProcessPortVM? left, ProcessPortVM? right)
    {
        // EqualityComparer.Default handles null operands: two nulls are equal, one null is
        // unequal, otherwise Equals above decides.
        return EqualityComparer<ProcessPortVM>.Default.Equals(left, right);
    }

    public static bool operator !=(ProcessPortVM? left, ProcessPortVM? right)
    {
        return !(left == right);
    }
    #endregion
}

public class NetworkPortVM : PortVM
{
    public override string PortName => Host;

    public string Host { get; set; } = string.Empty;

    public override bool IsPortOpen => true;

    #region Overrides
    public override bool Equals(object? obj)
    {
        // A NetworkPortVM never equals a ProcessPortVM with the same host, because the type test
        // fails.
        return obj is NetworkPortVM portVM &&
               PortName == portVM.PortName;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(PortName);
    }

    public static bool operator ==(NetworkPortVM? left, NetworkPortVM? right)
    {
        return EqualityComparer<NetworkPortVM>.Default.Equals(left, right);
    }

    public static bool operator !=(NetworkPortVM? left, NetworkPortVM? right)
    {
        return !(left == right);
    }
    #endregion
}

/// <summary>
/// Represents a serial port.
/// <para>Wraps <see cref="SerialPort"/>.</para>
/// </summary>
[DebuggerDisplay($"{{{nameof(GetDebuggerDisplay)}(),nq}}")]
public class COMPortVM : PortVM
{
    /// <summary>
    /// Internal, so other code in this assembly can reach it. Every setting property below reads
    /// and writes straight through to this object and keeps no copy of its own.
    /// </summary>
    internal SerialPort _serialPort;
    private bool _isUsb;
    private string _caption = string.Empty;
    private string _deviceId = string.Empty;

    public bool IsUsb
    {
        get => _isUsb;
        set
        {
            if (_isUsb != value)
            {
                _isUsb = value;
                // Description is built from IsUsb, so its change is raised as well; without it, a
                // bound Description would keep a stale USB suffix.
                OnPropertyChanged(nameof(IsUsb));
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    public string Caption
    {
        get => _caption;
        set
        {
            if (_caption != value)
            {
                _caption = value;
                OnPropertyChanged(nameof(Caption));
            }
        }
    }

    public string DeviceId
    {
        get => _deviceId;
        set
        {
            if (_deviceId != value)
            {
                _deviceId = value;
                OnPropertyChanged(nameof(DeviceId));
            }
        }
    }

    /// <summary>
    /// For example, port COM3 with IsUsb true gives "COM3 (USB)".
    /// </summary>
    public string Description => PortName + (IsUsb ? " (USB)" : string.Empty);

    /// <summary>
    /// Initializes a new instance of the <see cref="COMPortVM"/>.
    /// </summary>
    /// <param name="portName">
    /// Serial port name (e.g., COM3)
    /// </param>
    public COMPortVM(string portName)
    {
        // Starts at 115200 baud, 8 data bits, no parity, one stop bit and no handshake, the same
        // values a new COMPortProperty starts with.
        _serialPort = new SerialPort(portName)
        {
            PortName = portName,
            DataBits = 8,
            BaudRate = 115200,
            Parity = Parity.None,
            StopBits = StopBits.One,
            Handshake = Handshake.None
        };
    }

    [Display(Order = 1)]
    public override string PortName => _serialPort.PortName;

    [Browsable(false)]
    public override bool IsPortOpen => _serialPort?.IsOpen ?? false;

    /// <summary>
    /// Range is only metadata. The value goes straight to SerialPort, so any rejection comes from
    /// there, and the change is raised only after that assignment succeeds.
    /// </summary>
    [Range(110, 256000)]
    [Display(Order = 2)]
    public int BaudRate
    {
        get => _serialPort.BaudRate;
        set
        {
            if (_serialPort.BaudRate != value)
            {
                _serialPort.BaudRate = value;
                OnPropertyChanged(nameof(BaudRate));
            }
        }
    }

    [Range(5, 8)]
    [Display(Order = 3)]
    public int DataBits
    {
        get => _serialPort.DataBits;
        set
        {
            if (_serialPort.DataBits != value)
            {
                _serialPort.DataBits = value;
                OnPropertyChanged(nameof(DataBits));
            }
        }
    }

    [Display(Order = 4)]
    public Parity Parity
    {
        get => _serialPort.Parity;
        set
        {
            if (_serialPort.Parity != value)
            {
                _serialPort.Parity = value;
                OnPropertyChanged(nameof(Parity));
            }
        }
    }

    [Display(Order = 5)]
    public NewStopBits StopBit
    {
        // The two stop-bit enums are converted by casting the underlying integer, so their numeric
        // values must stay aligned; StopBits.One is 1.
        get => (NewStopBits)_serialPort.StopBits;
        set
        {
            if (_serialPort.StopBits != (StopBits)value)
            {
                _serialPort.StopBits = (StopBits)value;
                OnPropertyChanged(nameof(StopBit));
            }
        }
    }

    [Display(Order = 6)]
    public Handshake Handshake
    {
        get => _serialPort.Handshake;
        set
        {
            if (_serialPort.Handshake != value)
            {
                _serialPort.Handshake = value;
                OnPropertyChanged(nameof(Handshake));
            }
        }
    }

    public void Open()
    {
        // Can throw, for example if the port is missing or in use; the explorer's Connect command
        // runs this on a worker task and reports failures through an event.
        _serialPort.Open();
    }

    public void Close()
    {
        _serialPort.Close();
    }

    public void SetCOMPortProperty(COMPortProperty properties)
    {
        // Each value goes through its property setter, so only settings that differ are pushed to
        // the port and raise notifications; PortName is not copied.
        BaudRate = properties.BaudRate;
        DataBits = properties.DataBits;
        Parity = properties.Parity;
        StopBit = properties.StopBits;
        Handshake = properties.Handshake;
    }

    public COMPortProperty GetCOMPortProperty()
    {
        // A new detached copy: edits to it reach the port only when it is passed back to
        // SetCOMPortProperty.
        return new COMPortProperty()
        {
            PortName = PortName,
            BaudRate = BaudRate,
            DataBits = DataBits,
            Parity = Parity,
            StopBits = StopBit,
            Handshake = Handshake
        };
    }

    #region Overrides
    /// <summary>
    /// Uses ordinal, case-sensitive string equality, so "COM3" and "com3" are different ports here,
    /// although the explorer's port-set key treats them as one.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is COMPortVM portVM &&
               PortName == portVM.PortName;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(PortName);
    }

    public static bool operator ==(COMPortVM? left, COMPortVM? right)
    {
        return EqualityComparer<COMPortVM>.Default.Equals(left, right);
    }

    public static bool operator !=(COMPortVM? left, COMPortVM? right)
    {
        return !(left == right);
    }
    #endregion

    private string GetDebuggerDisplay()
    {
        // A freshly built COM3 displays as "[COM3] 115200bps, 8, None, 1, None, Closed"; stop bits
        // are shown as the enum's integer.
        var baud = $"{_serialPort.BaudRate}bps";
        var data = _serialPort.DataBits;
        var parity = _serialPort.Parity;
        var stop = (int)_serialPort.StopBits;
        var status = IsPortOpen ? "Open" : "Closed";
        return
            $"[{_serialPort.PortName}] {baud}, {data}, {parity}, {stop}, {_serialPort.Handshake}, {status}";
    }
}
