using System;

namespace PELRELOR.Contracts.Control;

/// <summary>
/// Sharing session state exposed over the PELRELOR API (SharePanel input source).
/// `ShareUrl` carries the session ID as `?sid=`.
/// </summary>
public sealed record CoTraceState(
    string Phase,          // CoTracePhase.Wire
    bool IsSharing,
    string PortName,
    string? SessionId = null,   // DB sid. Null when not sharing
    string? ShareUrl = null,   // CoTraceShareLink.Create(serviceSelfUri, sid) (null when not sharing)
    DateTimeOffset? StartedAt = null,
    CoTraceOptions? Options = null,
    decimal? CostPerSecond = null); // session pricing snapshot (tooltip). Null when not sharing
