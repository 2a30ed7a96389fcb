using Microsoft.Extensions.Logging;

namespace PELRELOR.Contracts.Logging;

/// <summary>
/// Factory for the application's loggers; each creator targets a different kind of traffic and
/// output.
/// </summary>
public interface ILoggerService
{
    /// <summary>
    /// Creates a logger for use in constructor injection.
    /// Outputs to both console and file.
    /// </summary>
    /// <typeparam name="T">The type associated with the logger category.</typeparam>
    /// <returns>An <see cref="ILogger{T}"/> instance for type <typeparamref name="T"/>.</returns>
    ILogger<T> CreateSystemLogger<T>();

    /// <summary>
    /// Creates a logger for COM port traffic logging.
    /// Outputs raw bytes to the specified file and timestamped packets to console.
    /// </summary>
    /// <param name="fileName">Destination filename (e.g., "COM3_traffic.log").</param>
    /// <param name="hexFormat">If true, logs output in hexadecimal format; otherwise ASCII.</param>
    /// <returns>An <see cref="ILogger"/> instance for COM port logging.</returns>
    ILogger CreateCOMPortLogger(string fileName, bool hexFormat = false);

    /// <summary>
    /// Creates a logger specifically for AI interaction logs.
    /// Provides a clean, uncluttered logger for AI-related traffic.
    /// </summary>
    /// <param name="fileName">Destination filename (e.g., "AI_Debug.log").</param>
    /// <returns>An <see cref="ILogger"/> instance for AI logging.</returns>
    ILogger CreateAILogger(string fileName);

    /// <summary>
    /// Creates a logger for terminal session/PowerShell logging.
    /// Provides a clean, uncluttered logger for terminal/PowerShell session traffic.
    /// </summary>
    /// <param name="fileName">Destination filename (e.g., "Terminal_20260101.log").</param>
    /// <returns>An <see cref="ILogger"/> instance for terminal session logging.</returns>
    ILogger CreateTerminalLogger(string fileName);
}
