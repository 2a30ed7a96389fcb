/*
 * Loads the signed-in user's credit transaction history one page at a time from the API service
 * into bindable collections for a dialog. Initialize loads page 1, and each later change of
 * CurrentPage loads the chosen page. LoadAsync replaces Items, rebuilds PageList and sets
 * CurrentPage to the page the server returned. It raises suppressPageChange while doing so, so the
 * change handler does not start a second request. On a failure it fills ErrorMessage and shows an
 * error dialog.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.Contracts.Services;
using PELRELOR.Shared.Services;
using Lantevel.Client.PELRELOR.Dtos;

namespace PELRELOR.ViewModel.DialogViewModel;

using PropResource = PELRELOR.ViewModel.Properties.Resource;

public partial class CreditLogDlgVM : ObservableObject, IInitializable
{
    private readonly IDialogService dialogService;
    private readonly IApiService apiService;

    [ObservableProperty] private ObservableCollection<CreditTransactionItemDto> items = new();
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? errorMessage;

    private bool suppressPageChange;

    [ObservableProperty]
    private int currentPage = 1;

    [ObservableProperty]
    private int totalPages;

    [ObservableProperty] 
    private ObservableCollection<int> pageList = new();

    partial void OnCurrentPageChanged(int value)
    {
        // Skips loading when LoadAsync itself set the page or a load is running; a page picked
        // during a load is dropped, not queued.
        if (suppressPageChange || IsLoading) return;
        _ = LoadAsync(page: value);
    }

    public CreditLogDlgVM(IDialogService dialogService, IApiService apiService)
    {
        this.dialogService = dialogService;
        this.apiService = apiService;
    }

    public void Initialize() => _ = LoadAsync();

    private async Task LoadAsync(int page = 1, int pageSize = 50)
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            var result = await apiService.GetMyCreditHistoryAsync(page, pageSize);

            Items.Clear();
            foreach (var item in result.Items)
                Items.Add(item);

            // Raised before CurrentPage is written so that writing it does not reload the page
            // just fetched; finally clears it even if a setter throws.
            suppressPageChange = true;
            try
            {
                TotalPages = result.TotalPages;
                PageList.Clear();
                // Numbers pages from 1 to TotalPages, e.g. 3 gives 1, 2, 3; zero pages leaves the
                // list empty.
                for (int i = 1; i <= TotalPages; i++)
                    PageList.Add(i);
                CurrentPage = result.Page;
            }
            finally
            {
                suppressPageChange = false;
            }
        }
        catch (Exception ex)
        {
            // A failing API call throws before Items.Clear, so the previously shown items and page
            // values stay in place.
            ErrorMessage = ex.Message;
            dialogService.ShowError(string.Format(CultureInfo.CurrentCulture, PropResource.Conn_CreditHistoryLoadFailed, ex.Message));
        }
        finally
        {
            IsLoading = false;
        }
    }
}
