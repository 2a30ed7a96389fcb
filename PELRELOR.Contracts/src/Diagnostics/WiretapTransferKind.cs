/*
 * Enumerates the point at which a transfer was captured: before a write, after a write, or after a
 * read.
 */
namespace PELRELOR.Contracts.Diagnostics;

public enum WiretapTransferKind
{
    BeforeWrite,
    AfterWrite,
    AfterRead
}
