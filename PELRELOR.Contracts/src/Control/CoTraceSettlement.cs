using System;

namespace PELRELOR.Contracts.Control;

/// <summary>Settlement result record (SharePanel final display).</summary>
public sealed record CoTraceSettlement(
    bool HasSettlement,
    decimal? CreditUsed = null,
    uint? TotalDurationSec = null,
    DateTimeOffset? SettledAt = null,
    decimal? RemainedCredits = null);
