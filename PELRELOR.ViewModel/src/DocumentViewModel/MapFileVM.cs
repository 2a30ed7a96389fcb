/*
 * Parses a map file through IarMapFile and fills an observable list of its object files for
 * binding. After construction, callers run ParsingAsync. When IsCorrectMapFile rejects the path,
 * it shows an error through the dialog service and returns false. Otherwise it appends every
 * parsed object file to ObjectFilesObs and returns true.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using PELRELOR.ViewModel.Models.MapModels;

namespace PELRELOR.ViewModel.DocumentViewModel;

public class MapFileVM : DocumentVM
{
    public string FileFullPath { get; } = String.Empty;
    public ObservableCollection<ObjectFileInfo> ObjectFilesObs { get; set; } = new();

    private readonly Shared.Services.IDialogService dialogService;

    public MapFileVM(string fileFullPath, Shared.Services.IDialogService dialogService) : base(fileFullPath)
    {
        IsActive       = true;
        FileFullPath   = fileFullPath;
        this.dialogService = dialogService;
    }

    public async Task<bool> ParsingAsync()
    {
        IarMapFile iarMapFile = new();
        if (!iarMapFile.IsCorrectMapFile(FileFullPath))
        {
            dialogService.ShowError(Properties.Resource.UnsupportedMapFileFormat);
            return false;
        }

        iarMapFile.Parse(FileFullPath);
        foreach (ObjectFileInfo objectFileInfo in iarMapFile.ObjectFiles)
        {
            ObjectFilesObs.Add(objectFileInfo);
        }

        return true;
    }

    protected override void Close()
    {
        
    }
}
