/*
 * Lists USB-backed serial ports on macOS by querying the I/O Kit registry through P/Invoke into
 * IOKit and CoreFoundation. Read creates CFString keys for six registry properties and iterates
 * the IOSerialBSDClient services. For each port with a callout device path, it walks up the
 * IOService plane to the nearest IOUSBHostDevice, whose vendor and product IDs are required.
 * Describe turns the collected values into a SerialDeviceInfo keyed by the callout path. Keys, the
 * iterator, registry entries and property values are released in finally blocks.
 */
#nullable enable
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using PELRELOR.Contracts;

namespace PELRELOR.Platform.Desktop;

internal static class MacUsbSerialDevices
{
    private const string IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string SerialPortClass = "IOSerialBSDClient";
    private const string UsbDeviceClass = "IOUSBHostDevice";
    private const string ServicePlane = "IOService";
    private const uint MainPortDefault = 0;
    private const int Success = 0;
    private const uint Utf8 = 0x08000100;
    /// <summary>
    /// Number type requested from CFNumberGetValue, so each ID is read into a 32-bit int.
    /// </summary>
    private const nint SInt32 = 3;
    /// <summary>
    /// Each index selects both a name in PropertyNames and the matching CFString key built in Read,
    /// so these values must follow the order of that array.
    /// </summary>
    private const int CalloutDevice = 0;
    private const int ProductName = 1;
    private const int VendorName = 2;
    private const int SerialNumber = 3;
    private const int VendorId = 4;
    private const int ProductId = 5;

    /// <summary>
    /// Mirrors the CoreFoundation range passed by value to CFStringGetCharacters: two pointer-sized
    /// fields in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CFRange
    {
        public nint Location;
        public nint Length;
    }

    private static readonly string[] PropertyNames =
    [
        "IOCalloutDevice",
        "USB Product Name",
        "USB Vendor Name",
        "USB Serial Number",
        "idVendor",
        "idProduct"
    ];

    [DllImport(IOKitLibrary)]
    private static extern nint IOServiceMatching([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(IOKitLibrary)]
    private static extern int IOServiceGetMatchingServices(uint mainPort, nint matching, out uint iterator);

    [DllImport(IOKitLibrary)]
    private static extern uint IOIteratorNext(uint iterator);

    [DllImport(IOKitLibrary)]
    private static extern int IORegistryEntryGetParentEntry(
        uint entry,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string plane,
        out uint parent);

    [DllImport(IOKitLibrary)]
    private static extern int IOObjectConformsTo(
        uint entry,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string className);

    [DllImport(IOKitLibrary)]
    private static extern nint IORegistryEntryCreateCFProperty(
        uint entry,
        nint key,
        nint allocator,
        uint options);

    [DllImport(IOKitLibrary)]
    private static extern int IOObjectRelease(uint entry);

    [DllImport(CoreFoundationLibrary)]
    private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);

    [DllImport(CoreFoundationLibrary)]
    private static extern nint CFStringGetLength(nint text);

    [DllImport(CoreFoundationLibrary)]
    private static extern void CFStringGetCharacters(nint text, CFRange range, [Out] ushort[] buffer);

    [DllImport(CoreFoundationLibrary)]
    private static extern nuint CFGetTypeID(nint value);

    [DllImport(CoreFoundationLibrary)]
    private static extern nuint CFStringGetTypeID();

    [DllImport(CoreFoundationLibrary)]
    private static extern nuint CFNumberGetTypeID();

    [DllImport(CoreFoundationLibrary)]
    private static extern byte CFNumberGetValue(nint number, nint type, out int value);

    [DllImport(CoreFoundationLibrary)]
    private static extern void CFRelease(nint value);

    /// <summary>
    /// Returns an empty dictionary, not an exception, when a key cannot be created or the service
    /// query fails. Ports lacking a callout path, a USB ancestor or numeric vendor and product IDs
    /// are skipped. A later port with the same path replaces an earlier one.
    /// </summary>
    [SupportedOSPlatform("macos")]
    internal static IReadOnlyDictionary<string, SerialDeviceInfo> Read()
    {
        var devices = new Dictionary<string, SerialDeviceInfo>(StringComparer.Ordinal);
        var propertyNames = new nint[PropertyNames.Length];
        var iterator = 0u;
        try
        {
            // Keys are created once and shared across all ports; if one fails, the early return
            // still runs the outer finally, which releases those already created and skips zero
            // entries.
            for (var index = 0; index < propertyNames.Length; index++)
            {
                propertyNames[index] = CFStringCreateWithCString(
                    IntPtr.Zero,
                    PropertyNames[index],
                    Utf8);
                if (propertyNames[index] == IntPtr.Zero)
                {
                    return devices;
                }
            }

            // The matching dictionary is not released here because IOServiceGetMatchingServices
            // takes over its reference.
            var matching = IOServiceMatching(SerialPortClass);
            if (matching == IntPtr.Zero
                || IOServiceGetMatchingServices(MainPortDefault, matching, out var result) != Success)
            {
                return devices;
            }

            // Stored only after the query succeeds, so the outer finally releases the iterator
            // only when one was obtained.
            iterator = result;
            for (var port = IOIteratorNext(iterator); port != 0; port = IOIteratorNext(iterator))
            {
                // Reset per port so the inner finally releases only a USB ancestor found for this
                // port; the port itself is released on every path, including continue.
                var usbDevice = 0u;
                try
                {
                    var path = CopyString(port, propertyNames[CalloutDevice]);
                    if (path is null)
                    {
                        continue;
                    }

                    usbDevice = FindUsbDevice(port);
                    if (usbDevice == 0
                        || CopyNumber(usbDevice, propertyNames[VendorId]) is not { } vendorId
                        || CopyNumber(usbDevice, propertyNames[ProductId]) is not { } productId)
                    {
                        continue;
                    }

                    // Product name, vendor name and serial may each be null; only the two IDs
                    // decide whether a port is included.
                    devices[path] = Describe(
                        path,
                        CopyString(usbDevice, propertyNames[ProductName]),
                        CopyString(usbDevice, propertyNames[VendorName]),
                        vendorId,
                        productId,
                        CopyString(usbDevice, propertyNames[SerialNumber]));
                }
                finally
                {
                    if (usbDevice != 0)
                    {
                        IOObjectRelease(usbDevice);
                    }
                    IOObjectRelease(port);
                }
            }

            return devices;
        }
        finally
        {
            if (iterator != 0)
            {
                IOObjectRelease(iterator);
            }
            foreach (var propertyName in propertyNames)
            {
                if (propertyName != IntPtr.Zero)
                {
                    CFRelease(propertyName);
                }
            }
        }
    }

