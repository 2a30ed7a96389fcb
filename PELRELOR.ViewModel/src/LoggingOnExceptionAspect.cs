/*
 * A Metalama method aspect that wraps the target's body in a try/catch. On an exception it passes
 * a LoggingExceptionContext to each listed handler type that implements ILoggingExceptionHandler
 * and resolves from the Ioc container. It then logs the failure through the system logger and
 * returns the default of the return type instead of rethrowing.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using PELRELOR.Contracts.Logging;
using PELRELOR.ViewModel.Properties;
using Metalama.Framework.Aspects;
using Metalama.Framework.Code;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace PELRELOR.ViewModel;

public sealed class LoggingExceptionContext
{
    public string TargetTypeName { get; init; } = string.Empty;

    public string TargetMethodName { get; init; } = string.Empty;

    public Exception Exception { get; init; } = null!;
}

[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
public class LoggingOnExceptionAspect : OverrideMethodAspect
{
    public Type[] HandlerTypes { get; }

    public LoggingOnExceptionAspect()
    {
        HandlerTypes = Array.Empty<Type>();
    }

    public LoggingOnExceptionAspect(params Type[] handlerTypes)
    {
        HandlerTypes = handlerTypes ?? Array.Empty<Type>();
    }

    public override dynamic? OverrideMethod()
    {
        try
        {
            return meta.Proceed();
        }
        catch (Exception ex)
        {
            // Any failure while handling or logging is swallowed by the inner catch, so the caller
            // still gets the default value.
            try
            {
                ILoggerService? loggerService = Ioc.Default.GetService<ILoggerService>();

                // Without a registered ILoggerService, neither the handlers nor the logging run,
                // and the exception is still swallowed.
                if (loggerService != null)
                {
                    foreach (Type serviceType in HandlerTypes)
                    {
                        // Types that do not implement ILoggingExceptionHandler are skipped, as are
                        // types the container cannot resolve.
                        if (typeof(ILoggingExceptionHandler).IsAssignableFrom(serviceType) == false)
                            continue;

                        var handler = Ioc.Default.GetService(serviceType) as ILoggingExceptionHandler;
                        if (handler != null)
                            handler.Handle(new LoggingExceptionContext()
                            {
                                TargetTypeName = meta.Target.Type.Name,
                                TargetMethodName = meta.Target.Method.ToDisplayString(CodeDisplayFormat.MinimallyQualified),
                                Exception = ex
                            });
                    }
                    loggerService.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Resource.ExceptionLog_MethodFailed, meta.Target.Type.Name, meta.Target.Method.Name, ex.Message));
                }
            }
            catch
            {
            }

            return default;
        }
    }
}
