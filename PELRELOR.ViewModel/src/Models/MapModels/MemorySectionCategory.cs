/*
 * Categories for memory map sections: RoCode, RoData, RwData or Unknown.
 */
namespace PELRELOR.ViewModel.Models.MapModels
{
    public enum MemorySectionCategory
    {
        RoCode,
        RoData,
        RwData,
        Unknown
    }
}
