using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts;
using PELRELOR.Shared.Messages;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties; 
using System; 
using System.Globalization;
using System.IO;

namespace PELRELOR.ViewModel.DialogViewModel;

/// <summary>
/// File selection dialog for binary comparison (HexaDiffer activation)
/// </summary>
public partial class FileDiffSelectorVM : ObservableObject
{
    private readonly AppConfiguration _appConfig;
    private readonly IDialogService dialogService; //Binary Comparison

    /// <summary>Left file display name</summary>
    public string LeftFileName => Path.GetFileName(LeftFileFullPath);
    /// <summary>Right file display name</summary>
    public string RightFileName => Path.GetFileName(RightFileFullPath);

    /// <summary>
    /// The dialog service is passed through unchanged to every comparison document this dialog
    /// opens.
    /// </summary>
    public FileDiffSelectorVM(AppConfiguration appConfig, IDialogService dialogService)
    {
        _appConfig = appConfig; 
        this.dialogService = dialogService; //Binary Comparison
    }

    /// <summary>
    /// Enable compare when both files are selected
    /// </summary>
    [ObservableProperty]
    private bool isCompareEnabled;

    /// <summary>
    /// Starts empty rather than null so the file-name properties and the enable check see "no
    /// selection" without a null path.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LeftFileName))]
    private string leftFileFullPath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RightFileName))]
    private string rightFileFullPath = string.Empty;

    partial void OnLeftFileFullPathChanged(string value)
    {
        // Both paths must be non-empty before compare is enabled; either change hook recomputes
        // from the current values of both properties, so clearing one side disables compare again.
        IsCompareEnabled = !string.IsNullOrEmpty(LeftFileFullPath) && !string.IsNullOrEmpty(RightFileFullPath);
    }

    partial void OnRightFileFullPathChanged(string value)
    {
        IsCompareEnabled = !string.IsNullOrEmpty(LeftFileFullPath) && !string.IsNullOrEmpty(RightFileFullPath);
    }

    /// <summary>
    /// Compare the selected two files.
    /// Opens a binary comparison document and closes this dialog.
    /// </summary>
    [RelayCommand]
    public void Compare()
    {
        //Run new binary compare window
        HexaDifferVM hexaDiffVM = new HexaDifferVM(
                                        string.Format(CultureInfo.CurrentCulture, Resource.BinaryDiff_Title, LeftFileName, RightFileName),
                                        _appConfig.TempFilesDir,
                                        LeftFileFullPath,
                                        RightFileFullPath, dialogService);
        // The new document is announced as opened, and the dialog closes only after
        // the comparison document has been sent.
        WeakReferenceMessenger.Default.Send(new DocumentStateChangedMessage(hexaDiffVM, isOpen: true));        
        WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
    }
}
