using System.Text.Json;
using PELRELOR.Common;
using PELRELOR.Script.Execution.TcpTests;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.ViewModel.TcpTests;

/// <summary>
/// Saved TCP tests in one folder: "name.cs" holds the script and "name.cs.json" the
/// configuration it runs with.
/// </summary>
public sealed class TcpTestConfigurationStore
{
    private const string ScriptExtension = ".cs";
    /// <summary>
    /// Listing matches this suffix, so script files that end in ".cs" alone never match it.
    /// </summary>
    private const string ConfigurationExtension = ".cs.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _directory;

    public TcpTestConfigurationStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Made absolute once, so a later change of the working directory does not move the store.
        _directory = Path.GetFullPath(directory);
    }

    /// <summary>
    /// The name without surrounding blanks; throws <see cref="ArgumentException"/> when it is empty
    /// or cannot be a file name.
    /// </summary>
    public static string NormalizeName(string name)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        // "." and ".." hold no invalid character but still name directories, so they are rejected
        // separately.
        if (trimmed.Length == 0 || trimmed is "." or ".." || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException(Resource.InvalidFileNameChars, nameof(name));
        return trimmed;
    }

    public static TcpTestSettings ToSettings(CommTestConfigData configuration)
        => LocalTcpTestWorkspaceVM.ToSettings(configuration);

    public static CommTestConfigData CloneConfiguration(CommTestConfigData configuration)
        => LocalTcpTestWorkspaceVM.CloneConfiguration(configuration);

    public static void ValidateSettings(TcpTestSettings settings) => settings.Validate();

    /// <summary>Writes the script and its configuration under the configuration's file name.</summary>
    public Task SaveAsync(CommTestConfigData configuration, string source, CancellationToken cancellationToken = default)
    {
        var name = NormalizeName(configuration.FileName);
        // Serialized before the task starts, so later edits to configuration do not reach the
        // file.
        var json = JsonSerializer.Serialize(CloneConfiguration(configuration), JsonOptions);
        return Task.Run(() =>
        {
            // The script is written first because ListAsync finds tests by their configuration
            // file, so a test is listed only once both files are written.
            AtomicFile.WriteAllText(ScriptPath(name), source);
            AtomicFile.WriteAllText(ConfigurationPath(name), json);
        }, cancellationToken);
    }

    public async Task<TcpTestSavedConfiguration> LoadAsync(string name, CancellationToken cancellationToken = default)
    {
        name = NormalizeName(name);
        var json = await File.ReadAllTextAsync(ConfigurationPath(name), cancellationToken).ConfigureAwait(false);
        var configuration = JsonSerializer.Deserialize<CommTestConfigData>(json) ?? throw new InvalidDataException();
        // The requested name wins over any FileName stored in the JSON.
        configuration.FileName = name;
        var source = await LoadLegacySourceAsync(name, cancellationToken).ConfigureAwait(false);
        return new TcpTestSavedConfiguration(configuration, source);
    }

    /// <summary>Reads only the script, for tests saved before configurations were kept.</summary>
    public Task<string> LoadLegacySourceAsync(string name, CancellationToken cancellationToken = default)
        => File.ReadAllTextAsync(ScriptPath(NormalizeName(name)), cancellationToken);

    public Task DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        name = NormalizeName(name);
        return Task.Run(() =>
        {
            // File.Delete ignores a missing file, so a test left with only one of its two files is
            // still removed.
            File.Delete(ScriptPath(name));
            File.Delete(ConfigurationPath(name));
        }, cancellationToken);
    }

    /// <summary>Names of the saved tests, sorted.</summary>
    public Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken = default)
        => Task.Run<IReadOnlyList<string>>(() => Directory.Exists(_directory)
            ? Directory.EnumerateFiles(_directory, "*" + ConfigurationExtension)
                .Select(path => Path.GetFileName(path)[..^ConfigurationExtension.Length])
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : [], cancellationToken);

    private string ScriptPath(string name) => Path.Combine(_directory, name + ScriptExtension);

    private string ConfigurationPath(string name) => Path.Combine(_directory, name + ConfigurationExtension);
}
