namespace PELRELOR.ViewModel.Models;

/// <summary>
/// Category for grouping logs by date
/// </summary>
public enum LogCategory
{
    /// <summary>
    /// Today is the first category of the date grouping.
    /// </summary>
    Today,
    Yesterday,
    ThisWeek,
    ThisMonth
}
