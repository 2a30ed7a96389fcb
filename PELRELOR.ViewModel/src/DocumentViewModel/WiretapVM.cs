using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Diagnostics;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.ToolWindowViewModel;
using System.IO;

namespace PELRELOR.ViewModel.DocumentViewModel
{
    /// <summary>
    /// <see cref="WiretapVM"/> represents serial-call trace documents.
    /// </summary>
    public partial class WiretapVM : TextDocumentVM
    {
        private readonly ProcessInfo _processInfo;
        private readonly COMPortVM _comport;
        private readonly IWiretapService _wiretapService;
        private readonly AppConfiguration _appConfiguration;

        [ObservableProperty]
        private bool isCheckedStateButton = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="WiretapVM"/> class.
        /// </summary>
        public WiretapVM(COMPortVM comport, ProcessInfo processInfo, IWiretapService wiretapService, AppConfiguration appConfiguration) : base($"{comport.PortName} [{processInfo.SessionId}] wiretap", $"{comport.PortName} [{processInfo.SessionId}] wiretap", $"{comport.PortName} [{processInfo.SessionId}] wiretap")
        {
            this.SerializationId = "WiretapVM";
            _processInfo = processInfo;
            _comport = comport;
            _wiretapService = wiretapService ?? throw new ArgumentNullException(nameof(wiretapService));
            _appConfiguration = appConfiguration ?? throw new ArgumentNullException(nameof(appConfiguration));

            this.IsActive = true;
        }

        /// <summary>
        /// Throws when the service does not support this platform, before any hook is attempted.
        /// </summary>
        public async Task OperateAsync()
        {
            if (!_wiretapService.IsSupported)
            {
                throw new PlatformNotSupportedException("Wiretap is not supported on this platform.");
            }

            // Resource files are looked up under the configured cache root, in its "Resources"
            // subfolder.
            string directory = Path.Combine(_appConfiguration.CacheRoot, "Resources");
            await _wiretapService.RunAsync(
                _processInfo.ProcessId,
                _comport.PortName,
                directory,
                OnWiretapEvent);
            // The fixed pause runs after RunAsync returns, so the directory line is sent only
            // after any events the hook has just raised.
            await Task.Delay(2000);
            WeakReferenceMessenger.Default.Send(new DocumentMessage(this, "dir: " + directory + " " + Environment.NewLine, DataProperty.Received));
        }

        /// <summary>
        /// Runs for each event the service reports. Kinds with no matching case are ignored.
        /// </summary>
        [LoggingOnExceptionAspect]
        private void OnWiretapEvent(WiretapEvent wiretapEvent)
        {
            switch (wiretapEvent)
            {
                case WiretapHookStarted:
                    this.Display($"{_processInfo.ProcessName} [{_processInfo.MainWindowTitle}] Hook Successed");
                    break;
                case WiretapHookEnded:
                    this.Display($"{_processInfo.ProcessName} [{_processInfo.MainWindowTitle}] UnHook Successed");
                    break;
                case WiretapPortOpened opened:
                    this.Display($"{opened.PortName} Opened");
                    break;
                case WiretapPortConfigured configured:
                    this.DisplayConfiguration(configured.Configuration);
                    break;
                // Reads are shown in full, whatever their length.
                case WiretapDataTransferred { Kind: WiretapTransferKind.AfterRead } transferred:
                    this.Display($"read: {HexByteFormatter.Format(transferred.Data)}");
                    break;
                // A completed write is shown only when bytes were moved, and only that many bytes
                // are printed, capped at the buffer length. With 3 of 8 bytes written, just the
                // first 3 are shown.
                case WiretapDataTransferred { Kind: WiretapTransferKind.AfterWrite, BytesTransferred: > 0 } transferred:
                    this.Display($"write: {HexByteFormatter.Format(transferred.Data.AsMemory(0, (int)Math.Min(transferred.BytesTransferred, transferred.Data.Length)))}");
                    break;
                // A write request only goes to the console, not to the document, so each write
                // shows once, at completion.
                case WiretapDataTransferred { Kind: WiretapTransferKind.BeforeWrite }:
                    Console.WriteLine("WriteFile Post called");
                    break;
            }
        }

        private void DisplayConfiguration(WiretapSerialConfiguration configuration)
        {
            // Parity is a numeric code where 1 to 4 name a mode and every other value, 0 included,
            // prints as "None".
            var parity = configuration.Parity switch
            {
                1 => "Odd",
                2 => "Even",
                3 => "Mark",
                4 => "Space",
                _ => "None"
            };
            // Any stop-bit value other than 2 prints as "One".
            var stopBits = configuration.StopBits == 2 ? "Two" : "One";
            this.Display($"Baudrate: {configuration.BaudRate} bps");
            this.Display($"DataBits: {configuration.DataBits}");
            this.Display($"Parity: {parity}");
            this.Display($"StopBits: {stopBits}");
        }

        private void Display(string message)
        {
            // Each line is sent as a Received message, with a trailing space and newline added.
            WeakReferenceMessenger.Default.Send(new DocumentMessage(this, message + " " + Environment.NewLine, DataProperty.Received));
        }

        /// <inheritdoc/>
        protected override void Close()
        {
        }
    }
}
