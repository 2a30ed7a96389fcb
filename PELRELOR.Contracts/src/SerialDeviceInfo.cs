/*
 * Describes a serial device and filters port-name lists. On macOS a device can appear as both a
 * /dev/tty. dial-in node and a /dev/cu. call-out node, and the dial-in name is dropped whenever
 * its call-out twin is listed. Other platforms get the list copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRELOR.Contracts;

public sealed record SerialDeviceInfo(string PortName, string Caption, string DeviceId, bool IsUsb);

public static class SerialPortNames
{
    private const string MacDialInPrefix = "/dev/tty.";
    private const string MacCallOutPrefix = "/dev/cu.";

    public static IReadOnlyList<string> PreferMacCallOutDevices(IEnumerable<string> portNames)
    {
        ArgumentNullException.ThrowIfNull(portNames);

        // Materialized once because it is scanned twice; e.g. [/dev/tty.usb1, /dev/cu.usb1,
        // /dev/tty.a] gives [/dev/cu.usb1, /dev/tty.a], with order kept.
        var names = portNames as IReadOnlyCollection<string> ?? portNames.ToArray();
        var callOut = names
            .Where(name => name?.StartsWith(MacCallOutPrefix, StringComparison.Ordinal) == true)
            .Select(name => name[MacCallOutPrefix.Length..])
            .ToHashSet(StringComparer.Ordinal);

        // Suffixes are compared ordinally and case-sensitively; null entries and names without the
        // dial-in prefix always pass through.
        return names
            .Where(name => name?.StartsWith(MacDialInPrefix, StringComparison.Ordinal) != true ||
                !callOut.Contains(name[MacDialInPrefix.Length..]))
            .ToArray();
    }

    public static IReadOnlyList<string> ForCurrentPlatform(IEnumerable<string> portNames)
    {
        return OperatingSystem.IsMacOS()
            ? PreferMacCallOutDevices(portNames)
            : portNames.ToArray();
    }
}
