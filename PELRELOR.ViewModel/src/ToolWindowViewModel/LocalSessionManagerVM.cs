using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using PELRELOR.Common;
using PELRELOR.Common.Collections;
using PELRELOR.Contracts;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

/// <summary>
/// Keeps the Session Manager's connection profiles in
/// <see cref="AppConfiguration.LocalConnectionProfilesFilePath"/>. Loads, saves and deletes run one
/// at a time; each change is written to the file before the list shows it.
/// </summary>
public sealed class LocalSessionManagerVM : ObservableObject, IAsyncDisposable
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _loaded;
    private bool _disposed;

    public LocalSessionManagerVM(AppConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _path = configuration.LocalConnectionProfilesFilePath;
    }

    /// <summary>
    /// The saved profiles in file order. Every change rebuilds the list, so a view loses its
    /// selection and the shell selects the saved profile again.
    /// </summary>
    public DeferrableObservableCollection<LocalConnectionProfile> Profiles { get; } = [];

    /// <summary>
    /// Reads the file once; a missing file means no profiles. A failed read is tried again on the
    /// next call.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        await _gate.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_loaded) return;
            Show(await Task.Run(Read));
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Adds the profile, or replaces the stored one with the same <see cref="LocalConnectionProfile.Id"/>.
    /// </summary>
    public Task SaveAsync(LocalConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ChangeAsync(profiles =>
        {
            var index = profiles.FindIndex(p => p.Id == profile.Id);
            if (index < 0) profiles.Add(profile);
            else profiles[index] = profile;
        });
    }

    public Task DeleteAsync(Guid id) => ChangeAsync(profiles => profiles.RemoveAll(p => p.Id == id));

    /// <summary>
    /// Waits for a running load or save, then refuses further ones.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            _disposed = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ChangeAsync(Action<List<LocalConnectionProfile>> change)
    {
        await _gate.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Before the first load the change starts from the file, so earlier profiles are kept.
            var profiles = _loaded ? Profiles.ToList() : await Task.Run(Read);
            change(profiles);
            var json = JsonConvert.SerializeObject(profiles, Formatting.Indented);
            await Task.Run(() => AtomicFile.WriteAllText(_path, json));
            Show(profiles);
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private List<LocalConnectionProfile> Read()
    {
        if (!File.Exists(_path)) return [];
        var profiles = JsonConvert.DeserializeObject<List<LocalConnectionProfile>>(File.ReadAllText(_path));
        return profiles?.Where(p => p is not null).ToList() ?? [];
    }

    private void Show(List<LocalConnectionProfile> profiles)
    {
        Profiles.Clear();
        Profiles.AddRange(profiles);
    }
}
