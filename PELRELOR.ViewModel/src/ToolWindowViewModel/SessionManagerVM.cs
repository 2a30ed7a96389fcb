/*
 * Shows the saved SSH connections from a LiteDB repository in a tool window and opens dialogs or
 * SFTP documents for them. The constructor loads the list and registers for NewConnectionMessage,
 * which triggers a full reload. Reload passes each stored entry through SavedSshPasswordMigration
 * before it is shown. Commands talk to the shell only by sending messages through
 * WeakReferenceMessenger.Default, never by touching views. Failures in Reload, Connect and Delete
 * are logged with an ILoggerService fetched from Ioc at the moment of failure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common.Collections;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Model.Entities;
using PELRELOR.Shared.Messages;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using LiteDB;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace PELRELOR.ViewModel.ToolWindowViewModel ;

public partial class SessionManagerVM : ToolWindowVM
{
    public LiteRepository Repository { get; }

    public IDialogService DialogService { get; }

    public DeferrableObservableCollection<SSHConnectionData> SSHConnectionList { get; } = [];

    public SessionManagerVM(LiteRepository repository, IDialogService dialogService)
    {
        SerializationId = nameof(SessionManagerVM);
        Title = Properties.Resource.SessionManager;
        DefaultDockSide = Model.ToolWindowStatus.ToolItemDockSide.LeftTop;
        Repository = repository;
        DialogService = dialogService;

        // Loads the list before the messenger registration, so the list is filled as soon as
        // construction ends.
        Reload();

        // The registration is held weakly and keyed to this instance; each message replaces the
        // list with the repository's current contents.
        WeakReferenceMessenger.Default.Register<NewConnectionMessage>(this, (r, m) =>
        {
            Reload();
        });
    }

    [LoggingOnExceptionAspect]
    private void Reload()
    {
        try
        {
            // Clearing first makes a reload replace the list rather than append to it; if the
            // query then throws, the list stays empty and the outer catch logs the error.
            SSHConnectionList.Clear();
            var list = Repository.Query<SSHConnectionData>().ToList();
            try // Load always; persist only when a legacy plaintext migration changes the document.
            {
                // One protector is resolved per reload and shared by every entry in the loop.
                var protector = Security.SavedSshPasswordMigration.ResolveProtector();
                foreach (var saved in list)
                {
                    SSHConnectionData upgraded;
                    // The bool result is not checked: the out value is what gets listed, and
                    // Repository.Update is handed over as the save callback.
                    Security.SavedSshPasswordMigration.TryUpgrade(saved, protector,
                        draft => Repository.Update(draft), out upgraded);
                    SSHConnectionList.Add(upgraded);
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the loop early, so entries already added stay listed and
                // later ones are missing; the user sees a dialog instead of a log entry.
                var showDialogMessage = new ShowDialogMessage(ex);
                WeakReferenceMessenger.Default.Send(showDialogMessage);
            }
        }
        catch (Exception ex)
        {
            try
            {
                // The service is looked up only on failure; if it is null, the ?. skips logging,
                // and the empty catch below swallows any error thrown while logging.
                var loggerService = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default
                    .GetService<ILoggerService>();
                loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>()
                    .LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SessionManagerVM),
                        nameof(Reload), ex.Message));
            }
            catch
            {
                // App.xaml may reference this VM in design mode before DI finishes constructing ILoggerService.
            }
        }
    }

    [ObservableProperty]
    private string host = string.Empty;

    [ObservableProperty]
    private ushort port = 22;

    [ObservableProperty]
    private SSHConnectionData? selectedSSHConnection;

    [RelayCommand]
    private void ConnectAll()
    {
    }

    [RelayCommand]
    private void NewConfigure()
    {
        var dialog = new NewConnectionDlgVM(Repository);
        // Seeds the dialog's editable Port from the port held in its ConnectionData.
        dialog.Port = dialog.ConnectionData.Port;

        var openDialogMessage = new OpenDialogMessage(dialog,
            Properties.Resource.App_ConnectionDialogTitle, "");
        WeakReferenceMessenger.Default.Send(openDialogMessage);
    }

    [RelayCommand]
    [LoggingOnExceptionAspect]
    private void Connect(SSHConnectionData? target)
    {
        try
        {
            // A null target, for example when nothing is selected, makes the command do nothing.
            if (target is null)
            {
                return;
            }

            // Each call creates a new SftpVM, so connecting twice sends two separate documents.
            var sftpVM = new SftpVM(target, DialogService);

            WeakReferenceMessenger.Default.Send(new DocumentStateChangedMessage(sftpVM, true));
        }
        catch (Exception ex)
        {
            try
            {
                var loggerService = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default
                    .GetService<ILoggerService>();
                loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>()
                    .LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SessionManagerVM),
                        nameof(Connect), ex.Message));
            }
            catch
            {
                // App.xaml may reference this VM in design mode before DI finishes constructing ILoggerService.
            }
        }
    }

    [RelayCommand]
    private void Edit(SSHConnectionData? target)
    {
        if (target is null)
        {
            return;
        }

        // Passing the target builds the dialog around an existing entry instead of a new one.
        var dialog = new NewConnectionDlgVM(Repository, target);
        var openDialogMessage = new OpenDialogMessage(dialog,
            Properties.Resource.App_ConnectionDialogTitle, "");
        WeakReferenceMessenger.Default.Send(openDialogMessage);
    }

    [RelayCommand]
    [LoggingOnExceptionAspect]
    private void Delete(SSHConnectionData? target)
    {
        try
        {
            if (target is not null)
            {
                var message = string.Format(Properties.Resource.CheckRemove, target.UniqueString);
                // Nothing is deleted unless the user confirms the warning.
                var bResult = DialogService.ShowWarningQuestion(message);
                if (bResult)
                {
                    // The record is deleted by Id and removed from the list; Reload then rebuilds
                    // the list from the repository so it matches the stored data.
                    Repository.Delete<SSHConnectionData>(target.Id);
                    SSHConnectionList.Remove(target);
                    Reload();
                }
            }
        }
        catch (Exception ex)
        {
            try
            {
                var loggerService = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default
                    .GetService<ILoggerService>();
                loggerService?.CreateSystemLogger<LoggingOnExceptionAspect>()
                    .LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Properties.Resource.ExceptionLog_MethodFailed, nameof(SessionManagerVM),
                        nameof(Delete), ex.Message));
            }
            catch
            {
                // App.xaml may reference this VM in design mode before DI finishes constructing ILoggerService.
            }
        }
    }
}
