/*
 * Immutable record holding an integrity value's algorithm, its hex text, the source byte count and
 * a byte-order flag.
 */
namespace PELRELOR.Contracts.Control;

public sealed record IntegrityCalculationResult(
    string Algorithm,
    string Hex,
    int SourceByteCount,
    bool ReverseIntegrityBytes);
