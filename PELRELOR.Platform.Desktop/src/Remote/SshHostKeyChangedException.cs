using PELRELOR.Common.Properties;

namespace PELRELOR.Platform.Desktop.Remote;

/// <summary>
/// The server offered a host key other than the approved pin, so the connection was refused.
/// </summary>
public sealed class SshHostKeyChangedException : Exception
{
    /// <param name="innerException">The connect failure the refused key caused.</param>
    public SshHostKeyChangedException(Exception innerException)
        : base(CommonStrings.Com_SshHostKeyChanged, innerException)
    {
    }
}
