/*
 * Holds a key file path, a hex file path and a hardware version string, each assigned once in the
 * constructor.
 */
namespace PELRELOR.ViewModel.DocumentViewModel;

public sealed class NordicTestParameters
{
    public string KeyFullPath { get; }
    public string HexFullPath { get; }
    public string HardwareVersion { get; }

    public NordicTestParameters(string keyFullPath, string hexFullPath, string hardwareVersion)
    {
        KeyFullPath = keyFullPath;
        HexFullPath = hexFullPath;
        HardwareVersion = hardwareVersion;
    }
}
