/*
 * Starts a provider login by message and closes the dialog when a status message reports success.
 * IsLoggingIn blocks repeated commands and drives IsNotLoggingIn. awaitingEarlierLogin keeps the
 * dialog listening for a late result after a retry-required message has re-enabled the buttons.
 * Dispose unregisters both handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.Messages;
using System.Threading.Tasks;

namespace PELRELOR.ViewModel.DialogViewModel;

public partial class LoginDlgVM : ObservableObject, System.IDisposable
{
    /// <summary>
    /// Set by a retry-required message so that a result arriving later can still close or reset the
    /// dialog.
    /// </summary>
    private bool awaitingEarlierLogin;

    public LoginDlgVM()
    {
        WeakReferenceMessenger.Default.Register<LoginStatusChangedMessage>(this, (r, m) =>
        {
            // Status messages that arrive while no login is outstanding are ignored.
            if (!IsLoggingIn && !awaitingEarlierLogin) return;

            if (m.IsLoggedIn)
            {
                WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
            }
            else
            {
                // A failed login clears both flags, which re-enables the login buttons.
                awaitingEarlierLogin = false;
                IsLoggingIn = false;
            }
        });

        // No result was received: restore control so the user can choose retry or cancel.
        WeakReferenceMessenger.Default.Register<LoginRetryRequiredMessage>(this, (r, m) =>
        {
            if (!IsLoggingIn && !awaitingEarlierLogin) return;
            awaitingEarlierLogin = true;
            IsLoggingIn = false;
        });
    }

    [ObservableProperty]
    private bool isLoggingIn;

    public bool IsNotLoggingIn => !IsLoggingIn;

    /// <summary>
    /// IsNotLoggingIn is computed, so its change notification is raised by hand.
    /// </summary>
    partial void OnIsLoggingInChanged(bool value) => OnPropertyChanged(nameof(IsNotLoggingIn));

    [RelayCommand]
    private async Task GoogleLogin()
    {
        if (IsLoggingIn) return;

        IsLoggingIn = true;
        WeakReferenceMessenger.Default.Send(new LoginMessage { Provider = "Google" });
        // The command ends once the message is sent; the outcome arrives later through the
        // handlers registered in the constructor.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task FacebookLogin()
    {
        if (IsLoggingIn) return;

        IsLoggingIn = true;
        WeakReferenceMessenger.Default.Send(new LoginMessage { Provider = "Facebook" });
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void Cancel()
    {
        WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
    }

    public void Dispose()
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

}
