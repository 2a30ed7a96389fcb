/*
 * Routes Microsoft.Extensions.Logging calls into append-mode text files below the configured data
 * root. There is one system file per local day and one file per sanitized name in each of the
 * serial, AI and terminal folders. Loggers are cached per type or per path and format, and data
 * loggers that resolve to the same path share one FileWriter. Each path is made full and must lie
 * strictly below the root, and folders are checked for links before a file opens. The _gate lock
 * guards the caches and the disposed flag, and each FileWriter serializes its own writes.
 */
#nullable enable

using System.Globalization;
using System.Text;
using PELRELOR.Common;
using PELRELOR.Common.Properties;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using Microsoft.Extensions.Logging;

namespace PELRELOR.Platform.Desktop;

/// <summary>Writes diagnostics into per-category log files below the application data root.</summary>
public sealed class DesktopLoggerService : ILoggerService, IDisposable
{
    /// <summary>
    /// Guards the three caches, the current system writer and path, and _disposed.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by full file path with the comparer chosen in the constructor, so on Windows "A.log"
    /// and "a.log" share one writer.
    /// </summary>
    private readonly Dictionary<string, FileWriter> _dataWriters;
    /// <summary>
    /// Uses default tuple equality, so asking for the same COM file with and without hexFormat
    /// gives two loggers that append to one shared writer.
    /// </summary>
    private readonly Dictionary<(string Path, MessageFormat Format), ILogger> _dataLoggers = [];
    /// <summary>
    /// Holds one SystemFileLogger&lt;T&gt; per T, stored as object because each T gives a different
    /// generic type.
    /// </summary>
    private readonly Dictionary<Type, object> _systemLoggers = [];
    private readonly string _root;
    private readonly string _systemDirectory;
    private readonly string _serialDirectory;
    private readonly string _aiDirectory;
    private readonly string _terminalDirectory;
    /// <summary>
    /// Stream factory used for every file; the public constructor opens for append and lets other
    /// processes read while the file is open.
    /// </summary>
    private readonly Func<string, Stream> _openStream;
    /// <summary>
    /// Current day's system file; both fields change together when the date-based path changes and
    /// are null until the first system write.
    /// </summary>
    private FileWriter? _systemWriter;
    private string? _systemPath;
    private bool _disposed;

    /// <summary>Initializes a logger using the log directories of the given configuration.</summary>
    public DesktopLoggerService(AppConfiguration configuration) : this(configuration,
        path => new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
    {
    }

    internal DesktopLoggerService(AppConfiguration configuration, Func<string, Stream> openStream)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _openStream = openStream ?? throw new ArgumentNullException(nameof(openStream));
        // A relative root is refused before GetFullPath could resolve it against the current
        // directory.
        if (!Path.IsPathFullyQualified(configuration.AppDataRoot)) throw new ArgumentException("The preview application data root must be absolute.", nameof(configuration));
        // Trailing separators are trimmed so RequireContainedPath adds exactly one; "C:\Data\"
        // becomes "C:\Data", with the prefix "C:\Data\".
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(configuration.AppDataRoot));
        // A drive root or "/" is refused as the data root.
        if (string.Equals(_root, Path.GetPathRoot(_root), PathComparison)) throw new ArgumentException("A file-system root cannot be used as the preview data root.", nameof(configuration));

