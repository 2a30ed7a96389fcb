/*
 * Loads processes from the injected catalog into TotalProcessList. ProcessList then shows those
 * whose name and window title contain the filter texts, ignoring case. Changing a filter
 * re-filters this cached snapshot, while ReloadList queries the catalog again. Confirm does not
 * use the chosen process and only reports that the action is not supported.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.Contracts.Diagnostics;
using PELRELOR.Contracts.Logging;

namespace PELRELOR.ViewModel.DialogViewModel;

public partial class ProcessListDlgVM : ObservableObject
{
    private readonly IProcessCatalog _processCatalog;
    public bool IsRunningInSandbox => !AppDomain.CurrentDomain.IsFullyTrusted;
    public ObservableCollection<ProcessInfo> ProcessList { get; set; } = new();
    public ObservableCollection<ProcessInfo> TotalProcessList { get; set; } = new();

    [ObservableProperty]
    public partial string ProcessNameFilter { get; set; } = string.Empty;
    [ObservableProperty] public partial string TitleNameFilter { get; set; } = string.Empty;

    public ProcessListDlgVM(COMPortVM comport, IProcessCatalog processCatalog)
    {
        // A null catalog fails at construction rather than on the first load.
        _processCatalog = processCatalog ?? throw new ArgumentNullException(nameof(processCatalog));
        MonitorProcessStatusChanges();
    }

    [LoggingOnExceptionAspect]
    private void MonitorProcessStatusChanges()
    {
        try
        {
            // Clearing first means an unsupported catalog leaves both lists empty after filtering.
            TotalProcessList.Clear();

            if (_processCatalog.IsSupported)
            {
                foreach (var proc in _processCatalog.GetProcesses())
                {
                    TotalProcessList.Add(proc);
                }
            }

            ApplyFiltering();
        }
        catch (Exception ex)
        {
            // If the catalog throws, ApplyFiltering is skipped, so ProcessList keeps its earlier
            // contents while TotalProcessList may be partly filled. The nested try keeps a logging
            // failure from escaping the constructor or ReloadList.
            try
            {
                var logService = Ioc.Default.GetService<ILoggerService>();
                logService?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Resource.ExceptionLog_MethodFailed, nameof(ProcessListDlgVM), nameof(MonitorProcessStatusChanges), ex.Message));
            }
            catch
            {
                // Ignore logging errors
            }
        }
    }

    private void ApplyFiltering()
    {
        ProcessList.Clear();

        // With both filters empty, every process is copied unchanged.
        if (string.IsNullOrEmpty(ProcessNameFilter) && string.IsNullOrEmpty(TitleNameFilter))
        {
            foreach (var item in TotalProcessList)
                ProcessList.Add(item);
            return;
        }

        foreach (var item in TotalProcessList)
        {
            // Both sides are lowered with the current culture so that Contains ignores case; for
            // example, the filter "Note" matches the process "notepad".
            var processName = item.ProcessName.ToLower();
            var titleName = item.MainWindowTitle.ToLower();

            // When both filters are set, an item must match both; when only one is set, only that
            // one is tested.
            if (!string.IsNullOrEmpty(ProcessNameFilter) && !string.IsNullOrEmpty(TitleNameFilter))
            {
                if (processName.Contains(ProcessNameFilter.ToLower()) && titleName.Contains(TitleNameFilter.ToLower()))
                    ProcessList.Add(item);
            }
            else if (!string.IsNullOrEmpty(ProcessNameFilter) && processName.Contains(ProcessNameFilter.ToLower()))
            {
                ProcessList.Add(item);
            }
            else if (!string.IsNullOrEmpty(TitleNameFilter) && titleName.Contains(TitleNameFilter.ToLower()))
            {
                ProcessList.Add(item);
            }
        }
    }

    [RelayCommand]
    public void ReloadList()
    {
        MonitorProcessStatusChanges();
    }

    /// <summary>
    /// The processInfo argument is not read; every call sends the same error dialog.
    /// </summary>
    [RelayCommand]
    public void Confirm(ProcessInfo processInfo)
    {
        // 샌드박스 환경에서는 자동 리셋 불가
        WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ShowDialogMessage.DialogType.Error, Resource.NotSupportOnSandBox, Resource.Error));
    }
    /// <summary>
    /// The generated hooks re-filter after each change to either filter, working from the cached
    /// TotalProcessList without asking the catalog again.
    /// </summary>
    partial void OnProcessNameFilterChanged(string value) => ApplyFiltering();
    partial void OnTitleNameFilterChanged(string value) => ApplyFiltering();
}
