using System.Runtime.CompilerServices;

namespace PELRELOR.Avalonia.ViewModels;

#nullable enable

/// <summary>
/// Immutable snapshot of the signed-in user together with a revision number.
/// </summary>
public sealed record CommerceAccountSession(UserDto User, long Revision);
