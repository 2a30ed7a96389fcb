/*
 * Starts and exits sharing asynchronously for objects that support it.
 */
namespace PELRELOR.ViewModel;

public interface ICollaborative
{
    Task ExecuteShare();
    Task ExitShare();
}
