/*
 * Implements the terminal session factory for hosts without an interactive terminal: IsSupported
 * reports false and CreatePowerShellSession always throws PlatformNotSupportedException, so a
 * caller can check IsSupported before asking for a session.
 */
#nullable enable
using System;
using PELRELOR.Contracts.Terminal;

namespace PELRELOR.Platform.Desktop.Terminal;

public sealed class UnsupportedTerminalSessionFactory : ITerminalSessionFactory
{
    public bool IsSupported => false;

    public ITerminalSession CreatePowerShellSession()
        => throw new PlatformNotSupportedException(
            "The interactive terminal is not yet available on macOS or Linux.");
}
