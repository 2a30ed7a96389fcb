/*
 * Bundles a DocumentVM, a byte payload, its DataProperty and a prefix, with optional participant
 * details. The two shorter constructors forward to the full one with an empty prefix and null
 * participant values, so every null check happens in one place.
 */
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.ViewModel.Message;

public sealed class ThrottledViewMessage
{
    public DocumentVM Messenger { get; }
    public byte[] Data { get; }
    public DataProperty DataProp { get; }
    public string Prefix { get; }

    /// <summary>
    /// Historical records only. Not used by shared-session transport ordering.
    /// </summary>
    public string? ParticipantId { get; }
    public string? ParticipantRole { get; }

    public ThrottledViewMessage(DocumentVM messenger, byte[] data, DataProperty dataProp)
        : this(messenger, data, dataProp, string.Empty, null, null)
    {
    }

    public ThrottledViewMessage(DocumentVM messenger, byte[] data, DataProperty dataProp, string prefix)
        : this(messenger, data, dataProp, prefix, null, null)
    {
    }

    public ThrottledViewMessage(DocumentVM messenger, byte[] data, DataProperty dataProp, string prefix, string? participantId, string? participantRole)
    {
        // A null document throws at once, while a null payload becomes an empty array and a null
        // prefix an empty string, so readers never get null for those three.
        Messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
        Data = data ?? Array.Empty<byte>();
        DataProp = dataProp;
        Prefix = prefix ?? string.Empty;
        ParticipantId = participantId;
        ParticipantRole = participantRole;
    }
}
