/*
 * Assigns fixed integer codes to client platforms, from Android 0 to Unknown 6.
 */
namespace Lantevel.Client.Auth;

public enum PlatformCode
{
    Android = 0,
    iOS = 1,
    Windows = 2,
    MacCatalyst = 3,
    Linux = 4,
    Tizen = 5,
    Unknown = 6
}
