/*
 * Wraps a BuildResult from PELRELOR.Script in a read-only property set at construction.
 */
using PELRELOR.Script;

namespace PELRELOR.Shared.Messages;

public class AddErrorListMessage
{
    public BuildResult BuildResult { get; }

    public AddErrorListMessage(BuildResult buildResult)
    {
        BuildResult = buildResult;
    }
}
