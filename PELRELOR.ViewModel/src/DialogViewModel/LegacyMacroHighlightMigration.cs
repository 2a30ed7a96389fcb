/*
 * Moves stored macros off the default monitoring foreground once, and records that in a marker
 * file so the move is not repeated. Apply changes the items in place and reports how many changed.
 * TryMarkComplete writes the marker through a uniquely named temp file that is then moved into
 * place. IsComplete reads the cached flag or the marker's existence. In MacroDlgVM.LoadAsync the
 * order is Apply, save the changed list, then mark complete, so a failed save leaves the move to
 * run again. Logging is optional, and a failure while logging a warning is swallowed.
 */
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.ViewModel.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PELRELOR.ViewModel.DialogViewModel;

public sealed class LegacyMacroHighlightMigration
{
    private readonly ILogger? _logger;
    /// <summary>
    /// Caches only a positive result: once set it is never cleared, and IsComplete stops checking
    /// the disk.
    /// </summary>
    private volatile bool _complete;

    public LegacyMacroHighlightMigration(AppConfiguration configuration, ILoggerService? loggers = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        MarkerPath = configuration.MacroHighlightMigrationFilePath;
        _logger = loggers?.CreateSystemLogger<LegacyMacroHighlightMigration>();
    }

    public string MarkerPath { get; }
    public bool IsComplete
    {
        get
        {
            if (_complete) return true;
            // The file check repeats on each call until the marker exists, so a marker written by
            // another process is picked up.
            if (File.Exists(MarkerPath)) _complete = true;

            return _complete;
        }
    }

    /// <summary>
    /// Null items and items already false are skipped; e.g. three items, one null and two with the
    /// flag set, return 2.
    /// </summary>
    internal static int Apply(IEnumerable<MacroItem> items)
    {
        var changed = 0;
        foreach (var item in items)
        {
            if (item is null || !item.UseDefaultMonitoringFG) continue;
            item.UseDefaultMonitoringFG = false;
            changed++;
        }
        return changed;
    }

    internal bool TryMarkComplete()
    {
        if (IsComplete) return true;
        // The Guid suffix gives each attempt its own temp name, so FileMode.CreateNew does not
        // clash with another writer's temp file.
        var temp = MarkerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The null-forgiving operator assumes MarkerPath includes a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            var payload =
                "{\"Migration\":\"LegacyWpfMacroHighlight\",\"Version\":1,\"CompletedUtc\":\"" +
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\"}";
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(new UTF8Encoding(false).GetBytes(payload));
                // The contents are forced to disk before the rename, so the marker does not appear
                // before its data is written.
                stream.Flush(flushToDisk: true);
            }
            try
            {
                // Without an overwrite flag the move throws if the marker already exists; the
                // filter below treats that case as success.
                File.Move(temp, MarkerPath);
            }
            catch (IOException) when (File.Exists(MarkerPath))
            {
                // Another completed application won the race. Do not overwrite its evidence.
            }
            _complete = true;
            _logger?.LogInformation("{Message}", Resource.MacroLog_HighlightMoveRecorded);
            return true;
        }
        catch (Exception error)
        {
            // _complete stays false, so a later IsComplete or TryMarkComplete tries again.
            ReportFailure(Resource.MacroLog_HighlightMoveMarkFailed, error);
            return false;
        }
        finally
        {
            // The temp file is left over only if the move did not happen.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception)
            {
                // Temp cleanup must not alter migration correctness or replace the original marker failure.
            }
        }
    }

    internal void ReportMigrated(int count)
    {
        var logger = _logger;
        if (logger is null) return;
        logger.LogInformation("{Message}", string.Format(CultureInfo.CurrentCulture, Resource.MacroLog_HighlightMoved, count));
    }

    internal void ReportFailure(string sentence, Exception? exception = null)
    {
        try
        {
            var logger = _logger;
            if (logger is null) return;
            logger.LogWarning(exception, "{Message}", sentence);
        }
        catch (Exception)
        {
            // Macro configuration must remain usable when diagnostics are unavailable.
        }
    }
}
