using System;

namespace PELRELOR.Avalonia.Services;

/// <summary>An installed input source and, when it has key layout data, what it types.</summary>
internal sealed record MacInstalledLayout(string Id, Func<ushort, bool, string>? Characters);
