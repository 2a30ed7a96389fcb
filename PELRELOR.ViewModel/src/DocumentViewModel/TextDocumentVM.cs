/*
 * Base view model for text documents: it holds the text and two display flags. The flags are first
 * read from the customization settings and then kept current by configuration-change messages.
 * Save-as asks for a path through a file-dialog message and writes the text there, logging any
 * failure instead of throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts.Logging;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using Lantevel.IO;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace PELRELOR.ViewModel.DocumentViewModel;

public abstract partial class TextDocumentVM : DocumentVM, ISaveAsable
{
    /// <summary>
    /// Stays null when a public constructor is used; the properties below then resolve from Ioc on
    /// each access.
    /// </summary>
    private readonly CustomizingVM? _customizingVM;
    private readonly MacroDlgVM? _macroVM;

    public Action? Clear;

    /// <summary>
    /// The null-forgiving operator means a missing Ioc registration surfaces as a null value at the
    /// point of use.
    /// </summary>
    public CustomizingVM CustomizingVM => _customizingVM ?? Ioc.Default.GetService<CustomizingVM>()!;
    public MacroDlgVM MacroVM => _macroVM ?? Ioc.Default.GetService<MacroDlgVM>()!;

    [ObservableProperty]
    public partial bool WordHighlight {  get; set; } = true;
    [ObservableProperty]
    public partial bool DisplayTime { get; set; } = true;

    [ObservableProperty]
    public partial string Text { get; set; } = string.Empty;

    public TextDocumentVM(string title) : base(title)
    {
        Init();
    }

    public TextDocumentVM(string title, string toolstrip) : base(title, toolstrip)
    {
        Init();
    }

    public TextDocumentVM(string title, string toolstrip, string serializationId) : base(title, toolstrip, serializationId)
    {
        Init();
    }

    /// <summary>
    /// Requires both instances and throws ArgumentNullException for either one missing, so the
    /// fields are set only through this path.
    /// </summary>
    protected TextDocumentVM(
        string title,
        string toolstrip,
        string serializationId,
        CustomizingVM customizingVM,
        MacroDlgVM macroVM)
        : base(title, toolstrip, serializationId)
    {
        _customizingVM = customizingVM ?? throw new ArgumentNullException(nameof(customizingVM));
        _macroVM = macroVM ?? throw new ArgumentNullException(nameof(macroVM));
        Init();
    }

    private void Init()
    {
        // Reads through the properties, so it uses the injected instances or the Ioc ones.
        WordHighlight = CustomizingVM.ComHistoryWordHighlight;
        DisplayTime = CustomizingVM.DisplayTimeInfo;
        // The weak registration holds no strong reference to this instance; a subclass can drop it
        // with UnregisterAll.
        WeakReferenceMessenger.Default.Register<ComHistoryConfigChangedMessage>(this, OnConfigChanged);
    }

    private void OnConfigChanged(object recipient, ComHistoryConfigChangedMessage message)
    {
        DisplayTime = message.DisplayTime;
        WordHighlight = message.WordHighlight;
    }

    [LoggingOnExceptionAspect]
    public virtual async Task SaveAsAsync()
    {
        // Every failure is caught and logged only when an ILoggerService is registered; the empty
        // inner catch keeps logging errors from escaping, so this method never throws.
        try
        {
            await SaveAsAsync_Source();
        }
        catch (Exception ex)
        {
            try
            {
                var loggerService = Ioc.Default.GetService<ILoggerService>();
                if (loggerService != null)
                {
                    var logger = loggerService.CreateSystemLogger<LoggingOnExceptionAspect>();
                    logger.LogError(ex, "{Message}",
                        string.Format(CultureInfo.CurrentCulture,
                            Resource.ExceptionLog_MethodFailed,
                            nameof(TextDocumentVM),
                            nameof(SaveAsAsync),
                            ex.Message));
                }
            }
            catch
            {
            }
        }
    }

    private async Task SaveAsAsync_Source()
    {
        var message = new FileDialogMessage(
           FileDialogType.Save,
           Resource.App_SaveAsDialogTitle,
           "");

        // Send is synchronous, and FileFullPath is read after it returns, relying on the recipient
        // to fill it in.
        WeakReferenceMessenger.Default.Send(message);

        await message.FileFullPath.WriteTextAsync(Text);
    }
}
