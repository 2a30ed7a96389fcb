/*
 * Manages the data-sender tool windows kept in a tool-window list that the caller owns. Senders
 * are created through the Ioc container, reused when a closed one of the same mode is already in
 * the list, or restored from JSON files by Load. Every sender added gets Closed and LostFocused
 * handlers. Losing focus saves it, and closing saves it, detaches both handlers and drops it from
 * the list only if it holds no data.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PELRELOR.ViewModel;

public class DataSenderContainer
{
    private readonly IList<ToolWindowVM> _toolWindowVM;
    private readonly AppConfiguration appConfiguration;
    private readonly ILogger<DataSenderContainer> logger;

    /// <summary>
    /// Filters the shared list into a new list on every read, so the result is a snapshot.
    /// </summary>
    public List<DataSenderVM> Items => _toolWindowVM.OfType<DataSenderVM>().ToList();

    public DataSenderContainer(IList<ToolWindowVM> toolWindowVM)
    {
        _toolWindowVM = toolWindowVM;
        // Both services come from the global Ioc container, so they must be registered before this
        // is constructed.
        appConfiguration = Ioc.Default.GetService<AppConfiguration>()!;
        ILoggerService loggerService = Ioc.Default.GetService<ILoggerService>()!;
        logger = loggerService.CreateSystemLogger<DataSenderContainer>();
    }

    public void ClearOnlyOpenState()
    {
    }

    public DataSenderVM OpenNewDataSender(bool hexMode)
    {
        DataSenderVM container = Ioc.Default.GetService<DataSenderVM>()!;
        container.HexMode = hexMode;
        container.Init();
        AddEventHandler(container);
        container.IsOpen = true;
        _toolWindowVM.Add(container);
        return container;
    }

    public DataSenderVM OpenExistingDataSender(bool hexMode)
    {
        // Only a closed sender of the same mode is reused, and the first one in list order wins.
        // Its handlers are attached again because closing detached them.
        DataSenderVM? container = Items.FirstOrDefault(s => s.HexMode == hexMode && s.IsOpen == false);
        if (container == null)
            container = OpenNewDataSender(hexMode);
        else
        {
            container.InitMessageHandler();
            AddEventHandler(container);
            container.IsOpen = true;
        }

        return container;
    }

    public bool AnyStringSenderOpened => IsContains(false);

    public bool AnyHexSenderOpened => IsContains(true);

    public bool IsContains(bool hexMode)
    {
        return Items.Where(s => s.HexMode == hexMode && s.IsOpen).Any();
    }

    #region TW - Data Send

    /// <summary>
    /// Saves without closing; a failure is logged, since nothing awaits this async void handler.
    /// </summary>
    private async void DataSenderLostFocused(object? sender, EventArgs e)
    {
        if (sender is not DataSenderVM vm) return;
        try
        {
            await vm.SaveAsync(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    /// <summary>
    /// The handlers are detached whether saving succeeds or throws. A sender that still has data
    /// stays in the list so OpenExistingDataSender can reuse it. Failures are logged because this
    /// async void handler has no caller to catch them.
    /// </summary>
    private async void DataSenderVm_Closed(object? sender, EventArgs e)
    {
        if (sender is not DataSenderVM vm) return;
        try
        {
            await vm.SaveAsync(true);
            RemoveEventHandler(vm);
            if (vm.Data.Length == 0)
                _toolWindowVM.Remove(vm);
        }
        catch (Exception ex)
        {
            RemoveEventHandler(vm);
            logger.LogError(ex, "{Message}", ex.Message);
        }
    }

    public async Task Load()
    {
        // Each file holds one sender, and a file that fails is logged and skipped so the rest
        // still load.
        foreach (string fileFullPath in Directory.GetFiles(appConfiguration.DataSenderDir))
        {
            DataSenderVM? vm = null;
            try
            {
                var json = await File.ReadAllTextAsync(fileFullPath);
                if (JsonNode.Parse(json) is JsonObject json2)
                {
                    // Saved port selections and port lists are removed so they are not restored
                    // from the file.
                    json2.Remove("SelectedPort");
                    json2.Remove("SelectedCOMPort");
                    json2.Remove("ConnectedPortList");
                    json2.Remove("ConnectedCOMPortList");
                    json = json2.ToJsonString();
                }
                JsonSerializerOptions options = new(){ PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
                options.Converters.Add(new JsonStringEnumConverter());
                vm = JsonSerializer.Deserialize<DataSenderVM>(json, options)!;
                AddEventHandler(vm);
                vm.IsActive = true;
                _toolWindowVM.Add(vm);
            }
            catch(Exception ex)
            {
                // vm is set only if deserializing succeeded and a later step threw. In that case
                // it is marked closed and never reaches the list.
                if(vm is not null)
                    vm.IsOpen = false;
                logger.LogError("{Message}", string.Format(CultureInfo.CurrentCulture, Resource.AppLog_DataSenderLoadFailed, fileFullPath, ex.Message));
            }
            vm = null;
        }
    }

    #endregion

    #region Structure

    private void AddEventHandler(DataSenderVM dataSenderVM)
    {
        dataSenderVM.Closed += DataSenderVm_Closed;
        dataSenderVM.LostFocused += DataSenderLostFocused;
    }

    private void RemoveEventHandler(DataSenderVM dataSenderVM)
    {
        dataSenderVM.Closed -= DataSenderVm_Closed;
        dataSenderVM.LostFocused -= DataSenderLostFocused;
    }

    #endregion
}
