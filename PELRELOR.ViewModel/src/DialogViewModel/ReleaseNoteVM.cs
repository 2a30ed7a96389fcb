/*
 * Plain data holders for release notes: each version carries a date, flags for latest and last,
 * and sections, and each section has a type, a title and item strings.
 */
using System;
using System.Collections.ObjectModel;

namespace PELRELOR.ViewModel.DialogViewModel;

public class ReleaseNoteVersion
{
    public string Version { get; set; } = string.Empty;
    public DateTime ReleaseDate { get; set; }
    public bool IsLatest { get; set; }
    public bool IsLast { get; set; }
    public ObservableCollection<ReleaseNoteSection> Sections { get; set; } = new();
}

public class ReleaseNoteSection
{
    public ReleaseSectionType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public ObservableCollection<string> Items { get; set; } = new();
}
