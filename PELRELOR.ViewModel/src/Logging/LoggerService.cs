/*
 * Builds Microsoft.Extensions.Logging loggers backed by Serilog file sinks. One shared system
 * logger is created at construction. Data loggers for COM port, AI and terminal logs are created
 * on request per file. Data loggers are cached in _dataLoggers by directory plus file name, so
 * asking again for the same name returns the same logger and file sink rather than opening a
 * second writer.
 */
namespace PELRELOR.ViewModel.Logging;

using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Common.Properties;

using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;

public class LoggerService : ILoggerService
{
    private readonly AppConfiguration _config;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory _systemFactory;
    private readonly Dictionary<string, Microsoft.Extensions.Logging.ILogger> _dataLoggers = [];

    public LoggerService(AppConfiguration config)
    {
        _config = config;

        // System logs roll daily, with the date inserted into the "-.log" name by the sink. Each
        // file is capped at 1 GiB (1024*1024*1024 bytes), and 31 files are kept. The enricher
        // supplies the LevelName used by the template. dispose: false keeps the Serilog logger
        // alive when the factory is disposed.
        _systemFactory = LoggerFactory.Create(builder => builder.AddSerilog(
            new LoggerConfiguration()
                .Enrich.With(new LevelNameEnricher())
                .WriteTo.File(Path.Combine(_config.SystemLogDir, "-.log"),
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:HH:mm:ss.fff} [{LevelName}] {Message:lj}{NewLine}",
                    fileSizeLimitBytes: 1024L * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31)
                .CreateLogger(),
            dispose: false));
    }

    public Microsoft.Extensions.Logging.ILogger<T> CreateSystemLogger<T>()
        => _systemFactory.CreateLogger<T>();

    private Microsoft.Extensions.Logging.ILogger CreateLogger(string fileName, string logDirectory, bool showTimestamp = true)
    {
        string logFilePath = Path.Combine(logDirectory, fileName);
        // CreateLogger and CreateLoggerFormat2 share this cache and key form. Whichever first
        // creates a key fixes its layout for later calls of either.
        if (!_dataLoggers.ContainsKey(logFilePath))
        {
            string messageFormat = showTimestamp ? "[{Timestamp:HH:mm:ss.fff}] {Message:lj}{NewLine}" : "{Message:lj}{NewLine}";
            // UTF8Encoding(true) writes a byte order mark at the start of each new file.
            Encoding utf8Bom = new UTF8Encoding(true);
            Microsoft.Extensions.Logging.ILoggerFactory factory = LoggerFactory.Create(builder => builder.AddSerilog(
                new LoggerConfiguration()
                    .WriteTo.File(Path.Combine(logDirectory, fileName + ".log"),
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        outputTemplate: messageFormat,
                        fileSizeLimitBytes: 1024L * 1024 * 1024,
                        rollingInterval: RollingInterval.Infinite,
                        retainedFileCountLimit: 31,
                        encoding: utf8Bom)
                    .CreateLogger(),
                dispose: false));
            _dataLoggers[logFilePath] = factory.CreateLogger(fileName);
        }
        return _dataLoggers[logFilePath];
    }

    private Microsoft.Extensions.Logging.ILogger CreateLoggerFormat2(string fileName, string logDirectory)
    {
        string logFilePath = Path.Combine(logDirectory, fileName);
        if (!_dataLoggers.ContainsKey(logFilePath))
        {
            // The hex layout puts the bracketed timestamp alone on one line and the message on the
            // next, so multi-line hex dumps start at the left edge.
            string messageFormat = "[{Timestamp:HH:mm:ss.fff}] {NewLine}{Message:lj}{NewLine}";
            Encoding utf8Bom = new UTF8Encoding(true);
            Microsoft.Extensions.Logging.ILoggerFactory factory = LoggerFactory.Create(builder => builder.AddSerilog(
                new LoggerConfiguration()
                    .WriteTo.File(Path.Combine(logDirectory, fileName + ".log"),
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        outputTemplate: messageFormat,
                        fileSizeLimitBytes: 1024L * 1024 * 1024,
                        rollingInterval: RollingInterval.Infinite,
                        retainedFileCountLimit: 31,
                        encoding: utf8Bom)
                    .CreateLogger(),
                dispose: false));
            _dataLoggers[logFilePath] = factory.CreateLogger(fileName);
        }
        return _dataLoggers[logFilePath];
    }

    public Microsoft.Extensions.Logging.ILogger CreateCOMPortLogger(string fileName, bool hexFormat = false)
    {
        // The hex flag only chooses the layout; both paths write to the COM port log directory.
        if (hexFormat)  return CreateLoggerFormat2(fileName, _config.COMPortLogDir);

        return CreateLogger(fileName, _config.COMPortLogDir);
    }

    public Microsoft.Extensions.Logging.ILogger CreateAILogger(string fileName)
        => CreateLogger(fileName, _config.AILogDir);

    /// <summary>
    /// Terminal logs pass false, so their lines carry the message alone without a timestamp.
    /// </summary>
    public Microsoft.Extensions.Logging.ILogger CreateTerminalLogger(string fileName)
        => CreateLogger(fileName, _config.TerminalLogDir, false);

    // Serilog 레벨 이름을 로그 파일에서 사용하는 알림/오류/심각 표기로 변환합니다.
    private sealed class LevelNameEnricher : ILogEventEnricher
    {
        /// <summary>
        /// Information, Warning and Error map to their own strings. Every other level, including
        /// Verbose, Debug and Fatal, maps to the critical text.
        /// </summary>
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            string levelName = logEvent.Level switch
            {
                LogEventLevel.Information => CommonStrings.Com_LogLevelInformation,
                LogEventLevel.Warning => CommonStrings.Com_LogLevelWarning,
                LogEventLevel.Error => CommonStrings.Com_LogLevelError,
                _ => CommonStrings.Com_LogLevelCritical,
            };
            // AddOrUpdateProperty overwrites any LevelName already on the event, so the mapped
            // text always wins.
            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("LevelName", levelName));
        }
    }
}
