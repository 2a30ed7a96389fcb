/*
 * Declares an update-check action alongside a flag reporting whether checking is possible.
 */
namespace PELRELOR.Avalonia.Services;

internal interface IMacUpdater
{
    bool CanCheckForUpdates { get; }
    void CheckForUpdates();
}
