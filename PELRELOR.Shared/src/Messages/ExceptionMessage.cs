/*
 * Wraps an Exception in a read-only property set by the constructor.
 */
using System;

namespace PELRELOR.Shared.Messages;
public class ExceptionMessage
{
    public Exception Exception { get; }

    public ExceptionMessage(Exception exception)
    {
        Exception = exception;
    }
}
