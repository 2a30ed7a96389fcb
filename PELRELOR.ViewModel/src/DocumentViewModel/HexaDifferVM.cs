/*
 * Prepares two files for a side-by-side hex comparison. Each path goes through Load. A .hex file
 * is converted through _temporaryFiles into a file under the temp path and flagged as Intel HEX;
 * any other path is used as it is. The resulting paths and flags are exposed as observable
 * properties. Close announces the closing through the weak-reference messenger and then disposes
 * the temporary files, even if sending throws.
 */
namespace PELRELOR.ViewModel.DocumentViewModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Shared.Services;
using PELRELOR.Shared.Messages;
using PELRELOR.Contracts.Services;
using PELRELOR.ViewModel.Models;
using PELRELOR.ViewModel.Properties;

public partial class HexaDifferVM : DocumentVM
{
    private readonly IDialogService dialogService;
    [ObservableProperty]
    private bool isLoading;
    [ObservableProperty]
    private TreeNodeModel selectedNode = null!;
    [ObservableProperty]
    private string file1FullPath = null!;
    [ObservableProperty]
    private string file2FullPath = null!;
    [ObservableProperty]
    private bool isFile1IntelHexMode;
    [ObservableProperty]
    private bool isFile2IntelHexMode;
    private string tempFilePath = string.Empty;
    private readonly OwnedIntelHexFiles _temporaryFiles = new();

    public HexaDifferVM(string title, string tempFilePath, string leftFileFullPath, string rightFileFullPath, IDialogService dialogService) : base(title, title, leftFileFullPath)
    {
        this.tempFilePath = tempFilePath;
        this.dialogService = dialogService;
        (File1FullPath, IsFile1IntelHexMode) = Load(leftFileFullPath);
        (File2FullPath, IsFile2IntelHexMode) = Load(rightFileFullPath);
        DiffRootNode.IsExpanded = true;
        IsActive = true;
    }

    private (string fileFullPath, bool isIntelHex) Load(string fileFullPath)
    {
        string extension = Path.GetExtension(fileFullPath);
        string loadedPath = fileFullPath;
        bool isIntelHex = false;
        // The comparison is exact and case-sensitive, so ".HEX" is loaded without conversion.
        if (extension == ".hex")
        {
            try
            {
                loadedPath = this._temporaryFiles.Convert(fileFullPath, this.tempFilePath);
                isIntelHex = true;
            }
            catch (Exception)
            {
                // After a failed conversion loadedPath still holds the original path. The error
                // names that path, and the file is returned unconverted with the flag false.
                this.dialogService.ShowError($"{loadedPath} {Resource.Vm_NotIntelHex}");
            }
        }

        return (loadedPath, isIntelHex);
    }

    [ObservableProperty]
    private DiffRootNodeModel diffRootNode = new();

    protected override void Close()
    {
        try
        {
            WeakReferenceMessenger.Default.Send(new ViewClosedMessage(this));
        }
        finally
        {
            _temporaryFiles.Dispose();
        }
    }
}
