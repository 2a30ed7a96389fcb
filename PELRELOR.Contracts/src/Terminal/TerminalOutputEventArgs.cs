/*
 * Immutable event arguments that carry one piece of terminal output text, set at construction.
 */
namespace PELRELOR.Contracts.Terminal
{
    public sealed class TerminalOutputEventArgs : EventArgs
    {
        public TerminalOutputEventArgs(string output)
        {
            Output = output;
        }

        public string Output { get; }
    }
}
