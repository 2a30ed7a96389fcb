/*
 * Declares two inspector enums: four highlight kinds that pair selected or matching with hex or
 * ASCII, and a byte column that can be none.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;

namespace PELRELOR.Avalonia.Views;

internal enum InspectorHighlightKind
{
    SelectedHex,
    SelectedAscii,
    MatchingHex,
    MatchingAscii
}

internal enum InspectorByteColumn
{
    None,
    Hex,
    Ascii
}
