/*
 * Declares a dispatcher that takes an action to post for transcript work.
 */
namespace PELRELOR.Avalonia.Services;

internal interface ITranscriptDispatcher
{
    void PostTranscript(Action action);
}