        // Each configured folder must resolve strictly below the root; a folder equal to the root
        // fails because the prefix test needs a trailing separator.
        _systemDirectory = RequireContainedPath(configuration.SystemLogDir);
        _serialDirectory = RequireContainedPath(configuration.COMPortLogDir);
        _aiDirectory = RequireContainedPath(configuration.AILogDir);
        _terminalDirectory = RequireContainedPath(configuration.TerminalLogDir);
        _dataWriters = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    /// <inheritdoc />
    public ILogger<T> CreateSystemLogger<T>()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            // Repeated calls for the same T return the same cached instance.
            if (!_systemLoggers.TryGetValue(typeof(T), out var existing)) _systemLoggers[typeof(T)] = existing = new SystemFileLogger<T>(this);
            return (ILogger<T>)existing;
        }
    }

    /// <inheritdoc />
    public ILogger CreateCOMPortLogger(string fileName, bool hexFormat = false)
        => CreateDataLogger(fileName, _serialDirectory, hexFormat ? MessageFormat.Hex : MessageFormat.Timestamp);

    /// <inheritdoc />
    public ILogger CreateAILogger(string fileName) => CreateDataLogger(fileName, _aiDirectory, MessageFormat.Timestamp);

    /// <inheritdoc />
    public ILogger CreateTerminalLogger(string fileName) => CreateDataLogger(fileName, _terminalDirectory, MessageFormat.Raw);

    /// <summary>Flushes every opened log file.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            // Errors are collected so one failing file does not stop the others from being
            // flushed.
            List<Exception> errors = [];
            foreach (var writer in GetWriters())
            {
                try { writer.Flush(); }
                catch (Exception exception) { errors.Add(exception); }
            }

            // One error is rethrown with its original stack; several are wrapped in one
            // AggregateException.
            ThrowReportedErrors(errors);
        }
    }

    /// <summary>Flushes and closes every opened log file.</summary>
    public void Dispose()
    {
        FileWriter[] writers;
        lock (_gate)
        {
            if (_disposed) return;
            // Once set, every create, flush and write path throws ObjectDisposedException,
            // including loggers already handed out.
            _disposed = true;
            // The writers are copied under the lock and then closed outside it.
            writers = [.. GetWriters()];
            _dataWriters.Clear();
            _dataLoggers.Clear();
            _systemLoggers.Clear();
            _systemWriter = null;
            _systemPath = null;
        }

        List<Exception> errors = [];
        foreach (var writer in writers)
        {
            try { writer.Dispose(); }
            catch (Exception exception) { errors.Add(exception); }
        }

        ThrowReportedErrors(errors);
    }

    private ILogger CreateDataLogger(string fileName, string directory, MessageFormat format)
    {
        // Example: "COM1" in the serial folder becomes "_COM1.log", and the combined path is
        // checked again for containment.
        var path = RequireContainedPath(Path.Combine(directory, SafeFileName(fileName) + ".log"));
        lock (_gate)
        {
            ThrowIfDisposed();
            var key = (path, format);
            if (_dataLoggers.TryGetValue(key, out var existing)) return existing;
            // An existing writer for the path is reused, so loggers with different formats on one
            // file share a stream.
            if (!_dataWriters.TryGetValue(path, out var writer)) _dataWriters.Add(path, writer = OpenWriter(path));
            DataFileLogger logger = new(this, writer, format);
            _dataLoggers.Add(key, logger);
            return logger;
        }
    }

    private void WriteSystem(string category, LogLevel level, string message, Exception? exception)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            // Read once, so the file's date and the line's timestamp agree.
            var now = DateTime.Now;
            var path = RequireContainedPath(Path.Combine(_systemDirectory, $"{now:yyyyMMdd}.log"));
            // This runs on the first write and whenever the local date changes. The new file is
            // opened before the old one is swapped out, so if opening throws, the previous writer
            // stays current.
            if (!string.Equals(_systemPath, path, PathComparison))
            {
                var replacement = OpenWriter(path);
                var previous = _systemWriter;
                _systemWriter = replacement;
                _systemPath = path;
                previous?.Dispose();
            }

            // The line holds the time, level text, category and message, followed by the exception
            // text when one is given.
            _systemWriter!.Write($"{now:HH:mm:ss.fff} [{LevelName(level)}] [{category}] {WithException(message, exception)}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// Only Information through Critical get here because of IsEnabled, so the default arm is
    /// reached only by Critical.
    /// </summary>
    private static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Information => CommonStrings.Com_LogLevelInformation,
        LogLevel.Warning => CommonStrings.Com_LogLevelWarning,
        LogLevel.Error => CommonStrings.Com_LogLevelError,
        _ => CommonStrings.Com_LogLevelCritical
    };

    private void WriteData(FileWriter writer, MessageFormat format, string message, Exception? exception)
    {
        // Only the disposed check takes the gate; the write itself is serialized by the
        // FileWriter's own lock.
        lock (_gate) ThrowIfDisposed();

        message = WithException(message, exception);
        // Timestamp gives "[HH:mm:ss.fff] message". Hex puts the stamp on its own line with the
        // message below it. Raw writes the message alone, each followed by a newline.
        var output = format switch
        {
            MessageFormat.Timestamp => $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}",
            MessageFormat.Hex => $"[{DateTime.Now:HH:mm:ss.fff}] {Environment.NewLine}{message}{Environment.NewLine}",
            _ => message + Environment.NewLine
        };
        writer.Write(output);
    }

    private FileWriter OpenWriter(string path)
    {
        RequireContainedPath(path);
        var parent = Path.GetDirectoryName(path)!;
        // This check runs before CreateDirectory so no folders are created through a linked
        // ancestor, and it runs again afterwards for the folders that now exist.
        RejectLinksInsideRoot(parent, path);
        Directory.CreateDirectory(parent);
        RejectLinksInsideRoot(parent, path);
        return new(_openStream(path));
    }

    private void RejectLinksInsideRoot(string directory, string filePath)
    {
        // Walks up from the file's folder and stops at the root, so ancestors above the root are
        // not inspected.
        for (DirectoryInfo? current = new(directory); current != null; current = current.Parent)
        {
            // LinkTarget catches symbolic links; the reparse-point flag also catches existing
            // folders such as Windows junctions.
            if (current.LinkTarget != null || (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            {
                throw new IOException(string.Format(CultureInfo.CurrentCulture, CommonStrings.Com_LogFolderIsLink, current.FullName));
            }

            if (string.Equals(current.FullName, _root, PathComparison)) break;
        }

        FileInfo file = new(filePath);
        // The log file itself must not be a symbolic link.
        if (file.LinkTarget != null) throw new IOException(string.Format(CultureInfo.CurrentCulture, CommonStrings.Com_LogFileIsLink, filePath));
    }

    private string RequireContainedPath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        // The separator in the prefix keeps a sibling such as "C:\DataX" from passing against a
        // root of "C:\Data".
        if (!fullPath.StartsWith(_root + Path.DirectorySeparatorChar, PathComparison))
        {
            throw new ArgumentException("Log files must remain inside the preview application data root.", nameof(path));
        }

        return fullPath;
    }

    private static string SafeFileName(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // Trailing spaces and dots are trimmed; a name made only of these fails the length check
        // below.
        var safe = FileNameSanitizer.ReplaceInvalidCharacters(fileName).TrimEnd(' ', '.');
        if (safe.Length == 0) throw new ArgumentException("The log file name must contain usable characters.", nameof(fileName));
        // Reserved-name tests use the part before the first dot, so "nul.txt" becomes "_nul.txt".
        var basename = safe.Split('.')[0];
        // COM and LPT names count only with a single digit from 1 to 9: "LPT1" gets a prefix,
        // "COM10" and "COM0" do not.
        if (basename.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || basename.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || basename.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || basename.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || ((basename.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || basename.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && basename.Length == 4 && basename[3] is >= '1' and <= '9')) safe = "_" + safe;
        return safe;
    }

    private IEnumerable<FileWriter> GetWriters()
    {
        // Data writers are keyed by path, so a writer shared by several loggers is returned once.
        foreach (var writer in _dataWriters.Values) yield return writer;
        if (_systemWriter != null) yield return _systemWriter;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string WithException(string message, Exception? exception) => exception == null ? message : message + Environment.NewLine + exception;

    private static void ThrowReportedErrors(List<Exception> errors)
    {
        if (errors.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(errors[0]).Throw();
        if (errors.Count > 1) throw new AggregateException("One or more log files could not be flushed or closed.", errors);
    }

    private abstract class FileLogger : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => EmptyScope.Instance;
        /// <summary>
        /// Enables Information through Critical; Trace, Debug and None are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel is >= LogLevel.Information and < LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The level check comes first, so a null formatter is rejected only for enabled
            // levels.
            if (!IsEnabled(logLevel)) return;
            ArgumentNullException.ThrowIfNull(formatter);
            Write(logLevel, formatter(state, exception), exception);
        }

        protected abstract void Write(LogLevel level, string message, Exception? exception);
    }

    private sealed class SystemFileLogger<T>(DesktopLoggerService owner) : FileLogger, ILogger<T>
    {
        /// <summary>
        /// The category is the type's full name, or its simple name when FullName is null.
        /// </summary>
        protected override void Write(LogLevel level, string message, Exception? exception)
            => owner.WriteSystem(typeof(T).FullName ?? typeof(T).Name, level, message, exception);
    }

    private sealed class DataFileLogger(DesktopLoggerService owner, FileWriter writer, MessageFormat format) : FileLogger
    {
        /// <summary>
        /// Each data logger stays bound to the writer and format it was created with.
        /// </summary>
        protected override void Write(LogLevel level, string message, Exception? exception) => owner.WriteData(writer, format, message, exception);
    }

    private sealed class EmptyScope : IDisposable
    {
        public static EmptyScope Instance { get; } = new();
        public void Dispose() { }
    }

    private sealed class FileWriter : IDisposable
    {
        private readonly Stream _stream;
        private readonly StreamWriter _writer;
        private readonly object _writerGate = new();
        private bool _writerDisposed;

        public FileWriter(Stream stream)
        {
            _stream = stream;
            // Writes UTF-8 with a byte-order mark and flushes on each write. The stream is left
            // open so Dispose closes it separately, and if construction fails the stream is closed
            // here because nothing else owns it.
            try { _writer = new StreamWriter(_stream, new UTF8Encoding(true), 4096, true) { AutoFlush = true }; }
            catch { _stream.Dispose(); throw; }
        }

        public void Write(string message)
        {
            lock (_writerGate) { ObjectDisposedException.ThrowIf(_writerDisposed, this); _writer.Write(message); }
        }

        public void Flush()
        {
            lock (_writerGate) { ObjectDisposedException.ThrowIf(_writerDisposed, this); _writer.Flush(); }
        }

        public void Dispose()
        {
            lock (_writerGate)
            {
                // A second Dispose returns without touching the stream.
                if (_writerDisposed) return;
                _writerDisposed = true;
                List<Exception> errors = [];
                // The writer is closed before the stream, and both are attempted even if the first
                // fails.
                try { _writer.Dispose(); }
                catch (Exception exception) { errors.Add(exception); }
                try { _stream.Dispose(); }
                catch (Exception exception) { errors.Add(exception); }
                ThrowReportedErrors(errors);
            }
        }
    }

    private enum MessageFormat { Timestamp, Hex, Raw }
}
