/*
 * Lists the seven kinds of workspace document, from welcome and connection to text, shell, binary,
 * map and diff.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Avalonia.Services;
using PELRELOR.Script;
using Lantevel;

namespace PELRELOR.Avalonia.ViewModels;

public enum WorkspaceDocumentKind
{
    Welcome,
    Connection,
    TextFile,
    PowerShell,
    BinaryFile,
    MapFile,
    BinaryDiff
}
