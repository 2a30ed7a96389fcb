using Binary.HexaEditor.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts.Logging;
using PELRELOR.Shared.Messages;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.Logging;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace PELRELOR.ViewModel.DocumentViewModel;

public partial class HexaEditorVM : DocumentVM, ISaveAsable
{
    private readonly IDialogService dialogService;

    /// <summary>
    /// True once Close has run. From then on SaveAsAsync does nothing, because no host
    /// window is left for the Save As dialog.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Owns the converted temporary files; disposed on every call to Close, including repeated
    /// ones.
    /// </summary>
    private readonly OwnedIntelHexFiles _temporaryFiles = new();

    [ObservableProperty]
    private string? fileFullPath;

    [ObservableProperty]
    private bool isIntelHexMode;

    /// <param name="fileFullPath">
    /// The file to open. An Intel HEX file is converted into a temporary file,
    /// which is then edited instead.
    /// </param>
    public HexaEditorVM(string title, string tempFilePath, string fileFullPath, IDialogService dialogService) : base(title, fileFullPath, fileFullPath)
    {
        string ext = Path.GetExtension(fileFullPath);
        string editFilePath = fileFullPath;

        this.dialogService = dialogService;

        // The comparison is case-sensitive, so only a lowercase ".hex" extension triggers
        // conversion; any other file is edited in place.
        if (ext is ".hex")
        {
            try
            {
                editFilePath = _temporaryFiles.Convert(fileFullPath, tempFilePath);
                IsIntelHexMode = true;
            }
            catch (Exception)
            {
                dialogService.ShowError(Properties.Resource.Vm_NotIntelHex);
            }
        }

        IsActive = true;
        FileFullPath = editFilePath;
    }

    [LoggingOnExceptionAspect]
    public Task SaveAsAsync()
    {
        try
        {
            if (_closed)
            {
                // The view is closing: no Save As dialog is shown.
                return Task.CompletedTask;
            }


            FileDialogMessage message = new(FileDialogType.Save, Properties.Resource.App_SaveAsDialogTitle, "");

            WeakReferenceMessenger.Default.Send(message);

            // The dialog request is answered synchronously by whoever handles the message, so the
            // view may have been closed meanwhile; the path is only passed on if the view is still
            // open and a non-blank path came back.
            if (!_closed && string.IsNullOrWhiteSpace(message.FileFullPath) is false)
            {
                WeakReferenceMessenger.Default.Send(new HexaEditSaveAsMessage(this, message.FileFullPath));
            }

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            try
            {
                ILoggerService? logger = Ioc.Default.GetService<ILoggerService>();

                logger?.CreateSystemLogger<LoggingOnExceptionAspect>()
                    .LogError(
                        ex,
                        "{Message}",
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Properties.Resource.ExceptionLog_MethodFailed,
                            nameof(HexaEditorVM),
                            nameof(SaveAsAsync),
                            ex.Message));
            }
            catch
            {
                // Logging must not throw from the fault path.
            }
        }
        // Reached only after an exception was logged; the caller gets a null task rather than a
        // completed one.
        return default;
    }

    protected override void Close()
    {
        if (_closed)
        {
            // A repeated close only makes sure the temporary files are deleted.
            _temporaryFiles.Dispose();
            return;
        }
        // Set before the message is sent so that a handler calling SaveAsAsync or Close again sees
        // the view as closed.
        _closed = true;
        // The temporary files are deleted even if a subscriber of the message throws.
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

public class HexaEditSaveAsMessage
{
    public HexaEditorVM Source { get; }

    public string SaveAsFullPath { get; }

    /// <summary>
    /// Throws on a null source or a null, empty or whitespace path, matching the check made before
    /// sending.
    /// </summary>
    public HexaEditSaveAsMessage(HexaEditorVM source, string saveAsFullPath)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(saveAsFullPath);

        Source = source;
        SaveAsFullPath = saveAsFullPath;
    }
}
