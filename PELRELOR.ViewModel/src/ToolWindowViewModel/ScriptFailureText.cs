/*
 * Turns an exception from running a user script into one display string. It picks a localized text
 * by failure kind and fills in the worker's message, work folder or limit where the text takes
 * one.
 */
using System.Collections.ObjectModel;
using PELRELOR.Script.Execution;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.ToolWindowViewModel;

/// <summary>Maps a failed user-script attempt to one safe, localized message.</summary>
internal static class ScriptFailureText
{
    internal static string Describe(Exception error)
    {
        if (error is ScriptWorkerException worker)
        {
            // Kinds not listed fall back to the generic runner-failed text; only the Script kind
            // passes the worker's own message through.
            return worker.Kind switch
            {
                ScriptFailureKind.Script => string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource.Mgr_ScriptThrewException,
                    worker.Message),
                ScriptFailureKind.NoResult => Resource.Mgr_PreprocessNoByteArrayResult,
                ScriptFailureKind.OutputTooLarge => Resource.Vm_SenderPayloadOver1MiB,
                ScriptFailureKind.RunnerDamaged => Resource.Mgr_ScriptRunnerDamaged,
                ScriptFailureKind.WorkFolderUnusable => string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource.Mgr_ScriptWorkFolderUnusable,
                    worker.WorkFolder),
                ScriptFailureKind.StartTimedOut => string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource.Mgr_ScriptStartTimedOut,
                    worker.Limit),
                ScriptFailureKind.TimedOut => string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource.Mgr_ScriptTimedOut,
                    worker.Limit),
                ScriptFailureKind.ConsoleOutputTooLarge => string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resource.Mgr_ScriptConsoleOutputTooLarge,
                    worker.Limit),
                _ => Resource.Mgr_ScriptRunnerFailed,
            };
        }

        // When a cleanup exception's first inner exception is a worker exception, that failure is
        // described first and the cleanup text appended, e.g. "<timed out text> <cleanup failed
        // text>". Other cleanup exceptions give the cleanup text alone, and any other exception
        // gives its raw Message. Only the first inner exception is examined, and only when
        // InnerExceptions is a ReadOnlyCollection.
        return error is ScriptExecutionCleanupException cleanup &&
            cleanup.InnerExceptions is ReadOnlyCollection<Exception> nested && nested.Count > 0 &&
            nested[0] is ScriptWorkerException nestedWorker
            ? $"{Describe(nestedWorker)} {Resource.Mgr_ScriptCleanupFailed}"
            : error is ScriptExecutionCleanupException
            ? Resource.Mgr_ScriptCleanupFailed
            : error.Message;
    }
}
