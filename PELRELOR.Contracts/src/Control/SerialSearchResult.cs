/*
 * Immutable record for one serial search: status, port, hex mode, the matches, a flag for further
 * matches, snapshot length and a message.
 */
using System.Collections.Generic;

namespace PELRELOR.Contracts.Control;

public sealed record SerialSearchResult(
    string Status,
    string PortName,
    bool Hex,
    IReadOnlyList<SerialSearchMatch> Matches,
    bool HasMore,
    int SnapshotLength,
    string Message);
