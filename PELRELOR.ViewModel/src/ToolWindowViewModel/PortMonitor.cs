/*
 * Tracks the serial ports present on the machine and the non-serial ports opened by documents, and
 * publishes both lists through the weak-reference messenger. The constructor starts a loop that
 * rescans serial port names on the UI thread every 200 ms. Each new name gets a COMPortVM with any
 * saved settings applied, and ports that disappear are dropped. StartProcessPortMonitor starts a
 * second 200 ms loop over the document list it is given. Port settings live as one JSON file per
 * port, written when a COMPortConfigChangedMessage arrives and read back when a port is first
 * seen.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using PELRELOR.Common;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.UI;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using Newtonsoft.Json;

namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    public class PortMonitor
    {
        /// <summary>
        /// Current serial port view models; only MonitorComportStatusChanges_Source changes the
        /// set, and it runs on the UI thread.
        /// </summary>
        private readonly HashSet<COMPortVM> _portInstances = [];

        private bool _isProcessPortMonitorStarted = false;
        private readonly string _comPortSettingsDir;

        /// <summary>
        /// The reference passed to StartProcessPortMonitor is kept, so documents added or removed
        /// later are seen on the next scan.
        /// </summary>
        private IList<DocumentVM>? _documentVMs;

        public PortMonitor(AppConfiguration appConfiguration)
        {
            _comPortSettingsDir = appConfiguration.UserComPortSettingsDir;
            Directory.CreateDirectory(_comPortSettingsDir);

            WeakReferenceMessenger.Default.Register<COMPortConfigChangedMessage>(this, OnComPortConfigChanged);

            // The task is discarded and the loop has no exit condition, so the rescan keeps
            // running every 200 ms.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    MonitorComportStatusChanges();
                    await Task.Delay(200);
                }
            });
        }

        [LoggingOnExceptionAspect]
        private void OnComPortConfigChanged(object recipient, COMPortConfigChangedMessage message)
        {
            try
            {
                var changed = message.ChangedCOMPortProperty;
                // A missing property or a blank port name yields an empty path, and nothing is
                // written.
                var path = GetComPortSettingsPath(changed?.PortName ?? string.Empty);
                if (!string.IsNullOrEmpty(path))
                {
                    var json = JsonConvert.SerializeObject(changed, Newtonsoft.Json.Formatting.Indented);
                    AtomicFile.WriteAllText(path, json);
                }
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed so the message handler itself does not throw.
                try
                {
                    var logService = Ioc.Default.GetService<ILoggerService>();
                    logService?.CreateSystemLogger<LoggingOnExceptionAspect>()
                        .LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Resource.ExceptionLog_MethodFailed,
                            "PortMonitor", "OnComPortConfigChanged", ex.Message));
                }
                catch
                {
                }
            }
        }

        [LoggingOnExceptionAspect]
        private void ApplySavedSettingsIfAny(COMPortVM port)
        {
            try
            {
                // Settings are read only when a matching file exists; a file holding JSON null
                // deserializes to null and is ignored.
                var path = GetComPortSettingsPath(port.PortName);
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var saved = JsonConvert.DeserializeObject<COMPortProperty>(json);
                    if (saved != null)
                    {
                        port.SetCOMPortProperty(saved);
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    var logService = Ioc.Default.GetService<ILoggerService>();
                    logService?.CreateSystemLogger<LoggingOnExceptionAspect>()
                        .LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Resource.ExceptionLog_MethodFailed,
                            "PortMonitor", "ApplySavedSettingsIfAny", ex.Message));
                }
                catch
                {
                }
            }
        }

        private string GetComPortSettingsPath(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                return string.Empty;
            }

            // A name that is blank after trimming and character replacement yields an empty path,
            // which callers treat as no settings file. Example: " COM3 " becomes port_COM3.json
            // inside the settings folder.
            var fileSafePortName = SanitizeFileName(portName.Trim());
            if (string.IsNullOrWhiteSpace(fileSafePortName))
            {
                return string.Empty;
            }

            return Path.Combine(_comPortSettingsDir, $"port_{fileSafePortName}.json");
        }

        private static string SanitizeFileName(string name)
        {
            return FileNameSanitizer.ReplaceInvalidCharacters(name);
        }

        public void StartProcessPortMonitor(IList<DocumentVM> vms)
        {
            // Only the first call takes effect; later calls keep the first list and start no
            // further loop.
            if (_isProcessPortMonitorStarted)
            {
                return;
            }

            _documentVMs = vms;

            _ = Task.Run(async () =>
            {
                while (true)
                {
                    MonitorAnyPortStatusChanges();
                    await Task.Delay(200);
                }
            });

            _isProcessPortMonitorStarted = true;
        }

        [UIThread]
        private void MonitorComportStatusChanges()
        {
            IUiDispatcher ui = UiContextProvider.Current;
            // Runs directly when already on the UI thread, otherwise hands the scan to the
            // dispatcher.
            if (ui.CheckAccess())
            {
                MonitorComportStatusChanges_Source();
                return;
            }

            ui.Invoke(() =>
            {
                MonitorComportStatusChanges_Source();
                return;
            });
        }

        private void MonitorComportStatusChanges_Source()
        {
            HashSet<string> currentPortNames;
            try
            {
                // Names are compared ignoring case, here and when matching instances below. If the
                // system list cannot be read, this tick is skipped and the current instances are
                // kept.
                currentPortNames = SerialPort.GetPortNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return;
            }

            // Materialized with ToList because the set is modified during the loop.
            var portsToClose = _portInstances.Where(p => !currentPortNames.Contains(p.PortName)).ToList();
            foreach (var port in portsToClose)
            {
                try
                {
                    if (port.IsPortOpen)
                    {
                        port.Close();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Removal sits in finally, so a port whose Close throws is still dropped.
                    _portInstances.Remove(port);
                }
            }

            foreach (var portName in currentPortNames)
            {
                if (!_portInstances.Any(p => string.Equals(p.PortName, portName, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // Saved settings are applied before the port joins the set, so the
                        // published list carries them; a port whose creation fails is tried again
                        // on the next tick.
                        var newPort = new COMPortVM(portName);
                        ApplySavedSettingsIfAny(newPort);
                        _portInstances.Add(newPort);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            try
            {
                // The list is sent on every tick, changed or not, as a new array copy of the set.
                WeakReferenceMessenger.Default.Send(new COMPortListMessage([.. _portInstances]));
            }
            catch (Exception)
            {
            }
        }

        [UIThread]
        private void MonitorAnyPortStatusChanges()
        {
            IUiDispatcher ui = UiContextProvider.Current;
            if (ui.CheckAccess())
            {
                MonitorAnyPortStatusChanges_Source();
                return;
            }

            ui.Invoke(() =>
            {
                MonitorAnyPortStatusChanges_Source();
                return;
            });
        }

        private void MonitorAnyPortStatusChanges_Source()
        {
            List<PortVM> portVMs = [];

            // This runs only from the loop started after the list is stored, so the null-forgiving
            // access holds.
            foreach (var vm in _documentVMs!)
            {
                if (vm is IHasPort hasPort && hasPort.PortVM is not COMPortVM)
                {
                    portVMs.Add(hasPort.PortVM);
                }
            }

            WeakReferenceMessenger.Default.Send(new OpenedPortListMessage(portVMs));
        }
    }
}
