// Stand-in for the Binary.HexaEditor library, written from PELRELOR's use, not the vendor's code.
// PELRELOR only imports Binary.HexaEditor.Domain (HexaEditorVM) and uses nothing from it. A
// namespace exists in a referenced assembly only through a type, so this holds one internal type.
namespace Binary.HexaEditor.Domain;

/// <summary>
/// Makes the imported namespace exist; nothing uses it.
/// </summary>
internal static class NamespaceMarker
{
}
