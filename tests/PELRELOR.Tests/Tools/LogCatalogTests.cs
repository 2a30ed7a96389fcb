using Microsoft.Extensions.Logging;
using PELRELOR.Platform.Desktop;
using PELRELOR.Tests.ViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Tests.Tools;

/// <summary>
/// View ▸ Log files: the catalogue lists what the app's logger wrote, by category, and asks
/// to open the chosen log.
/// </summary>
public sealed class LogCatalogTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task CatalogueListsTheAppsLogsByCategoryAndOpensOne()
    {
        // The logger service is disposed before the catalogue reads the log folder.
        using (var logs = new DesktopLoggerService(_host.Configuration))
        {
            logs.CreateSystemLogger<LogCatalogTests>().LogInformation("started");
            // A serial logger is named after its port, which gives the file name checked below.
            logs.CreateCOMPortLogger("ttyUSB0").LogInformation("rx 41 54");
        }
        await using var catalog = new LocalLogCatalogVM(_host.Configuration, _host);
        string? opened = null;
        catalog.OpenRequested += path => opened = path;

        await catalog.RefreshCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, catalog.ErrorMessage);
        Assert.Equal([LocalLogCategory.System, LocalLogCategory.Serial],
            catalog.Entries.Select(e => e.Category).Order());
        // Choosing Serial narrows the entries to the one port log.
        catalog.SelectedCategory = LocalLogCategory.Serial;
        catalog.SelectedEntry = Assert.Single(catalog.Entries);
        Assert.Equal("ttyUSB0.log", catalog.SelectedEntry.Name);
        catalog.OpenCommand.Execute(null);
        // The opened path is that log's file, so its text holds the line written above.
        Assert.Contains("rx 41 54", await File.ReadAllTextAsync(opened!, TestContext.Current.CancellationToken));
    }
}
