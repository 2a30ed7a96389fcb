/*
 * Defines the view models behind three kinds of document tab and the row types they show. SftpVM
 * decrypts the saved password, connects on a worker thread once the user accepts the host key, and
 * lists the server's starting directory into an observable collection of display rows. SSHCommVM
 * holds connection data and a receive delay. StartVM fills two lists of feature announcements with
 * culture-formatted dates. SftpVM shows nothing until InitializeAsync is awaited after
 * construction, and the SFTP client it opens lives only for that call. Failures are reported
 * through the weak-reference messenger rather than thrown.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using PELRELOR.Common.Collections;
using PELRELOR.Model.Entities;
using PELRELOR.Shared.Services;

using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using PELRELOR.ViewModel.Message;
using System.Threading.Tasks;
using PELRELOR.Common.Properties;
using static PELRELOR.Common.Properties.CommonStrings;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.Properties.IntroduceResources;
using PELRELOR.ViewModel.Security;
using CommunityToolkit.Mvvm.Messaging;

namespace PELRELOR.ViewModel.DocumentViewModel
{
    public partial class SftpVM : DocumentVM
    {
        /// <summary>
        /// Supplies host, port, user name and the stored encrypted password; its UniqueString is
        /// also the title passed to the base class and the name shown in the connecting overlay.
        /// </summary>
        public SSHConnectionData Target { get; }
        /// <summary>
        /// Rebuilt by each InitializeAsync call; when the working directory is not the root, the
        /// first row is a synthetic ".." entry.
        /// </summary>
        public DeferrableObservableCollection<SftpItem> Items { get; } = [];

        /// <summary>
        /// Set from the server's working directory after a successful connect; stays empty if
        /// decryption or the connection fails.
        /// </summary>
        [ObservableProperty]
        public partial string CurrentPath { get; set; } = string.Empty;

        /// <summary>
        /// Non-empty only while Connect is running; it is cleared after the worker finishes,
        /// whether the connection opened or not.
        /// </summary>
        [ObservableProperty]
        public partial string OverlayMessage { get; set; } = string.Empty;
        /// <summary>
        /// Read only while the listing is built, so changing it afterwards does not refilter Items
        /// until InitializeAsync runs again.
        /// </summary>
        public bool ShowHiddenFiles { get; set; } = true;

        /// <summary>
        /// Asks the user whether the server's host key may be trusted before the password is sent.
        /// </summary>
        public IDialogService DialogService { get; }

        /// <summary>
        /// Does no network or decryption work; everything that can fail is deferred to
        /// InitializeAsync.
        /// </summary>
        public SftpVM(SSHConnectionData target, IDialogService dialogService) : base(target.UniqueString)
        {
            Target = target;
            DialogService = dialogService;
        }

        /// <summary>
        /// Returns without touching Items when the password cannot be read or Connect throws. The
        /// client is a using declaration, so it is disposed when this method returns and no
        /// connection outlives the listing.
        /// </summary>
        public async Task InitializeAsync()
        {
            // A failed decryption exits before any client exists, so no connection attempt is
            // made.
            if (!Target.TryGetPasswordDecrypted(SavedSshPasswordMigration.ResolveProtector(), out string password))
            {
                // 원시 cryptography 예외 메시지를 배너에 부을 수는 없다.
                WeakReferenceMessenger.Default.Send(new ShowDialogMessage(new InvalidOperationException(SavedSshPasswordMessages.Unreadable)));
                return;
            }
            using SftpClient client = new(Target.Host, (int)Target.Port, Target.UserName, password);
            // The key is trusted only when the user accepts its fingerprint, so the password is
            // never sent to a server whose key nobody has seen. The question runs inside the
            // blocking Connect, on its worker thread.
            client.HostKeyReceived += (_, args) => args.CanTrust = DialogService.ShowWarningQuestion(string.Format(
                CultureInfo.CurrentCulture, Resource.Conn_SftpHostKeyTrustQuestion,
                Target.UserName, Target.Host, Target.Port, args.HostKeyName, args.FingerPrintSHA256));
            // Set before Task.Run so the overlay is visible for the whole time the connect is
            // being awaited.
            OverlayMessage = string.Format(CultureInfo.CurrentCulture, Resource.Conn_SftpConnectingOverlay, Target.UniqueString);
            bool open = await Task.Run(() =>
            {
                try
                {
                    // Connect blocks, which is why it runs inside Task.Run and not on the caller's
                    // thread.
                    client.Connect();
                    return true;
                }
                catch (Exception ex)
                {
                    // Known failures map to shared localized strings: bad credentials, timeout,
                    // refused connection, and name-resolution errors (HostNotFound, TryAgain,
                    // NoData). Any other exception, including other socket errors, falls through
                    // to its own Message.
                    string message = ex switch
                    {
                        SshAuthenticationException => Com_SshAuthenticationFailed,
                        SshOperationTimeoutException => Com_SshTimedOut,
                        SocketException { SocketErrorCode: SocketError.ConnectionRefused } => Com_SshConnectionRefused,
                        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData } => Com_SshHostNotFound,
                        _ => ex.Message,
                    };
                    // The error dialog is sent from the worker thread and the lambda returns
                    // false, so the caller learns of the failure only through the returned flag.
                    WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ShowDialogMessage.DialogType.Error, message,
                        Resource.Error));
                    return false;
                }
            });

            // Cleared before the success check so that a failed connection does not leave the
            // overlay showing.
            OverlayMessage = string.Empty;
            if (!open)
            {
                return;
            }

            // ListDirectory runs after the await as a plain blocking call, not inside Task.Run,
            // and is not inside the try block.
            CurrentPath = client.WorkingDirectory;
            IEnumerable<ISftpFile> files = client.ListDirectory(CurrentPath);

            // Clearing first keeps a repeated InitializeAsync from appending a second copy of the
            // listing.
            Items.Clear();
            // Only the exact strings "/" and "\\" count as root: "/home/user" gets a ".." row, "/"
            // does not.
            if (CurrentPath is not "/" and not "\\")
            {
                // The parent row's values are fixed placeholders; LastModified is the local clock
                // at listing time, not a server timestamp.
                SftpItem itemParent = new()
                {
                    Name = "..",
                    Size = 0,
                    LastModified = DateTime.Now,
                    Permissions = "drwxr-xr-x",
                    Owner = "",
                    Group = "",
                    IsDirectory = true
                };
                Items.Add(itemParent);
            }

            foreach (ISftpFile file in files)
            {
                // The server's own "." and ".." entries are dropped, so the synthetic row is the
                // only ".." in Items.
                if (file.Name is "." or "..")
                {
                    continue;
                }

                // A leading dot is the only test for hidden, so a file like ".profile" is filtered
                // out while "a.profile" stays.
                if (!ShowHiddenFiles && file.Name.StartsWith("."))
                {
                    continue;
                }

                // Builds the ten-character ls-style mode string: the type flag, then owner, group
                // and others each as read, write, execute. A directory whose owner has all three
                // rights and whose group and others can read and execute gives "drwxr-xr-x".
                // Anything that is not a directory gets "-" as its first character.
                StringBuilder permissions = new();
                permissions.Append(file.IsDirectory ? "d" : "-");
                permissions.Append(file.OwnerCanRead ? "r" : "-");
                permissions.Append(file.OwnerCanWrite ? "w" : "-");
                permissions.Append(file.OwnerCanExecute ? "x" : "-");
                permissions.Append(file.GroupCanRead ? "r" : "-");
                permissions.Append(file.GroupCanWrite ? "w" : "-");
                permissions.Append(file.GroupCanExecute ? "x" : "-");
                permissions.Append(file.OthersCanRead ? "r" : "-");
                permissions.Append(file.OthersCanWrite ? "w" : "-");
                permissions.Append(file.OthersCanExecute ? "x" : "-");

                // Owner and Group hold the numeric user and group ids as text, not account names.
                SftpItem item = new()
                {
                    Name = file.Name,
                    Size = file.Length,
                    LastModified = file.LastWriteTime,
                    Permissions = permissions.ToString(),
                    Owner = file.UserId.ToString(),
                    Group = file.GroupId.ToString(),
                    IsDirectory = file.IsDirectory
                };
                Items.Add(item);
            }
        }

        /// <summary>
        /// Nothing needs releasing here, because the SFTP client was already disposed when
        /// InitializeAsync returned.
        /// </summary>
        protected override void Close()
        {
        }
    }

    /// <summary>
    /// In the debugger a row reads like "notes.txt, File, Size: 120".
    /// </summary>
    [DebuggerDisplay("{Name}, {(IsDirectory ? \"Directory\" : \"File\")}, Size: {Size}")]
    public class SftpItem
    {
        public string Name { get; set; } = string.Empty;
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public string Permissions { get; set; } = string.Empty;
        public string Owner { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
    }

    public partial class SSHCommVM : TextDocumentVM
    {
        /// <summary>
        /// Settable, unlike SftpVM.Target, so the connection can be swapped after construction.
        /// </summary>
        public SSHConnectionData ConnectionData { get; set; }

        [ObservableProperty]
        public partial string AppendText { get; set; } = string.Empty;

        /// <summary>
        /// Generated observable property with a starting value of 50.
        /// </summary>
        [ObservableProperty]
        public partial int DelayBeforeRecv { get; set; } = 50;

        public RelayCommand EnterCommand { get; private set; }

        public SSHCommVM(string title, SSHConnectionData connectionData) : base(title)
        {
            IsActive = true;
            ConnectionData = connectionData;
        }

        protected override void Close()
        {
        }
    }

    public partial class StartVM : DocumentVM
    {
        public DeferrableObservableCollection<NewFeatureItem> NewFeatureItems { get; set; }
        public DeferrableObservableCollection<NewFeatureItem> ArchiveItems { get; set; }

        /// <summary>
        /// Both lists are filled before IsActive is set, so they are already populated when the
        /// view model becomes active.
        /// </summary>
        public StartVM(string title) : base(title)
        {
            InitializeNewFeatures();
            InitializeArchiveItems();
            IsActive = true;
        }

        private void InitializeNewFeatures()
        {
            // Entries are written newest first by their Date. Entries flagged IsWindowsOnly carry
            // that flag for the view to act on; nothing here filters them.
            NewFeatureItems =
            [
                new NewFeatureItem
                {
                    Title = IntroduceResource.McpAiControl,
                    Description = IntroduceResource.McpAiControlDescription,
                    NavigateUri = "https://youtu.be/cki-fkqUN8k",
                    Date = NewsDate(2026, 10, 8),
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.CoTrace,
                    Description = IntroduceResource.CoTraceDescription,
                    NavigateUri = "https://youtu.be/-BXczTjYhlU",
                    Date = NewsDate(2025, 12, 8),
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.AutoSyncSenderWithActiveDoc,
                    Description = IntroduceResource.AutoSyncSenderWithActiveDocDescription,
                    NavigateUri = "https://youtu.be/AlmJ26IdiRA",
                    Date = NewsDate(2025, 10, 2),
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.InputMarkerNavigation,
                    Description = IntroduceResource.InputMarkerNavigationDescription,
                    NavigateUri = "https://youtu.be/EWPVKXU5i_s",
                    Date = NewsDate(2025, 10, 2),
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.ProbeCopilotAssistant,
                    Description = IntroduceResource.ProbeCopilotAssistantDescription,
                    NavigateUri = "https://youtu.be/IMrEVOk-N0U",
                    Date = NewsDate(2025, 9, 8),
                    IsWindowsOnly = true,
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.PowerShellLinking,
                    Description = IntroduceResource.PowerShellLinkingDescription,
                    NavigateUri = "https://youtu.be/0rtGkcx6ZVc",
                    Date = NewsDate(2025, 9, 8),
                    IsWindowsOnly = true,
                },
            ];
        }

        private void InitializeArchiveItems()
        {
            // Uses the same item shape as the new-feature list. The entry with an empty
            // NavigateUri gets IsNavigate false and so carries no link.
            ArchiveItems =
            [
                new NewFeatureItem
                {
                    Title = IntroduceResource.NewFeatureLayoutPersistence,
                    Description = IntroduceResource.LayoutPersistenceDescription,
                    NavigateUri = "https://youtu.be/McFOAmPw1mw",
                    Date = NewsDate(2025, 3, 20),
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.NewFeatureHexDiff,
                    Description = IntroduceResource.HexDiffDescription,
                    NavigateUri = "https://www.youtube.com/watch?v=JiKzkYMegV4",
                    Date = NewsDate(2024, 12, 21),
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.NewFeatureHexEditor,
                    Description = IntroduceResource.HexEditorDescription,
                    NavigateUri = "https://youtu.be/Hfddsv0iLHs",
                    Date = NewsDate(2024, 12, 10),
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.NewFeatureSLST,
                    Description = IntroduceResource.SLSTDescription,
                    NavigateUri = "https://youtu.be/7AfID9sGZVo",
                    Date = NewsDate(2024, 11, 8),
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.NewFeatureBLEMonitoring,
                    Description = IntroduceResource.BLEMonitoringDescription,
                    NavigateUri = "",
                    Date = NewsDate(2024, 10, 25),
                    IsWindowsOnly = true,
                },
                new NewFeatureItem
                {
                    Title = IntroduceResource.NewFeatureLoadTest,
                    Description = IntroduceResource.LoadTestDescription,
                    NavigateUri = "https://youtu.be/8iVjcIMwaAg",
                    Date = NewsDate(2024, 10, 25),
                },
            ];
        }

        /// <summary>
        /// Formats with the "d" standard short-date pattern of the current culture, so the same
        /// entry reads differently under different UI cultures. An impossible month or day makes
        /// the DateOnly constructor throw ArgumentOutOfRangeException while the start page is being
        /// built.
        /// </summary>
        private static string NewsDate(int year, int month, int day) => new DateOnly(year, month, day).ToString("d", CultureInfo.CurrentCulture);

        protected override void Close()
        {
        }
    }

    /// <summary>
    /// Plain data row for the start page; only IsNavigate is computed.
    /// </summary>
    public class NewFeatureItem
    {
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string NavigateUri { get; set; } = string.Empty;
        /// <summary>
        /// False for both null and empty NavigateUri, so the view can hide the link without
        /// checking the string itself.
        /// </summary>
        public bool IsNavigate => !string.IsNullOrEmpty(NavigateUri);
        public bool IsWindowsOnly { get; set; }
        /// <summary>
        /// Holds preformatted display text, so ordering by this property is by string, not by
        /// calendar.
        /// </summary>
        public string Date { get; set; } = string.Empty;
    }
}
