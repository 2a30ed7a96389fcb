/*
 * Backs a dialog that names a new .cs script in a given folder. Add checks the name, adds the
 * extension when it is missing and refuses a path that already exists. It then opens a
 * SendSerialDataScriptVM document for that path through a DocumentStateChangedMessage and closes
 * the view. Add does not write the file itself. Problems are shown through ErrorMessage, not
 * through a dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using System;
using System.IO;

namespace PELRELOR.ViewModel.DialogViewModel
{
    public partial class NewFileDlgVM : ObservableObject
    {
        [ObservableProperty]
        private string _fileName = string.Empty;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        private string _path = string.Empty;

        public NewFileDlgVM(string path)
        {
            _path = path;
        }

        [RelayCommand]
        public void Add()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(FileName))
                {
                    ErrorMessage = Resource.FileNameEmpty;
                    return;
                }

                if (FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    ErrorMessage = Resource.InvalidFileNameChars;
                    return;
                }

                var fileNameWithExtension = FileName;
                // For example, "report" becomes "report.cs", while "Test.CS" stays as it is
                // because the comparison ignores case.
                if (!FileName.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                {
                    fileNameWithExtension += ".cs";
                }

                var fullpath = Path.Combine(_path, fileNameWithExtension);
                if (File.Exists(fullpath))
                {
                    ErrorMessage = Resource.FileAlreadyExists;
                    return;
                }

                // Clears any earlier error before the document is opened.
                ErrorMessage = string.Empty;
                WeakReferenceMessenger.Default.Send(new DocumentStateChangedMessage(new SendSerialDataScriptVM(fullpath), true));

                WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
            }
            catch (Exception ex)
            {
                // An exception, for example from Path.Combine or File.Exists, is shown in
                // ErrorMessage and the dialog stays open.
                ErrorMessage = Resource.FileCreationError + ": " + ex.Message;
            }
        }

        [RelayCommand]
        public async void Cancel()
        {
            WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
        }
    }
}
