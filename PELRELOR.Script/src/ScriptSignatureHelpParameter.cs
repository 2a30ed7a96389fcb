/*
 * Describes one parameter in signature help: its name, its own signature text, its documentation,
 * whether it is optional or params, and an offset and length, all set once by the constructor.
 */
namespace PELRELOR.Script;

public sealed class ScriptSignatureHelpParameter
{
    public string Name { get; }

    public string Signature { get; }

    public string Documentation { get; }

    /// <summary>
    /// Offset and length are stored as given, with no range check.
    /// </summary>
    public int SignatureOffset { get; }

    public int SignatureLength { get; }

    public bool IsOptional { get; }

    public bool IsParams { get; }

    public ScriptSignatureHelpParameter(
        string name,
        string signature,
        string documentation,
        int signatureOffset,
        int signatureLength,
        bool isOptional,
        bool isParams)
    {
        Name = name;
        Signature = signature;
        Documentation = documentation;
        SignatureOffset = signatureOffset;
        SignatureLength = signatureLength;
        IsOptional = isOptional;
        IsParams = isParams;
    }
}
