using Metalama.Framework.Advising;
using Metalama.Framework.Aspects;
using Metalama.Framework.Code;

namespace PELRELOR.ViewModel;

/// <summary>
/// Ensures decorated methods are executed on the application UI thread.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class UIThreadAttribute : OverrideMethodAspect
{
    public UIThreadAttribute()
    {
        UseAsyncTemplateForAnyAwaitable = true;
    }

    /// <summary>
    /// Synchronous methods run as they are and are not moved to the UI thread.
    /// </summary>
    public override dynamic? OverrideMethod()
    {
        return meta.Proceed();
    }

    [Template(IsAsync = true, Accessibility = Accessibility.Public)]
    public override async Task<dynamic?> OverrideAsyncMethod()
    {
        var dispatcher = global::PELRELOR.ViewModel.UiContextProvider.Current;

        // Already on the UI thread, so the method runs directly to avoid a dispatcher round trip.
        if (dispatcher.CheckAccess())
        {
            return await meta.ProceedAsync();
        }

        // InvokeAsync runs the method on the UI thread and awaits it there; the result is then read
        // from the finished task.
        Task<dynamic?>? task = null;
        await dispatcher.InvokeAsync(() => task = meta.ProceedAsync());
        return await task!;
    }
}
