/*
 * Declares a sealed session class that has no members.
 */
namespace PELRELOR.Contracts.Services
{
    public sealed class OpendSerialShareSession
    {
    }
}
