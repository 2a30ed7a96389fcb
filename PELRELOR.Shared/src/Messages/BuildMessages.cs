/*
 * Defines four build states, with Unknown as the enum default, and a message that pairs any object
 * with one state.
 */
namespace PELRELOR.Shared.Messages;

public enum BuildState { Unknown, Building, Success, Failed }

public class BuildResultMessage
{
    public object DataContext { get; }
    public BuildState State { get; }

    public BuildResultMessage(object dataContext, BuildState state)
    {
        DataContext = dataContext;
        State = state;
    }
}
