using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PELRELOR.Common;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Keeps every data sender in one JSON file. While that file does not exist yet, the senders the
/// earlier version saved one file each in the data-sender folder are imported instead; those
/// files are left in place.
/// </summary>
public sealed class SenderWorkspaceStore : ISenderWorkspaceStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path;
    private readonly string _legacyDirectory;
    // Saves run one at a time, so an older snapshot cannot land after a newer one.
    private readonly SemaphoreSlim _writes = new(1, 1);

    public SenderWorkspaceStore(string path, string legacyDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _legacyDirectory = legacyDirectory ?? string.Empty;
    }

    /// <summary>
    /// A workspace file that cannot be read gives no entries and CanSave false, so the file the
    /// user still has is not overwritten by an empty set.
    /// </summary>
    public Task<SenderWorkspaceLoadResult> LoadAsync(CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            if (File.Exists(_path))
            {
                try
                {
                    var entries = JsonSerializer.Deserialize<SenderWorkspaceEntry[]>(
                        File.ReadAllText(_path), Json) ?? [];
                    return new SenderWorkspaceLoadResult(entries.Where(entry => entry is not null).ToArray(), [], false, true);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
                {
                    return new SenderWorkspaceLoadResult([], [Warning(_path, error)], false, false);
                }
            }
            return ImportLegacy(cancellationToken);
        }, cancellationToken);

    public async Task SaveAsync(IReadOnlyList<SenderWorkspaceEntry> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // The snapshot is taken before any await, on the caller's thread.
        var text = JsonSerializer.Serialize(entries, Json);
        await _writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await Task.Run(() => AtomicFile.WriteAllText(_path, text, new UTF8Encoding(false)), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _writes.Release();
        }
    }

    /// <summary>
    /// Each old file held one serialized sender whose property names match the entry's; a file
    /// that fails is reported and skipped. The entries get no default slot, so the first text and
    /// hex sender fill the two built-in senders.
    /// </summary>
    private SenderWorkspaceLoadResult ImportLegacy(CancellationToken cancellationToken)
    {
        List<SenderWorkspaceEntry> entries = [];
        List<string> warnings = [];
        if (!Directory.Exists(_legacyDirectory))
            return new SenderWorkspaceLoadResult(entries, warnings, false, true);
        foreach (var file in Directory.GetFiles(_legacyDirectory, "*.json").Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var entry = JsonSerializer.Deserialize<SenderWorkspaceEntry>(File.ReadAllText(file), Json);
                if (entry is not null)
                    entries.Add(entry with { DefaultSlot = null! });
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                warnings.Add(Warning(file, error));
            }
        }
        return new SenderWorkspaceLoadResult(entries, warnings, entries.Count > 0, true);
    }

    private static string Warning(string path, Exception error) =>
        string.Format(CultureInfo.CurrentCulture, Resource.AppLog_DataSenderLoadFailed, path, error.Message);
}
