/*
 * Contract for creating terminal sessions; IsSupported reports true unless an implementer
 * overrides it.
 */
namespace PELRELOR.Contracts.Terminal
{
    public interface ITerminalSessionFactory
    {
        ITerminalSession CreatePowerShellSession();

        bool IsSupported { get => true; }
    }
}
