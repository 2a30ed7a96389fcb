/*
 * Hooks the UI dispatcher and the AppDomain so that unhandled exceptions are logged, and returns a
 * handle whose disposal removes all three handlers. UI-thread exceptions are logged and marked
 * handled. The filter keeps exceptions whose stack trace passes through the Avalonia media
 * rendering frames out of dispatcher handling, so they stay unhandled and, if they reach the
 * AppDomain handler, are logged as ending the app.
 */
using System.Globalization;
using PELRELOR.Avalonia.Properties;
using Microsoft.Extensions.Logging;

namespace PELRELOR.Avalonia.Services;

// 처리되지 않은 예외를 로그에 남긴다. UI 디스패처의 예외와 AppDomain의 예외를 함께 지켜본다.
internal static class UnhandledExceptionLog
{
    private const string DrawingFrames = "Avalonia.Media.MediaContext.";

    internal static IDisposable Start(ILogger logger, global::Avalonia.Threading.Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(dispatcher);
        // The filter runs before UnhandledException. With RequestCatch set to false, the
        // dispatcher does not raise UnhandledException for that exception.
        void Handler(object? _, global::Avalonia.Threading.DispatcherUnhandledExceptionFilterEventArgs e)
        {
            if (EndsTheApp(e.Exception))
            {
                // 렌더링 중 예외는 디스패처가 잡지 않고 그대로 두어 앱 종료 경로에서 기록되게 한다.
                e.RequestCatch = false;
            }
        }
        void UiHandler(object? _, global::Avalonia.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Write(logger, e.Exception, false);
            // Marking the exception handled keeps the app running after a UI-thread error.
            e.Handled = true;
        }
        void DomainHandler(object? _, UnhandledExceptionEventArgs e) => Write(logger, e.ExceptionObject, true);
        dispatcher.UnhandledExceptionFilter += Handler;
        dispatcher.UnhandledException += UiHandler;
        AppDomain.CurrentDomain.UnhandledException += DomainHandler;
        return new Subscription(() =>
        {
            dispatcher.UnhandledExceptionFilter -= Handler;
            dispatcher.UnhandledException -= UiHandler;
            AppDomain.CurrentDomain.UnhandledException -= DomainHandler;
        });
    }

    // 렌더링 경로에서 난 예외는 앱을 끝내는 것으로 본다.
    internal static bool EndsTheApp(Exception exception)
    {
        // An exception that was never thrown has no stack trace, so it counts as not ending the
        // app.
        return exception.StackTrace?.Contains(DrawingFrames, StringComparison.Ordinal) == true;
    }

    /// <summary>
    /// Any failure while formatting or logging is swallowed, so the handlers themselves never
    /// throw.
    /// </summary>
    private static void Write(ILogger logger, object? exception, bool appEnds)
    {
        // 진단 문자열은 기록 전에 정리한다.
        try
        {
            // ExceptionObject can be any object or null. For null, the fallback text is logged.
            var detail = exception?.ToString() ?? Strings.UnhandledLog_NoDetail;
            var safeDetail = ActiproLicenseConfiguration.SanitizeDiagnostic(detail)!;
            // The detail is passed as an argument to a fixed "{Message}" template, so braces
            // inside it are not read as placeholders.
            logger.LogError("{Message}", string.Format(CultureInfo.CurrentCulture, appEnds
                ? Strings.UnhandledLog_AppEnds
                : Strings.UnhandledLog_UiThread, safeDetail));
        }
        catch (Exception)
        {
        }
    }

    private sealed class Subscription : IDisposable
    {
        private Action? _end;

        public Subscription(Action end) => _end = end;

        /// <summary>
        /// Interlocked.Exchange lets only the first Dispose run the unsubscribe, even if Dispose is
        /// called repeatedly or concurrently.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
    }
}
