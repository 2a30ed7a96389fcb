using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.UI;

namespace PELRELOR.Tests.ViewModel;

/// <summary>
/// What the view models get from the host: a data folder of their own, a dispatcher that runs
/// work at once, and loggers that drop their output.
/// </summary>
internal sealed class ViewModelTestHost : IStoragePaths, IUiDispatcher, ILoggerService, IDisposable
{
    public ViewModelTestHost()
    {
        // Each host has its own temp folder, so tests never read each other's settings; Dispose
        // deletes it with everything below.
        Root = Directory.CreateTempSubdirectory("pelrelor-vm-").FullName;
        Configuration = new AppConfiguration(this);
    }

    public string Root { get; }
    public AppConfiguration Configuration { get; }

    /// <summary>
    /// Every storage root lies under Root, so deleting Root removes all files the view models
    /// wrote.
    /// </summary>
    public string BasePath => Root;
    public string CacheRoot => Path.Combine(Root, "cache");
    public string AppDataRoot => Path.Combine(Root, "data");
    public string NewAppDataRoot => Path.Combine(Root, "roaming");
    public string UserAppDataRoot => Path.Combine(Root, "local");
    public string UserPersistentRoot => Path.Combine(Root, "persistent");

    /// <summary>
    /// Access is always granted and every action runs inline, so UI-thread work has finished when
    /// the call returns.
    /// </summary>
    public bool CheckAccess() => true;
    public void Invoke(Action action) => action();
    public void Post(Action action) => action();
    public Task InvokeAsync(Func<Task> action) => action();

    public ILogger<T> CreateSystemLogger<T>() => NullLogger<T>.Instance;
    public ILogger CreateCOMPortLogger(string fileName, bool hexFormat = false) => NullLogger.Instance;
    public ILogger CreateAILogger(string fileName) => NullLogger.Instance;
    public ILogger CreateTerminalLogger(string fileName) => NullLogger.Instance;

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
