/*
 * Loads a linker map file into memory, checks that it holds a module or placement summary, parses
 * it with IarMapFile on a worker thread and exposes per-object size rows for display. OpenAsync is
 * the only way to build a MapAnalysisVM. It turns each parsed object file into a MapObjectRow with
 * its sections and sorts the rows by total bytes, largest first. The constructor sums the three
 * byte categories over all objects and selects the first row. Changing FilterText rebuilds
 * FilteredObjects and keeps or replaces the selection, and each selection change raises a
 * notification for Sections.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.ViewModel.Models.MapModels;

namespace PELRELOR.ViewModel.DocumentViewModel;

public sealed record MapSectionRow(string Name,
                                   string Region,
                                   MemorySectionCategory Category,
                                   uint Address,
                                   uint Size)
{
    /// <summary>
    /// Unknown shows a localized resource string instead of the enum name; every other category
    /// shows its enum name.
    /// </summary>
    public string CategoryText => Category == MemorySectionCategory.Unknown
        ? Properties.Resource.Unknown
        : Category.ToString();

    /// <summary>
    /// For a section .text in RoCode at 0x8000 of 1234 bytes in region ROM, this reads ".text ·
    /// RoCode · 0x00008000 · 1,234 B · ROM", with the thousands separator of the current culture.
    /// </summary>
    public string DisplayText =>
        $"{Name} · {CategoryText} · 0x{Address:X8} · {Size:N0} B · {Region}";
}

public sealed record MapObjectRow(string Name,
                                  string Path,
                                  ulong CodeBytes,
                                  ulong ReadOnlyBytes,
                                  ulong ReadWriteBytes,
                                  IReadOnlyList<MapSectionRow> Sections,
                                  int? ModuleId = null,
                                  string ModuleOrigin = "")
{
    /// <summary>
    /// When built by OpenAsync, sections outside RoCode, RoData and RwData are in none of the three
    /// totals, so TotalBytes can be less than the sum of all section sizes.
    /// </summary>
    public ulong TotalBytes => CodeBytes + ReadOnlyBytes + ReadWriteBytes;

    /// <summary>
    /// The id appears in brackets only when set, and the origin is appended only when non-empty;
    /// for example, name main.o, id 3, total 2048 and an empty origin give "main.o [3]   2,048 B".
    /// </summary>
    public string DisplayText =>
        $"{Name}{(ModuleId is { } id ? $" [{id}]": String.Empty)}   {TotalBytes:N0} B{(ModuleOrigin.Length == 0 ? String.Empty : " · " + ModuleOrigin)}";
}

/// <summary>
/// Read-only vendor map analysis document. It owns a bounded UTF-8 snapshot of
/// the selected file and does not retain any write access to the source path.
/// </summary>
public sealed partial class MapAnalysisVM : DocumentVM
{
    /// <summary>
    /// This 8 MiB limit applies both to the reported file length and to the bytes actually read,
    /// because the sharing mode lets other writers grow the file during the read.
    /// </summary>
    public const int MaximumFileBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The generated setter calls OnFilterTextChanged.
    /// </summary>
    [ObservableProperty] private string filterText = String.Empty;
    /// <summary>
    /// The generated setter calls OnSelectedObjectChanged, which refreshes Sections.
    /// </summary>
    [ObservableProperty] private MapObjectRow? selectedObject;

    public string SourcePath { get; }
    public IReadOnlyList<MapObjectRow> Objects { get; }
    /// <summary>
    /// FilteredObjects is replaced rather than mutated, and its change is raised by hand because it
    /// has no generated setter.
    /// </summary>
    public IReadOnlyList<MapObjectRow> FilteredObjects { get; private set; }
    /// <summary>
    /// This is empty when nothing is selected, for example when the filter matches no object.
    /// </summary>
    public IReadOnlyList<MapSectionRow> Sections => SelectedObject?.Sections ?? Array.Empty<MapSectionRow>();
    /// <summary>
    /// These totals cover all objects, not only the filtered ones.
    /// </summary>
    public ulong CodeBytes { get; }
    public ulong ReadOnlyBytes { get; }
    public ulong ReadWriteBytes { get; }
    public string Summary =>
        String.Format(CultureInfo.CurrentCulture,
                      Properties.Resource.Conn_MapSummary,
                      Objects.Count,
                      CodeBytes,
                      ReadOnlyBytes,
                      ReadWriteBytes);

    /// <summary>
    /// The constructor is private so instances come only from OpenAsync, which passes an array that
    /// is already sorted; the first base argument is the file name part of path.
    /// </summary>
    private MapAnalysisVM(string path, MapObjectRow[] objects)
        : base(System.IO.Path.GetFileName(path), path)
    {
        SourcePath = path;
        // Both lists share one array, which is the same result an empty filter gives.
        Objects = FilteredObjects = objects;
        foreach (MapObjectRow obj in objects)
        {
            CodeBytes += obj.CodeBytes;
            ReadOnlyBytes += obj.ReadOnlyBytes;
            ReadWriteBytes += obj.ReadWriteBytes;
        }
        // This selects the largest object, since the rows arrive sorted, or null when the map has
        // no objects.
        SelectedObject = objects.FirstOrDefault();
    }

    public static async Task<MapAnalysisVM> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The absolute path is what SourcePath and the document keep.
        string fullPath = System.IO.Path.GetFullPath(path);

        // The file is opened read-only with ReadWrite and Delete sharing, so other handles that
        // write to or delete the file do not prevent opening it.
        await using FileStream stream = new(fullPath,
                                            FileMode.Open,
                                            FileAccess.Read,
                                            FileShare.ReadWrite | FileShare.Delete,
                                            4096,
                                            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // This early rejection uses the reported length; the loop below still enforces the limit
        // because the file may grow while it is being read.
        if (stream.Length > MaximumFileBytes)
            throw new InvalidDataException(Properties.Resource.Conn_MapFileTooLarge);

        using MemoryStream memory = new();
        byte[] buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // The check runs before each write, so the buffered copy never passes the limit. For
            // example, with 8,388,000 bytes held, a 1,000-byte read gives 8,389,000, which is over
            // 8,388,608, and the read throws.
            if ((ulong)memory.Length + (ulong)read > MaximumFileBytes)
                throw new InvalidDataException(Properties.Resource.Conn_MapFileTooLarge);
            await memory.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        // Rewinding makes the reader start at the first buffered byte.
        memory.Position = 0;

        using StreamReader reader = new(memory, System.Text.Encoding.UTF8, true);
        string text = await reader.ReadToEndAsync(cancellationToken);
        // A cheap ordinal search for either summary header runs before the full parse, and text
        // with neither header is rejected.
        if (!text.Contains("*** MODULE SUMMARY", StringComparison.Ordinal)
            && !text.Contains("*** PLACEMENT SUMMARY", StringComparison.Ordinal))
        {
            throw new InvalidDataException(Properties.Resource.Conn_MapNoSupportedSummary);
        }

        // Parsing and row building run on the thread pool; the token reaches the parser and is
        // also checked once per object.
        MapObjectRow[] rows = await Task.Run(() =>
        {
            IarMapFile parsed = new();
            // Splitting on LF only leaves a trailing carriage return on each CRLF line passed to
            // the parser.
            parsed.ParseLines(text.Split('\n'), cancellationToken);
            return parsed.ObjectFiles
                         .Select(obj =>
                         {
                             cancellationToken.ThrowIfCancellationRequested();
                             MapSectionRow[] sections = obj.Sections
                                                            .Select(s => new MapSectionRow(s.SectionName,
                                                                                           s.RegionName ?? String.Empty,
                                                                                           s.SectionCategory,
                                                                                           s.AddressStart,
                                                                                           s.Size))
                                                            .ToArray();
                             ulong code = 0, ro = 0, rw = 0;
                             foreach (MapSectionRow section in sections)
                             {
                                 // Categories not listed add to no total.
                                 switch (section.Category)
                                 {
                                     case MemorySectionCategory.RoCode: code += section.Size; break;
                                     case MemorySectionCategory.RoData: ro += section.Size; break;
                                     case MemorySectionCategory.RwData: rw += section.Size; break;
                                 }
                             }
                             return new MapObjectRow(obj.FileName, obj.FilePath, code, ro, rw, sections, obj.ModuleId, obj.ModuleOrigin);
                         })
                         .OrderByDescending(obj => obj.TotalBytes)
                         .ThenBy(obj => obj.Name, StringComparer.OrdinalIgnoreCase)
                         .ToArray();
        }, cancellationToken);
        // This catches a cancellation that arrives after the last check inside the worker.
        cancellationToken.ThrowIfCancellationRequested();
        return new MapAnalysisVM(fullPath, rows);
    }

    /// <summary>
    /// There is nothing to release here, because OpenAsync disposes the stream, buffer and reader
    /// before returning.
    /// </summary>
    protected override void Close()
    {
    }

    /// <summary>
    /// Matching is case-insensitive on name, path or module origin, so an empty filter matches
    /// every object.
    /// </summary>
    partial void OnFilterTextChanged(string value)
    {
        // The selection is captured before FilteredObjects changes so the same row can be selected
        // again.
        MapObjectRow? previous = SelectedObject;
        FilteredObjects = Objects
                          .Where(obj => obj.Name.Contains(value, StringComparison.OrdinalIgnoreCase)
                                        || obj.Path.Contains(value, StringComparison.OrdinalIgnoreCase)
                                        || obj.ModuleOrigin.Contains(value, StringComparison.OrdinalIgnoreCase))
                          .ToArray();
        OnPropertyChanged(nameof(FilteredObjects));
        // The previous row is kept if it passed the filter, checked with record equality;
        // otherwise the first match is selected, or null if there is none.
        SelectedObject = previous is not null && FilteredObjects.Contains(previous)
            ? previous
            : FilteredObjects.FirstOrDefault();
    }

    partial void OnSelectedObjectChanged(MapObjectRow? value)
    {
        // Sections is computed from SelectedObject, so bound views learn of the change only
        // through this notification.
        OnPropertyChanged(nameof(Sections));
    }
}
