/*
 * Backs a dialog that creates a new saved connection or edits an existing one. Change handlers
 * copy Description, Host, Port and UserName into ConnectionData as they are set. The password
 * stays in the view-model until Ok encrypts it through the protector. Ok checks the fields, then
 * inserts or updates the record in the LiteDB repository, announces it with a NewConnectionMessage
 * and closes the view. A failure shows an error dialog and leaves the dialog open, and Cancel only
 * closes it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts;
using PELRELOR.Model;
using PELRELOR.Model.Entities;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Security;
using PELRELOR.ViewModel.Properties;
using LiteDB;
using ConnectionType = PELRELOR.Model.ConnectionType;
using Lantevel;
using PELRELOR.Shared.Messages;

namespace PELRELOR.ViewModel.DialogViewModel
{
    public partial class NewConnectionDlgVM : ObservableObject
    {
        public LiteRepository Repository { get; }
        public SSHConnectionData ConnectionData { get; set; } = new SSHConnectionData();

        //이미 존재하는 연결 데이터의 편집 여부
        bool isEditMode = false;
        /// <summary>
        /// Set in edit mode when the stored password could not be decrypted.
        /// </summary>
        bool _passwordUnavailable;
        /// <summary>
        /// Set by any change to Password, so the user can replace a password that could not be
        /// read.
        /// </summary>
        bool _passwordEdited;
        readonly ISavedSecretProtector _protector;

        [ObservableProperty]
        private string description = string.Empty;

        [ObservableProperty]
        private string userName = string.Empty;

        [ObservableProperty]
        private string password = string.Empty;

        [ObservableProperty]
        private string host;

        [ObservableProperty]
        private ushort port;

        [ObservableProperty]
        private ConnectionType _connectionType = ConnectionType.SSH;

        /// <summary>
        /// When no protector is passed, the one from SavedSshPasswordMigration.ResolveProtector is
        /// used. Port starts from the default of a fresh SSHConnectionData.
        /// </summary>
        public NewConnectionDlgVM(LiteRepository repository, ISavedSecretProtector? protector = null)
        {
            Repository = repository;
            _protector = protector ?? SavedSshPasswordMigration.ResolveProtector();
            Port = ConnectionData.Port;
        }

        public NewConnectionDlgVM(LiteRepository repository, SSHConnectionData connectionData, ISavedSecretProtector? protector = null)
        {
            isEditMode = true;
            Repository = repository;
            _protector = protector ?? SavedSshPasswordMigration.ResolveProtector();
            // Works on the object returned by Clone, not on the passed one. The property
            // assignments below go through the change handlers, which write the same values back
            // into ConnectionData.
            ConnectionData = (SSHConnectionData)connectionData.Clone();
            Description = ConnectionData.Description;
            Host = ConnectionData.Host;
            Port = ConnectionData.Port;
            UserName = ConnectionData.UserName;
            _passwordUnavailable = !ConnectionData.TryGetPasswordDecrypted(_protector, out var savedPassword);
            // Sets the backing field directly, so OnPasswordChanged does not run and
            // _passwordEdited stays false until the user types.
            password = savedPassword;
        }

        [RelayCommand]
        public void Ok()
        {
            try
            {
                // These checks read ConnectionData, which the change handlers keep in step with
                // the bound properties. A failed check shows an error dialog and returns without
                // closing.
                if (ConnectionData.Host == string.Empty)
                {
                    WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ShowDialogMessage.DialogType.Error, Resource.HostNameFieldMissing, Resource.Error));
                    return;
                }

                if (ConnectionData.UserName == string.Empty)
                {
                    WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ShowDialogMessage.DialogType.Error, Resource.UserNameFieldMissing, Resource.Error));
                    return;
                }

                // Uses IsInRange with bounds of 1 and ushort.MaxValue, so a port of 0 is below the
                // range.
                if (ConnectionData.Port.IsInRange((ushort)1, ushort.MaxValue) is false)
                {
                    WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ShowDialogMessage.DialogType.Error, Resource.InvalidPortNumber, Resource.Error));
                    return;
                }

                // For COM nothing is saved, no message is sent and the dialog stays open.
                if (ConnectionType is ConnectionType.COM)
                {
                    //SSH포트를 통해서만 접속할 수 있어야한다.
                    return;
                }

                // Stops the save when the stored password could not be read and was never edited,
                // so that unread value is not written back. The exception is caught below and
                // shown as a dialog.
                if (_passwordUnavailable && !_passwordEdited)
                {
                    throw new InvalidOperationException(SavedSshPasswordMessages.Unreadable);
                }
                
                
                if (isEditMode)
                {
                    // IsOk is read right after Send returns, so the answer must be on the message
                    // by then. Declining leaves the dialog open and unsaved.
                    var confirmMessage = new ShowDialogMessage(ShowDialogMessage.DialogType.Warning, Resource.CheckUpdate, "PELRELOR");
                    WeakReferenceMessenger.Default.Send(confirmMessage);
                    if (confirmMessage.IsOk is false)
                        return;
                    if (!ConnectionData.SetPasswordEncrypted(Password, _protector))
                    {
                        throw new InvalidOperationException(SavedSshPasswordMessages.ProtectionFailed);
                    }
                    // With LiteDB, Update returns false when no stored record matches, and that
                    // case is reported as Missing.
                    if (!Repository.Update(ConnectionData))
                    {
                        throw new InvalidOperationException(SavedSshPasswordMessages.Missing);
                    }
                }
                else
                {
                    if (!ConnectionData.SetPasswordEncrypted(Password, _protector))
                    {
                        throw new InvalidOperationException(SavedSshPasswordMessages.ProtectionFailed);
                    }
                    Repository.Insert(ConnectionData);
                }
                
                // Sent only after a successful insert or update.
                WeakReferenceMessenger.Default.Send(new NewConnectionMessage(ConnectionType, ConnectionData));
            }
            catch (Exception ex)
            {
                // Every exception, including the ones thrown above, ends here. The close message
                // below is reached only on success.
                WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ex));
                return;
            }
            
            WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
        }

        [RelayCommand]
        public void Cancel()
        {
            WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
        }

        partial void OnDescriptionChanged(string value)
        {
            ConnectionData.Description = value;
        }

        partial void OnUserNameChanged(string value)
        {
            ConnectionData.UserName = value;
        }

        /// <summary>
        /// The password is not copied into ConnectionData here. Ok encrypts it only when it saves.
        /// </summary>
        partial void OnPasswordChanged(string value)
        {
            _passwordEdited = true;
        }

        partial void OnHostChanged(string value)
        {
            ConnectionData.Host = value;
        }

        partial void OnPortChanged(ushort value)
        {
            ConnectionData.Port = value;
        }
    }
}
