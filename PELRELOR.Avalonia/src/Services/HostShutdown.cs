using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// One shutdown ordering, shared by the hosts: modal prompts close before anything tears
/// down, shells prepare for shutdown, then the AI assistant and the PowerShell bridge tear
/// down, then control surfaces, MCP servers and the online account together with the shells,
/// then the container, and finally whatever the host registered itself, in reverse order.
/// </summary>
public static class HostShutdown
{
    /// <param name="ownedServices">The host's pinned services, in registration order.</param>
    public static async ValueTask DisposeAsync(ServiceProvider provider, IReadOnlyList<object> ownedServices)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(ownedServices);

        // Open prompts must close first. If any fails to close, shutdown stops right here and
        // nothing has been disposed yet.
        foreach (var dialog in ownedServices.OfType<AvaloniaDialogService>().Distinct<AvaloniaDialogService>(
            ReferenceEqualityComparer.Instance))
        {
            try { await dialog.ClosePromptsAsync(); }
            catch (Exception exception)
            {
                throw new AggregateException(Strings.Desk_ShutdownBlockedByPrompt, exception);
            }
        }

        // Shells prepare for shutdown one at a time, and a failure here also aborts before any
        // disposal.
        foreach (var shell in ownedServices.OfType<AvaloniaShellVM>().Distinct<AvaloniaShellVM>(
            ReferenceEqualityComparer.Instance))
        {
            await shell.PrepareShutdownAsync();
        }

        // Disposals run in parallel; the next stage starts only once every one of them has
        // finished.
        var failures = new List<Exception>();
        var teardown = new List<Task>();
        // Instances listed more than once are compared by reference, so each one is torn down only
        // once in this stage.
        foreach (var service in ownedServices.Distinct(ReferenceEqualityComparer.Instance))
        {
            // A synchronous throw from starting a disposal is recorded, and the remaining services
            // still get their disposal started.
            try
            {
                switch (service)
                {
                    case AIAssistantVM ai:
                        teardown.Add(ai.DisposeAsync().AsTask());
                        break;
                    case AvaloniaPowerShellBridge bridge:
                        teardown.Add(bridge.DisposeAsync().AsTask());
                        break;
                }
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }
        // WhenAll rethrows only the first failure, so further faults in this stage are not
        // collected individually.
        try { await Task.WhenAll(teardown); }
        catch (Exception exception) { failures.Add(exception); }

        // Control surfaces, MCP servers and the online account start disposing together,
        // while the shells are disposed below; all completions are awaited before the
        // container goes.
        var controlCleanup = new List<Task>();
        // Only these three types start here. Their tasks stay pending while the shells dispose
        // below.
        foreach (var service in ownedServices.Distinct(ReferenceEqualityComparer.Instance))
        {
            try
            {
                switch (service)
                {
                    case AvaloniaPelrelorControlSurface control:
                        controlCleanup.Add(control.DisposeAsync().AsTask());
                        break;
                    case LocalMcpManagerVM servers:
                        controlCleanup.Add(servers.DisposeAsync().AsTask());
                        break;
                    case OnlineAccountVM account:
                        controlCleanup.Add(account.DisposeAsync().AsTask());
                        break;
                }
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        // Shells are disposed sequentially, overlapping with the control cleanup already started
        // above.
        foreach (var shell in ownedServices.OfType<AvaloniaShellVM>().Distinct<AvaloniaShellVM>(
            ReferenceEqualityComparer.Instance))
        {
            try { await shell.DisposeAsync(); }
            catch (Exception exception) { failures.Add(exception); }
        }
        // Every control, MCP and account task must finish before the container is disposed.
        try { await Task.WhenAll(controlCleanup); }
        catch (Exception exception) { failures.Add(exception); }

        // A container failure is recorded, and the host's own services are still disposed
        // afterwards.
        try { await provider.DisposeAsync(); }
        catch (Exception exception) { failures.Add(exception); }

        // Reverse registration order, so later services go before those they may depend on. An
        // object that is both async and sync disposable is only disposed asynchronously. Services
        // already disposed by an earlier stage are disposed again here.
        foreach (var service in ownedServices.Reverse().Distinct(ReferenceEqualityComparer.Instance))
        {
            try
            {
                switch (service)
                {
                    case IAsyncDisposable asyncDisposable:
                        await asyncDisposable.DisposeAsync();
                        break;
                    case IDisposable disposable:
                        disposable.Dispose();
                        break;
                }
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        // All cleanup failures are reported together, and only after every stage has run.
        if (failures.Count > 0)
        {
            throw new AggregateException(Strings.Desk_ShutdownCleanupFailed, failures);
        }
    }
}
