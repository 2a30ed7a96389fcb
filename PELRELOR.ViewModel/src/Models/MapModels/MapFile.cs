/*
 * Data model shared by map parsers. A MapFile subclass tests a file and fills ObjectFiles. Each
 * ObjectFileInfo holds its placed SectionInfo entries and derives a per-category start address and
 * total size from them, on every read. Only the RoCode, RoData and RwData categories are
 * summarized, so Unknown sections are stored but appear in no total.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Lantevel;

namespace PELRELOR.ViewModel.Models.MapModels
{
    public abstract class MapFile
    {
        public string CompilerName { get; set; } = string.Empty;
        public string IDEName { get; set; } = string.Empty;
        /// <summary>
        /// Subclasses fill this list from Parse; the list is replaced or cleared by the parser, not
        /// by this base.
        /// </summary>
        public List<ObjectFileInfo> ObjectFiles { get; set; } = new();
        public abstract bool IsCorrectMapFile(string mapFilePath);
        public abstract void Parse(string mapFilePath); 
    }

    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class SectionInfo
    {
        public string SectionName { get; set; } = string.Empty;
        public string RegionName { get; set; } = string.Empty;
        public MemorySectionCategory SectionCategory { get; set; } = MemorySectionCategory.Unknown;
        public uint AddressStart { get; set; }
        public uint Size { get; set; }

        private string DebuggerDisplay =>
            $"{SectionName} | {RegionName} | " +
            $"Addr=0x{AddressStart:X} | Size=0x{Size:X} | Kind={SectionCategory}";
    }

    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class ObjectFileInfo
    {
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        /// <summary>
        /// Null when the map gave no module number for this file.
        /// </summary>
        public int? ModuleId { get; set; }
        public string ModuleOrigin { get; set; } = string.Empty;
        public List<SectionInfo> Sections { get; set; } = new();

        public string RoCodeStartAddress => GetStartAddressHexString(MemorySectionCategory.RoCode);
        public string RoDataStartAddress => GetStartAddressHexString(MemorySectionCategory.RoData);
        public string RwDataStartAddress => GetStartAddressHexString(MemorySectionCategory.RwData);

        public uint RoCodeSize => GetTotalSize(MemorySectionCategory.RoCode);
        public uint RoDataSize => GetTotalSize(MemorySectionCategory.RoData);
        public uint RwDataSize => GetTotalSize(MemorySectionCategory.RwData);

        private string DebuggerDisplay =>
            $"{FileName} | Path={FilePath} | Sections={Sections.Count}";

        /// <summary>
        /// Uses the lowest AddressStart among sections of the category, formatted by
        /// ToPrefixedHexString, or "-" when there are none. Example: RoCode sections at 0x100 and
        /// 0x80 use 0x80.
        /// </summary>
        private string GetStartAddressHexString(MemorySectionCategory category)
        {
            if (Sections.Count == 0) return "-";

            var filtered = Sections.Where(s => s.SectionCategory == category);
            if (!filtered.Any()) return "-";

            return filtered.Min(sec => sec.AddressStart).ToPrefixedHexString();
        }

        /// <summary>
        /// Adds the sizes of the category's sections, or returns 0 when there are none. Example:
        /// sizes 0x20 and 0x10 give 0x30. The sum is taken in a wider integer type and cast back to
        /// uint.
        /// </summary>
        private uint GetTotalSize(MemorySectionCategory category)
        {
            if (Sections.Count == 0) return 0;

            var filtered = Sections.Where(s => s.SectionCategory == category);
            if (!filtered.Any()) return 0;

            return (uint)filtered.Sum(sec => sec.Size);
        }
    }
}
