using System.IO;
using System.Threading;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common.Collections;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Model;
using PELRELOR.Model.ToolWindowStatus;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.Shared.Messages;
using PELRELOR.Shared.Services;
using PELRELOR.Script;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Message.PowerShellMessages;
using Lantevel;
using Lantevel.IO;

namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    /// <summary>
    /// Data transmission tool window viewmodel
    /// </summary>
    public partial class DataSenderVM : ToolWindowVM
    {

        [JsonIgnore]
        private BuildResult lastBuildResult;

        private long scriptBuildRevision;
        /// <summary>
        /// Event that occurs when the window is closed
        /// </summary>
        public event EventHandler? Closed;

        /// <summary>
        /// Event that occurs when the windows loses focus
        /// </summary>
        public event EventHandler? LostFocused;

        /// <summary>
        /// Original title without any modifications
        /// </summary>
        public string OriginalTitle { get; set; } = string.Empty;

        /// <summary>
        /// Selected port. To be added on the next port open message
        /// </summary>
        [JsonIgnore]
        private string reservedToSelectPortName = string.Empty;

        [JsonIgnore]
        public IDialogService DialogService { get; private set; }

        [JsonIgnore]
        public AppConfiguration AppConfiguration { get; private set; }

        [JsonIgnore]
        public DeferrableObservableCollection<PortVM> ConnectedPortList { get; } = [];

        [JsonIgnore]
        public DeferrableObservableCollection<ScriptItem> ScriptList { get; } = [];

        /// <summary>
        /// Time when instance was made
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the object that is selected in the <see cref="ConnectedPortList"/>
        /// </summary>
        [ObservableProperty]
        [JsonIgnore]
        private PortVM? selectedPort;

        [ObservableProperty]
        private ScriptItem selectedScript;

        [ObservableProperty]
        private bool isBuildScript;

        [ObservableProperty]
        private string data = string.Empty;

        [ObservableProperty]
        private bool smokeEffect;

        [ObservableProperty]
        private bool wordHighlight = true;

        [ObservableProperty]
        private bool sendWithCR;

        [ObservableProperty]
        private bool sendWithLF;

        [ObservableProperty]
        private bool hexMode;

        [ObservableProperty]
        private bool isUppercase = true;

        [ObservableProperty]
        private IntegrityOption integrityOption = IntegrityOption.CRC16_Classic;

        [ObservableProperty]
        private bool showTip = true;

        [ObservableProperty]
        private string userTitle = string.Empty;

        [JsonConstructor]
        public DataSenderVM() : this(Ioc.Default.GetService<IDialogService>()!, Ioc.Default.GetService<AppConfiguration>()!)
        {

        }

        public DataSenderVM(IDialogService dialogService, AppConfiguration appConfiguration)
        {
            // append services
            DialogService = dialogService;
            AppConfiguration = appConfiguration;
            InitializeServices();
        }


        private void InitializeServices()
        {
            LoadAllScript();

            // Unregistering first keeps a repeated call from registering the handlers twice.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            WeakReferenceMessenger.Default.Register<DataSenderConfigChangedMessage>(this, (r, m) =>
            {
                ApplyPresentationPreferences(m.SmakeEffect, m.WordHighlight);
            });

            WeakReferenceMessenger.Default.Register<COMPortListMessage>(this, (r, m) =>
            {
                COMPortListMessageHandler(m);
            });

            WeakReferenceMessenger.Default.Register<OpenedPortListMessage>(this, (r, m) =>
            {
                ProcessPortListMessageHandler(m);
            });

            // The async lambda is not awaited by the messenger, so script updates may overlap;
            // BuildAndSelect guards against this with its revision check.
            WeakReferenceMessenger.Default.Register<UpdateScriptMessage>(this, async (r, m) =>
            {
                await UpdateScriptMessageHandler(m);
            });

            WeakReferenceMessenger.Default.Register<DocumentFocusedMessage>(this, (r, m) =>
            {
                OnDocumentFocused(m);
            });
        }

        private void OnDocumentFocused(DocumentFocusedMessage m)
        {
            var doc = m.Value;
            if (doc == null)
            {
                return;
            }

            var title = doc.Title;
            if (string.IsNullOrEmpty(title))
            {
                return;
            }

            reservedToSelectPortName = title;
            SelectAvailableTarget();
        }

        public void ApplyPresentationPreferences(bool smoke, bool highlight)
        {
            // Writes go to the backing fields and notify only on a real change, so the generated
            // setters and any change callbacks are not run.
            var smokeChanged = smokeEffect != smoke;
            var highlightChanged = wordHighlight != highlight;

            smokeEffect = smoke;
            wordHighlight = highlight;

            if (smokeChanged)
            {
                OnPropertyChanged(nameof(SmokeEffect));
            }

            if (highlightChanged)
            {
                OnPropertyChanged(nameof(WordHighlight));
            }
        }

        /// <summary>
        /// Select the send target among the connected ports, using the port that
        /// shares the focused document name as a hint.
        /// </summary>
        private void SelectAvailableTarget()
        {
            // The port whose name matches the focused document title, compared without case, is
            // passed as a hint; the current selection is kept when possible.
            var titleMatchedPort = string.IsNullOrEmpty(reservedToSelectPortName)
                ? null
                : ConnectedPortList.FirstOrDefault(port =>
                    string.Equals(port.PortName, reservedToSelectPortName, StringComparison.OrdinalIgnoreCase));

            SelectedPort = SenderTargetSelection.Select(
                ConnectedPortList,
                SelectedPort,
                titleMatchedPort,
                followActive: true);

            // The reserved name is cleared only after a match, so a title that names a port not
            // yet open is applied when that port appears later.
            if (titleMatchedPort != null)
            {
                reservedToSelectPortName = string.Empty;
            }
        }

        /// <summary>
        /// Initialize the message receivers
        /// </summary>
        public void InitMessageHandler()
        {
            InitializeServices();
        }

        public void Init()
        {
            CreatedAt = DateTime.UtcNow;
            // A new id gives a new save file name, so a reloaded sender must not be passed through
            // Init.
            SerializationId = $"{Guid.NewGuid()}";

            // The title depends on HexMode, so HexMode must be set before Init is called.
            string titleText = !HexMode ? Properties.Resource.StringSender ?? "" : Properties.Resource.HexSender ?? "";
            Title = titleText;
            OriginalTitle = Title;
            // Text senders default to CR+LF terminators; hex senders keep whatever was set.
            if (!HexMode)
            {
                SendWithCR = true;
                SendWithLF = true;
            }
            this.DefaultDockSide = ToolItemDockSide.Bottom;
        }

        /// <summary>
        /// Load all send scripts
        /// </summary>
        public void LoadAllScript()
        {
            ScriptList.Clear();
            foreach (var filePath in AppConfiguration.SendDataToSerialScriptDir.GetAllFiles())
            {
                ScriptList.Add(new ScriptItem(Path.GetFileName(filePath), BuildState.Unknown));
            }
        }

        /// <summary>
        /// Select a script from script list after replacing with the most recent one
        /// </summary>
        public void ReplaceAndSelectScript()
        {
            // The selected item is moved to the end of the list, replacing any item with the same
            // name, then selected again from the list.
            if (SelectedScript == null)
            {
                return;
            }
            var item = ScriptList.FirstOrDefault(item => item.Name == SelectedScript?.Name);

            if (item != null)
            {
                ScriptList.Remove(item);
            }

            ScriptList.Add(SelectedScript);

            SelectedScript = ScriptList.FirstOrDefault(item => item.Name == SelectedScript.Name);
        }

        /// <summary>
        /// Message handler when updating serial port connection list
        /// </summary>
        /// <param name="m"></param>
        [LoggingOnExceptionAspect]
        private void COMPortListMessageHandler(COMPortListMessage m)
        {
            // COM port messages replace only the COM entries and keep process ports; the process
            // handler below does the reverse.
            var nonComPorts = ConnectedPortList.Where(p => p is not COMPortVM);
            // Only ports that are open are offered as send targets.
            var comPorts = m.NowCOMList.Where(s => s.IsPortOpen);
            var newPortList = nonComPorts.Concat(comPorts);
            ConnectedPortList.Synchronize(newPortList);
            SelectAvailableTarget();
        }

        /// <summary>
        /// Message handler when update app process list items
        /// </summary>
        /// <param name="m"></param>
        [LoggingOnExceptionAspect]
        private void ProcessPortListMessageHandler(OpenedPortListMessage m)
        {
            var nonAppPorts = ConnectedPortList.Where(p => p is COMPortVM);
            var appPorts = m.PortList;
            var newPortList = nonAppPorts.Concat(appPorts);
            ConnectedPortList.Synchronize(newPortList);
            SelectAvailableTarget();
        }

        /// <summary>
        /// Message handler when updating script
        /// </summary>
        /// <param name="m"></param>
        [LoggingOnExceptionAspect]
        private async Task UpdateScriptMessageHandler(UpdateScriptMessage m)
        {
            if (SelectedScript == null)
            {
                return;
            }

            string fullpath = Path.Combine(AppConfiguration.SendDataToSerialScriptDir, SelectedScript.Name);

            // Only changes to the file of the selected script are handled; other script files are
            // ignored.
            if (m.FullPath == fullpath)
            {
                // Script processing is turned off before reloading or rebuilding so the old build
                // is not used for the changed file.
                IsBuildScript = false;

                if (m.State == ScriptState.Delete)
                {
                    LoadAllScript();
                }
                else if (m.State == ScriptState.Update)
                {
                    await BuildAndSelect();
                }
            }
        }

        /// <summary>
        /// Send Data
        /// </summary>
        public async Task SendDataAsync(string sendString)
        {
            var target = SelectedPort;
            if (target == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(sendString))
            {
                return;
            }

            // Process targets take the raw string; no hex conversion, terminators or script hook
            // are applied to them.
            if (target is ProcessPortVM processTarget)
            {
                // PowerShell panels route command strings by process name.
                WeakReferenceMessenger.Default.Send(new ExecutePowerShellMessage(processTarget.PortName, sendString));
                return;
            }

            var payload = CreatePayload(sendString);
            // HexMode and lastBuildResult are captured before the await so a change during the
            // script call does not mix settings within one send.
            var hex = HexMode;
            var build = lastBuildResult;

            // The BeforeSendSerialData user hook of the compiled script may replace the framed bytes.
            Func<byte[], CancellationToken, Task<byte[]>>? hook = null;
            // With script processing on, a missing or failed build stops the send with an
            // exception instead of sending unprocessed bytes.
            if (IsBuildScript)
            {
                if (build == null || !build.IsSuccess)
                {
                    throw new InvalidOperationException(Properties.Resource.Tool_ScriptCompileFirst);
                }

                // If the user method returns something other than a byte array, the hook yields
                // null and the pipeline decides what is sent.
                hook = async (packet, _) =>
                    (await build.ExecuteUserMethod("SendSerialData", "BeforeSendSerialData", packet))
                    ?.MethodResult as byte[];
            }

            payload = await SenderPacketPipeline.TransformAsync(payload, hook);

            WeakReferenceMessenger.Default.Send(new WriteMessage(target, payload, hex));
        }

        /// <summary>
        /// With includeTerminators false, CR and LF are left out regardless of the SendWithCR and
        /// SendWithLF settings.
        /// </summary>
        public byte[] CreatePayload(string sendString, bool includeTerminators = true)
        {
            // Hex text is parsed into bytes; other text is encoded as UTF-8. For example "41 42"
            // in hex mode gives two bytes, while "AB" in text mode gives two UTF-8 bytes.
            ArgumentNullException.ThrowIfNull(sendString);

            // Data Convert (String -> byte[])
            ReadOnlySpan<byte> dataSpan = HexMode
                ? sendString.ConvertHexStringToBytes().AsOrToArray()
                : sendString.ToUTF8Array();

            // Frame the data with the selected terminators.
            return SenderPacketPipeline.Frame(dataSpan, null, false,
                includeTerminators && SendWithCR, includeTerminators && SendWithLF,
                allowEmpty: true);
        }

        /// <summary>
        /// for add Com port
        /// </summary>
        /// <param name="comPort"></param>
        public void AddCOMPort(COMPortVM comPort)
        {
            foreach (var selectedItem in ConnectedPortList)
            {
                if (selectedItem.PortName == comPort._serialPort.PortName)
                {
                    return;
                }
            }

            ConnectedPortList.Add(comPort);

            // Auto-selection happens only when the list holds exactly one port; a name already
            // present returns early without selecting.
            if (ConnectedPortList.Count == 1)
            {
                SelectedPort = ConnectedPortList[0];
            }
        }

        /// <summary>
        /// Occurs when the window loses focus
        /// </summary>
        [RelayCommand]
        [LoggingOnExceptionAspect]
        public void LostFocus()
        {
            LostFocused?.Invoke(this, null);
        }

        /// <summary>
        /// Occurs when the window is closed
        /// </summary>
        [RelayCommand]
        [LoggingOnExceptionAspect]
        public void ClosedHander()
        {
            Closed?.Invoke(this, null);
        }

        /// <summary>
        /// Saves this sender as a JSON file, or deletes the file when there is no data
        /// and <paramref name="deleteIfEmpty"/> is set.
        /// </summary>
        [LoggingOnExceptionAspect]
        public async Task SaveAsync(bool deleteIfEmpty = false)
        {
            // The file name comes from SerializationId, so each sender keeps a separate file in
            // DataSenderDir.
            string fullpath = Path.Combine(AppConfiguration.DataSenderDir, SerializationId + ".json");

            // With empty Data nothing is written; the file is deleted only if deleteIfEmpty is
            // set.
            if (Data.Length > 0)
            {
                var jsonOption = new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    IgnoreReadOnlyProperties = true,
                };
                // Enums are written by name, so renaming an enum member breaks loading of files
                // saved before.
                jsonOption.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                string json = System.Text.Json.JsonSerializer.Serialize(this, jsonOption);
                
                await File.WriteAllTextAsync(fullpath, json);
            }

            else if (deleteIfEmpty)
            {
                File.Delete(fullpath);
            }
        }

        [RelayCommand]
        public void DropDownOpened()
        {
            LoadAllScript();
        }

        /// <summary>
        /// Create a new script
        /// </summary>
        [RelayCommand]
        public async Task NewScript()
        {
            var newFileDlgVM = new NewFileDlgVM(AppConfiguration.SendDataToSerialScriptDir);

            WeakReferenceMessenger.Default.Send(new OpenDialogMessage(newFileDlgVM, Properties.Resource.CreateScript));

            // The dialog is opened by message; this short delay keeps the command asynchronous.
            await Task.Delay(100);
        }

        /// <summary>
        /// Open the selected script
        /// </summary>
        [RelayCommand]
        public async Task OpenScript()
        {
            if (SelectedScript == null)
            {
                return;
            }

            string fullpath = Path.Combine(AppConfiguration.SendDataToSerialScriptDir, SelectedScript.Name);

            await File.ReadAllTextAsync(fullpath);


            DocumentVM scriptDocumentVM = new SendSerialDataScriptVM(fullpath!);

            // Send EditorTab Message
            WeakReferenceMessenger.Default.Send(new DocumentStateChangedMessage(scriptDocumentVM, true, null));
        }

        /// <summary>
        /// Restore the selection and compiled-state to an already saved user script.
        /// </summary>
        public async Task RestoreSavedScriptAsync()
        {
            if (SelectedScript == null)
            {
                return;
            }

            var wasBuilt = IsBuildScript;
            var savedName = SelectedScript.Name;

            // Clear the build mark of the item, then re-select the saved script.
            SelectedScript.BuildState = BuildState.Unknown;
            SelectedScript = ScriptList.FirstOrDefault(s => s.Name == savedName);

            if (SelectedScript == null)
            {
                // The saved script no longer exists in the list, so nothing can be built for it.
                IsBuildScript = false;
                return;
            }

            if (!wasBuilt)
            {
                return;
            }

            // IsBuildScript must be cleared first, otherwise BuildAndSelect would treat the call
            // as a toggle-off and return without building.
            IsBuildScript = false;
            await BuildAndSelect();
        }

        /// <summary>
        /// Build the selected script
        /// </summary>
        [RelayCommand]
        public async Task BuildAndSelect()
        {
            // Acts as a toggle: when a build is already active, this call only turns script
            // processing off and does not rebuild.
            if (IsBuildScript)
            {
                IsBuildScript = false;
                return;
            }

            if (SelectedScript == null)
            {
                return;
            }

            // Bind this build to both the currently selected script and a monotonic revision.
            // Build is async and awaited from watcher/event paths that are not serialized, so a
            // slower build for a previous script or an older request must never overwrite state
            // for the now-selected script.
            var selected = SelectedScript;
            // The revision is taken before any await, so every later build request or selection
            // change (which also bumps it) makes this build's result stale.
            var revision = ++scriptBuildRevision;

            try
            {
                string fullpath = Path.Combine(AppConfiguration.SendDataToSerialScriptDir, selected.Name);
                // BuildState is set on the captured item, not on SelectedScript, so a slow build
                // only marks the script it actually compiled.
                selected.BuildState = BuildState.Building;

                string source = await File.ReadAllTextAsync(fullpath);
                var buildResult = await CSharpScriptExt.BuildAsync(source);

                // Drop this result if a newer build was requested or the selection changed
                // while awaiting; otherwise lastBuildResult and IsBuildScript would be written
                // against the wrong script.
                if (revision != scriptBuildRevision || SelectedScript != selected)
                {
                    return;
                }
                WeakReferenceMessenger.Default.Send(new AddErrorListMessage(buildResult));

                if (revision != scriptBuildRevision || SelectedScript != selected)
                {
                    return;
                }
                lastBuildResult = buildResult;

                if (buildResult.IsSuccess)
                {
                    IsBuildScript = true;
                }

                selected.BuildState = buildResult.IsSuccess ? BuildState.Success : BuildState.Failed;
            }
            catch
            {
                // A failure is recorded only for the still-current build; a stale build that
                // throws leaves the item's state to the newer request.
                if (revision == scriptBuildRevision && SelectedScript == selected)
                {
                    selected.BuildState = BuildState.Failed;
                }
            }
        }

        /// <summary>
        /// Remove the selected script
        /// </summary>
        [RelayCommand]
        public void DeleteScript()
        {
            if (!DialogService.ShowWarningQuestion(Properties.Resource.QuestionDelete))
            {
                return;
            }

            if (SelectedScript == null)
            {
                return;
            }

            // The update message makes every sender showing this script reload its list.
            string fullpath = Path.Combine(AppConfiguration.SendDataToSerialScriptDir, SelectedScript.Name);

            File.Delete(fullpath);

            WeakReferenceMessenger.Default.Send(new UpdateScriptMessage(ScriptState.Delete, fullpath));
        }

        /// <summary>
        /// Drops the cached build state so a stale
        /// <see cref="IsBuildScript"/>/<see cref="lastBuildResult"/> pair can never be reused
        /// against a different script. Bumping the build revision first cancels
        /// any in-flight build for the previous script; if its result lands later it is
        /// discarded by the revision check in <see cref="BuildAndSelect"/>.
        /// </summary>
        /// <param name="value"></param>
        partial void OnSelectedScriptChanged(ScriptItem value)
        {
            // Bumping the revision here is what makes an in-flight build for the previous script
            // discard its result.
            scriptBuildRevision++;
            IsBuildScript = false;
            lastBuildResult = null;
        }

        /// <summary>
        /// For update document Title
        /// </summary>
        /// <param name="value"></param>
        partial void OnUserTitleChanged(string value)
        {
            // An empty user title shows the Unknown text in brackets after the original title.
            if(string.IsNullOrEmpty(value))
            {
                Title = OriginalTitle + " - [" + Properties.Resource.Unknown + "]";
            }
            else
            {
                Title = OriginalTitle + " - [" + value + "]";
            }
        }
    }
}
