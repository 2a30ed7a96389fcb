/*
 * Declares a shutdown-completed flag and a termination-time shutdown completion that returns a
 * bool.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Services;

internal interface ITerminableWorkspace
{
    bool IsShutdownCompleted { get; }
    bool CompleteShutdownForTermination();
}
