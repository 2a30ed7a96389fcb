using System.Globalization;
using PELRELOR.Common.Properties;

namespace PELRELOR.Platform.Desktop.Keychain;

internal sealed partial class KeychainStatusException
{
    /// <param name="operation">The operation as shown to the user (read, add, update, delete).</param>
    /// <param name="status">The OSStatus the call returned.</param>
    /// <param name="description">The system's text for the status; null when there is none.</param>
    public KeychainStatusException(string operation, int status, string? description)
        : base(string.Format(
            CultureInfo.CurrentCulture,
            CommonStrings.Com_KeychainStatusError,
            operation,
            status,
            description ?? CommonStrings.Com_KeychainNoDescription))
    {
        Status = status;
    }
}
