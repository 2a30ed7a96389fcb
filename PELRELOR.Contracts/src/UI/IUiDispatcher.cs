namespace PELRELOR.Contracts.UI;

/// <summary>
/// Contract for checking dispatcher access and running actions synchronously, posted, or as an
/// awaited task.
/// </summary>
public interface IUiDispatcher
{
    bool CheckAccess();

    void Invoke(Action action);

    void Post(Action action);

    Task InvokeAsync(Func<Task> action);
}
