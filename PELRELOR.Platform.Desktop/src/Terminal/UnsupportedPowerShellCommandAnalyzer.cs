/*
 * Implements the PowerShell command analyzer for hosts without a PowerShell parser: IsSupported is
 * false, and IsIncompleteCommand throws PlatformNotSupportedException for every input.
 */
#nullable enable
using System;
using PELRELOR.Contracts.Terminal;

namespace PELRELOR.Platform.Desktop.Terminal;

public sealed class UnsupportedPowerShellCommandAnalyzer : IPowerShellCommandAnalyzer
{
    public bool IsSupported => false;

    public bool IsIncompleteCommand(string command)
        => throw new PlatformNotSupportedException(
            "This host does not provide a PowerShell language parser.");
}
