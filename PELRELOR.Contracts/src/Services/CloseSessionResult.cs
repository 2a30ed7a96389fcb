/*
 * Result of closing a session: a possibly null Sid and whether it closed.
 */
namespace PELRELOR.Contracts.Services
{
    public sealed class CloseSessionResult
    { public string? Sid { get; set; } public bool Closed { get; set; } }
}
