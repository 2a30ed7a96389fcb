using PELRELOR.Infrastructure.Services;

namespace PELRELOR.Infrastructure.EventArgs;

/// <summary>
/// Event args for DATA group messages.
/// Provides the declared source role/ID and raw base64 payload.
/// </summary>
public class DataReceivedEventArgs
{
    /// <summary>
    /// The declared source role ("serial" or "user").
    /// </summary>
    public DataSource Source { get; }

    /// <summary>
    /// Participant role.
    /// </summary>
    public string Role { get; }

    /// <summary>
    /// Participant ID.
    /// </summary>
    public string Id { get; }

    private readonly string? _rawBase64;
    private byte[]? _binaryData;

    /// <summary>
    /// Creates a new DataReceivedEventArgs instance.
    /// </summary>
    public DataReceivedEventArgs(DataSource source, string role, string id, string rawBase64)
    {
        Source = source;
        Role = role;
        Id = id;
        _rawBase64 = rawBase64;
    }

    /// <summary>
    /// Raw bytes decoded from base64 payload (cached on first access).
    /// </summary>
    public byte[] BinaryData
    {
        get
        {
            // Decoding happens once; an empty or null payload is never decoded and always yields
            // an empty array.
            if (_binaryData == null && !string.IsNullOrEmpty(_rawBase64))
            {
                try
                {
                    _binaryData = Convert.FromBase64String(_rawBase64);
                }
                catch
                {
                    // Invalid base64 is cached as an empty array, so later reads return empty
                    // without retrying or throwing.
                    _binaryData = Array.Empty<byte>();
                }
            }

            return _binaryData ?? Array.Empty<byte>();
        }
    }
}
