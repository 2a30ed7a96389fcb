/*
 * Declares three floating window kinds: None, Owned and Independent.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace PELRELOR.Avalonia.Services;

internal enum FloatingWindowKind
{
    None,
    Owned,
    Independent
}
