/*
 * A handler interface that takes a LoggingExceptionContext, plus a delegate that takes a sender
 * and an exception.
 */
namespace PELRELOR.ViewModel;

public interface ILoggingExceptionHandler
{
    void Handle(LoggingExceptionContext context);
}

public delegate void ExceptionHandler(object sender, Exception ex);
