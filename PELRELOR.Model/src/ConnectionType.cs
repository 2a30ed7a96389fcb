/*
 * Lists the kinds of connection the model can describe.
 */
namespace PELRELOR.Model
{
    public enum ConnectionType
    {
        COM,
        SSH,
        Amazon,
        Custom
    }
}
