/*
 * The view model backs a dialog that creates a new TCP test script or reopens a saved one. It
 * holds a fresh NewConfigData and a SelectedConfigData loaded from JSON, and IsNewFile picks which
 * of them becomes ActiveConfigData, the object that the explanation texts, validation and saving
 * all read. Changes to relevant fields of the active data rebuild the explanation strings.
 * WriteScript checks input through InputProblem, saves through PrepareScriptAsync, then sends
 * messages that open an editor document and close the dialog. DeleteScript removes both files of
 * the active script and reloads the saved list from the script directory.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common.Collections;
using PELRELOR.Contracts;
using PELRELOR.Shared;
using PELRELOR.Shared.Messages;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.TcpTests;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.DialogViewModel
{
    public partial class CommTestConfigVM : ObservableObject
    {
        [ObservableProperty]
        private CommTestConfigData _selectedConfigData;
        [ObservableProperty]
        private CommTestConfigData _activeConfigData;
        [ObservableProperty]
        private CommTestConfigData _newConfigData = new CommTestConfigData();
        /// <summary>
        /// Starts true, so the dialog opens in new-file mode with ActiveConfigData pointing at
        /// NewConfigData.
        /// </summary>
        [ObservableProperty]
        private bool _isNewFile = true;
        /// <summary>
        /// Fixed text; the connection and cycle texts are filled only by UpdateScriptExplain.
        /// </summary>
        [ObservableProperty]
        private string _scriptIntro = Resource.ScriptIntro;
        [ObservableProperty]
        private string _scriptConnection;
        [ObservableProperty]
        private string _scriptCycle;

        /// <summary>
        /// Empty when ActiveConfigData is null or its name is empty; a FileName of "ping" gives
        /// "ping.cs".
        /// </summary>
        public string SelectedFileName => ActiveConfigData?.FileName.Length > 0 ? ActiveConfigData.FileName + Extension : string.Empty;
        public string Extension => ".cs";

        /// <summary>
        /// App configuration settings.
        /// </summary>
        public AppConfiguration AppConfig { get; }

        /// <summary>
        /// Dialog service
        /// </summary>
        public IDialogService DialogService { get; }

        /// <summary>
        /// TCP configuration files related to the application configuration.
        /// </summary>
        public DeferrableObservableCollection<CommTestConfigData> SavedCommTestConfigDataList { get; } = new DeferrableObservableCollection<CommTestConfigData>();


        /// <summary>
        /// NewConfigData is subscribed once here, while loaded configurations are subscribed when
        /// selected. The saved list holds one entry per top-level *.json file in TCPScriptDir and
        /// stays empty if that directory does not exist.
        /// </summary>
        public CommTestConfigVM(AppConfiguration appConfig, IDialogService dialogService)
        {
            AppConfig = appConfig;
            DialogService = dialogService;
            ActiveConfigData = NewConfigData;
            NewConfigData.PropertyChanged += OnConfigDataPropertyChanged;

            UpdateScriptExplain();

            if (Directory.Exists(AppConfig.TCPScriptDir))
            {
                foreach (string item in Directory.GetFiles(AppConfig.TCPScriptDir, "*.json", SearchOption.TopDirectoryOnly))
                {
                    SavedCommTestConfigDataList.Add(CommTestConfigData.LoadFromJson(item));
                }
            }
        }

        private void OnConfigDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these five properties refresh the texts; edits to the file name or other fields
            // leave them as they are.
            if (e.PropertyName is nameof(CommTestConfigData.ServerIp)
                                or nameof(CommTestConfigData.ServerPort)
                                or nameof(CommTestConfigData.ClientCount)
                                or nameof(CommTestConfigData.DelayForProcessms)
                                or nameof(CommTestConfigData.RepeatCount))
            {
                UpdateScriptExplain();
            }
        }

        private void UpdateScriptExplain()
        {
            // Null happens when edit mode is on with nothing selected; the previous texts are then
            // kept.
            if (ActiveConfigData is null)
            {
                return;
            }

            string endpoint = ActiveConfigData.IsDomainSelected
                ? ActiveConfigData.Domain
                : $"{ActiveConfigData.ServerIp}:{ActiveConfigData.ServerPort}";
            ScriptConnection = string.Format(Resource.ScriptConnection,
                                             ActiveConfigData.ClientCount,
                                             endpoint,
                                             ActiveConfigData.DelayForProcessms);
            ScriptCycle = string.Format(Resource.ScriptCycle, ActiveConfigData.RepeatCount);
        }

        [RelayCommand]
        public async Task WriteScript()
        {
            // Any validation message is shown as an error dialog and nothing is written to disk.
            string error = InputProblem();
            if (error is not null)
            {
                WeakReferenceMessenger.Default.Send(
                    new ShowDialogMessage(ShowDialogMessage.DialogType.Error,
                                          error,
                                          Resource.Error));
                return;
            }

            try
            {
                TcpTestSavedConfiguration saved = await PrepareScriptAsync();
                // The editor gets the .cs path inside TCPScriptDir together with the saved
                // configuration, and the dialog closes only after a save that did not throw.
                TCPScriptEditorVM tcpEditor = new TCPScriptEditorVM(
                    Path.Combine(AppConfig.TCPScriptDir, saved.Configuration.FileName + Extension),
                    saved.Configuration);
                WeakReferenceMessenger.Default.Send(
                    new DocumentStateChangedMessage(tcpEditor, true, null));

                WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
            }
            catch (Exception ex) when (
                ex is IOException or InvalidDataException or UnauthorizedAccessException
                   or ArgumentException or NotSupportedException)
            {
                WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ex));
            }
        }

        /// <summary>
        /// Returns the first problem found as a resource message, or null when the input can be
        /// saved. Checks run in order: empty name, name rejected by NormalizeName, missing file in
        /// edit mode, then settings validation.
        /// </summary>
        internal string InputProblem()
        {
            CommTestConfigData data = ActiveConfigData;
            if (data is null || string.IsNullOrWhiteSpace(data.FileName))
            {
                return Resource.FileNameEmpty;
            }

            try
            {
                TcpTestConfigurationStore.NormalizeName(data.FileName);
            }
            catch (ArgumentException)
            {
                return Resource.InvalidFileNameChars;
            }

            string path = Path.Combine(AppConfig.TCPScriptDir, data.FileName + Extension);
            // In edit mode either the .cs file or its .cs.json metadata is enough to count as
            // existing.
            if (!IsNewFile && !File.Exists(path) && !File.Exists(path + ".json"))
            {
                return Resource.FileDoesNotExist;
            }

            try
            {
                TcpTestConfigurationStore.ToSettings(data).Validate();
            }
            catch (ArgumentException ex)
            {
                // The failing parameter name selects the message; any name other than Host or Port
                // maps to the counts message.
                return ex.ParamName switch
                {
                    "Host" => Resource.TcpTest_InvalidServer,
                    "Port" => Resource.InvalidPortNumber,
                    _ => Resource.TcpTest_InvalidCounts
                };
            }
            return null;
        }

        /// <summary>
        /// IsNewFile is read once at the start so the whole save follows one mode. For FileName
        /// "ping" the files are "ping.cs" and "ping.cs.json".
        /// </summary>
        internal async Task<TcpTestSavedConfiguration> PrepareScriptAsync(CancellationToken cancellationToken = default)
        {
            CommTestConfigData configuration =
                TcpTestConfigurationStore.CloneConfiguration(ActiveConfigData);
            bool newFile = IsNewFile;
            TcpTestConfigurationStore store =
                new TcpTestConfigurationStore(AppConfig.TCPScriptDir);
            string path = Path.Combine(AppConfig.TCPScriptDir, configuration.FileName + Extension);
            string metadataPath = path + ".json";
            string source;
            if (newFile)
            {
                // A new script is refused if a file or a directory already uses either name, so
                // nothing is overwritten.
                if (File.Exists(path) || Directory.Exists(path)
                                      || File.Exists(metadataPath) || Directory.Exists(metadataPath))
                {
                    throw new IOException(Resource.FileAlreadyExists);
                }
                source = TCPScriptEditorVM.GenerateScript(configuration);
            }
            else if (File.Exists(metadataPath))
            {
                source = (await store.LoadAsync(configuration.FileName, cancellationToken)).Source;
            }
            else
            {
                source = await store.LoadLegacySourceAsync(configuration.FileName, cancellationToken);
            }

            // Configuration and source are saved in every mode, so reopening an older-format
            // script also writes it in the store's format.
            await store.SaveAsync(configuration, source, cancellationToken);
            return new TcpTestSavedConfiguration(configuration, source);
        }

        [RelayCommand]
        public void DeleteScript()
        {
            if (!DialogService.ShowWarningQuestion(Resource.QuestionDelete))
                return;

            // Both paths come from SelectedFileName, and so from ActiveConfigData, not from the
            // selected list item.
            string scriptPath = Path.Combine(AppConfig.TCPScriptDir, SelectedFileName);
            string tcpFilePath = scriptPath + ".json";
            File.Delete(scriptPath);
            File.Delete(tcpFilePath);

            // In edit mode this runs OnSelectedConfigDataChanged, which sets ActiveConfigData to
            // null; the next line then restores NewConfigData.
            SelectedConfigData = null;
            ActiveConfigData = NewConfigData;
            SavedCommTestConfigDataList.Clear();

            if (Directory.Exists(AppConfig.TCPScriptDir))
            {
                foreach (string item in Directory.GetFiles(AppConfig.TCPScriptDir, "*.json", SearchOption.TopDirectoryOnly))
                {
                    SavedCommTestConfigDataList.Add(CommTestConfigData.LoadFromJson(item));
                }
            }

            // Tells other parts of the application that this script path was deleted.
            WeakReferenceMessenger.Default.Send(new UpdateScriptMessage(ScriptState.Delete, scriptPath));
        }

        /// <summary>
        /// Setting SelectedConfigData already runs OnSelectedConfigDataChanged, which sets
        /// ActiveConfigData in edit mode; the check below assigns it again under the same
        /// condition.
        /// </summary>
        public void LoadConfiguration(string filePath)
        {
            SelectedConfigData = CommTestConfigData.LoadFromJson(filePath);
            if (!IsNewFile)
            {
                ActiveConfigData = SelectedConfigData;
            }
        }

        partial void OnSelectedConfigDataChanged(CommTestConfigData value)
        {
            // In new-file mode the selection is stored but does not become active until IsNewFile
            // turns false.
            if (IsNewFile) return;
            ActiveConfigData = value;
            if (value is not null)
            {
                // Removing the handler before adding it keeps one subscription when the same
                // object is selected again.
                value.PropertyChanged -= OnConfigDataPropertyChanged;
                value.PropertyChanged += OnConfigDataPropertyChanged;
            }
            UpdateScriptExplain();
        }

        partial void OnIsNewFileChanged(bool value)
        {
            // Switching to edit mode with nothing selected makes ActiveConfigData null, so the
            // texts keep their previous values.
            ActiveConfigData = value ? NewConfigData : SelectedConfigData;
            UpdateScriptExplain();
        }
    }
}
