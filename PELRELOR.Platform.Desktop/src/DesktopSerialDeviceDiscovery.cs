/*
 * Builds a map from serial port name to device information on a thread-pool task. It lists the
 * ports, on macOS keeps the call-out devices, and uses USB details where a reader supplies them,
 * otherwise a plain entry for the port. Failures while accessing ports yield null, while
 * cancellation still throws.
 */
#nullable enable

using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using PELRELOR.Contracts;

namespace PELRELOR.Platform.Desktop;

/// <summary>Enumerates serial ports, adding USB device information where it is available.</summary>
public sealed class DesktopSerialDeviceDiscovery : ISerialDeviceDiscovery
{
    private readonly Func<string[]> _getPortNames;
    private readonly StringComparer _portNameComparer;
    private readonly bool _preferMacCallOutDevices;
    /// <summary>
    /// Null means no USB details are read; the public constructor supplies a reader only on macOS.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, SerialDeviceInfo>>? _readUsbDevices;

    /// <summary>
    /// The system's serial ports, compared as the platform names them; on macOS the call-out
    /// devices are preferred and USB details are read from the I/O Registry.
    /// </summary>
    public DesktopSerialDeviceDiscovery()
        : this(System.IO.Ports.SerialPort.GetPortNames,
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal,
            OperatingSystem.IsMacOS(), OperatingSystem.IsMacOS() ? MacUsbSerialDevices.Read : null)
    {
    }

    /// <summary>
    /// The comparer decides both key equality and the order of ports in the result.
    /// </summary>
    internal DesktopSerialDeviceDiscovery(Func<string[]> getPortNames, StringComparer portNameComparer,
        bool preferMacCallOutDevices = false, Func<IReadOnlyDictionary<string, SerialDeviceInfo>>? readUsbDevices = null)
    {
        _getPortNames = getPortNames ?? throw new ArgumentNullException(nameof(getPortNames));
        _portNameComparer = portNameComparer ?? throw new ArgumentNullException(nameof(portNameComparer));
        _preferMacCallOutDevices = preferMacCallOutDevices;
        _readUsbDevices = readUsbDevices;
    }

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<string, SerialDeviceInfo>?> GetDeviceInfoAsync(CancellationToken cancellationToken = default)
        => Task.Run<IReadOnlyDictionary<string, SerialDeviceInfo>?>(() =>
        {
            // A cancelled token also stops Task.Run from starting the work.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                IEnumerable<string> portNames = _getPortNames();
                if (_preferMacCallOutDevices)
                {
                    portNames = SerialPortNames.PreferMacCallOutDevices(portNames);
                }

                cancellationToken.ThrowIfCancellationRequested();
                var usbDevices = ReadUsbDevices();
                Dictionary<string, SerialDeviceInfo> devices = new(_portNameComparer);
                // Names are visited in comparer order, and blank names are skipped. When two names
                // are equal under the comparer, such as "COM1" and "com1" on Windows, TryAdd keeps
                // the first.
                foreach (var portName in portNames.Order(_portNameComparer))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!string.IsNullOrWhiteSpace(portName))
                    {
                        // Without USB data the entry repeats the port name in its first two
                        // fields.
                        _ = devices.TryAdd(portName, usbDevices.TryGetValue(portName, out var usb)
                            ? usb
                            : new SerialDeviceInfo(portName, portName, string.Empty, false));
                    }
                }

                return new ReadOnlyDictionary<string, SerialDeviceInfo>(devices);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception or SecurityException or PlatformNotSupportedException)
            {
                // Access failures while enumerating ports are reported as null.
                cancellationToken.ThrowIfCancellationRequested();
                // The cancellation check above means a null result reports a failed enumeration,
                // not a cancelled call.
                return null;
            }
        }, cancellationToken);

    /// <summary>
    /// Only missing-native-code errors are absorbed here. Other listed access errors from the
    /// reader reach the outer handler, which makes the whole result null.
    /// </summary>
    private IReadOnlyDictionary<string, SerialDeviceInfo> ReadUsbDevices()
    {
        if (_readUsbDevices == null)
        {
            return ReadOnlyDictionary<string, SerialDeviceInfo>.Empty;
        }

        try
        {
            return _readUsbDevices();
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // A missing native library or entry point leaves the plain port list usable.
            return ReadOnlyDictionary<string, SerialDeviceInfo>.Empty;
        }
    }
}