    /// <summary>
    /// The display name prefers the trimmed product name, then the vendor name, else the bare path.
    /// E.g. product " Widget ", vendor id 1027, product id 24577 and serial A1B2 on path
    /// /dev/cu.usbserial-A1B2 give name Widget (/dev/cu.usbserial-A1B2) and identity
    /// USB\VID_0403&amp;PID_6001\A1B2.
    /// </summary>
    internal static SerialDeviceInfo Describe(
        string path,
        string? product,
        string? vendor,
        int vendorId,
        int productId,
        string? serial)
    {
        var name = !string.IsNullOrWhiteSpace(product)
            ? product.Trim()
            : !string.IsNullOrWhiteSpace(vendor)
                ? vendor.Trim()
                : null;
        // IDs are written as upper-case hex padded to four digits; the serial segment and its
        // backslash are left out when the serial is blank.
        var usbIdentity = "USB\\VID_"
            + vendorId.ToString("X4")
            + "&PID_"
            + productId.ToString("X4")
            + (string.IsNullOrWhiteSpace(serial) ? string.Empty : "\\" + serial.Trim());
        return new SerialDeviceInfo(
            path,
            name is null ? path : name + " (" + path + ")",
            usbIdentity,
            true);
    }

    /// <summary>
    /// Walks parent links in the IOService plane until an ancestor conforms to IOUSBHostDevice, and
    /// returns 0 if the walk runs out first. The caller owns the returned entry. The starting port
    /// is never released here, each intermediate parent is released once the walk moves past it,
    /// and the last one is released on exit unless it is returned.
    /// </summary>
    private static uint FindUsbDevice(uint port)
    {
        var current = port;
        var release = false;
        try
        {
            uint parent;
            while (IORegistryEntryGetParentEntry(current, ServicePlane, out parent) == Success)
            {
                if (release)
                {
                    IOObjectRelease(current);
                }
                current = parent;
                release = true;
                // Clearing release hands the reference to the caller so the finally block does not
                // release it.
                if (IOObjectConformsTo(current, UsbDeviceClass) != 0)
                {
                    release = false;
                    return current;
                }
            }

            return 0;
        }
        finally
        {
            if (release)
            {
                IOObjectRelease(current);
            }
        }
    }

    /// <summary>
    /// Returns null when the property is absent or not a CFString, and an empty string for zero
    /// length; the copied property value is released in every case.
    /// </summary>
    private static string? CopyString(uint entry, nint key)
    {
        var value = IORegistryEntryCreateCFProperty(entry, key, IntPtr.Zero, 0);
        try
        {
            if (value == IntPtr.Zero || CFGetTypeID(value) != CFStringGetTypeID())
            {
                return null;
            }

            var length = CFStringGetLength(value);
            if (length <= 0)
            {
                return string.Empty;
            }

            // CFString length counts UTF-16 units, so the ushort buffer maps one-to-one onto
            // chars; checked throws rather than truncating a length above int.MaxValue.
            var buffer = new ushort[checked((int)length)];
            CFStringGetCharacters(value, new CFRange { Location = 0, Length = length }, buffer);
            return new string(MemoryMarshal.Cast<ushort, char>(buffer));
        }
        finally
        {
            if (value != IntPtr.Zero)
            {
                CFRelease(value);
            }
        }
    }

    /// <summary>
    /// Returns null unless the property exists, is a CFNumber and CFNumberGetValue reports success
    /// converting it to a 32-bit int; the copied value is always released.
    /// </summary>
    private static int? CopyNumber(uint entry, nint key)
    {
        var value = IORegistryEntryCreateCFProperty(entry, key, IntPtr.Zero, 0);
        try
        {
            return value != IntPtr.Zero
                && CFGetTypeID(value) == CFNumberGetTypeID()
                && CFNumberGetValue(value, SInt32, out var intValue) != 0
                    ? intValue
                    : null;
        }
        finally
        {
            if (value != IntPtr.Zero)
            {
                CFRelease(value);
            }
        }
    }
}
