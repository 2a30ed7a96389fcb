/*
 * Immutable record of integer positions and double offsets, compared by value.
 */
namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The last three parameters default to null, zero and false when omitted.
/// </summary>
public sealed record EditorNavigation(
    int Start,
    int Length,
    int Caret,
    int TopOffset,
    double TopInset,
    double HorizontalOffset,
    int? LeftOffset = null,
    double LeftInset = 0,
    bool FollowTail = false);
