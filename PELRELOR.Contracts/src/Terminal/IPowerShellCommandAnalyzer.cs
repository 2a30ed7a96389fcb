/*
 * Contract with a support flag and a check that reports whether a command, which may be null, is
 * incomplete.
 */
namespace PELRELOR.Contracts.Terminal;

public interface IPowerShellCommandAnalyzer
{
    bool IsSupported { get; }

    bool IsIncompleteCommand(string? command);
}
