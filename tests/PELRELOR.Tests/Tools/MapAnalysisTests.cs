using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Models.MapModels;

namespace PELRELOR.Tests.Tools;

/// <summary>
/// IAR map analysis: a linker map in ILINK's text layout opened as File ▸ Open ▸ IAR map
/// file opens it.
/// </summary>
public sealed class MapAnalysisTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelrelor-map-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A map holding the placement, module and entry summaries. Module [1] is a folder of objects
    /// and [2] a library archive.
    /// </summary>
    private const string Map = """
        ###############################################################################
        #
        # IAR ELF Linker V9.30.1.335/W64 for ARM                  02/Jan/2024  10:00:00
        #
        ###############################################################################

        *******************************************************************************
        *** PLACEMENT SUMMARY
        ***

        "A0":  place at address 0x800'0000 { ro section .intvec };
        "P1":  place in [from 0x800'0000 to 0x80f'ffff] { ro };
        "P2":  place in [from 0x2000'0000 to 0x2001'ffff] { rw };

          Section            Kind         Address    Size  Object
          -------            ----         -------    ----  ------
        "A0":                                        0x40
          .intvec            ro code   0x800'0000    0x40  startup.o [1]
                                     - 0x800'0040    0x40

        "P1":                                       0x1c4
          .text              ro code   0x800'0040   0x120  main.o [1]
          .text              ro code   0x800'0160    0x80  uart.o [1]
          .rodata            const     0x800'01e0    0x24  main.o [1]
          .text              ro code   0x800'0204    0x20  memcpy.o [2]
                                     - 0x800'0224   0x1e4

        "P2":                                        0x30
          .bss               zero     0x2000'0000    0x20  uart.o [1]
          .data              inited   0x2000'0020    0x10  main.o [1]
                                    - 0x2000'0030    0x30

        *******************************************************************************
        *** MODULE SUMMARY
        ***

            Module          ro code  ro data  rw data
            ------          -------  -------  -------
        command line/config:
            -------------------------------------------
            Total:

        C:\proj\Debug\Obj: [1]
            main.o              288       36       16
            startup.o            64
            uart.o              128                32
            -------------------------------------------
            Total:              480       36       48

        dl7M_tln.a: [2]
            memcpy.o             32
            -------------------------------------------
            Total:               32

        *******************************************************************************
        *** ENTRY LIST
        ***

        Entry                       Address  Size  Type      Object
        -----                       -------  ----  ----      ------
        main                    0x800'0041  0x54  Code  Gb  main.o [1]
        """;

    [Fact]
    public async Task MapGivesObjectsWithTheirSections()
    {
        // ILINK on Windows writes CRLF lines.
        var path = Path.Combine(_dir, "app.map");
        await File.WriteAllTextAsync(path, Map.ReplaceLineEndings("\r\n"), TestContext.Current.CancellationToken);

        var map = await MapAnalysisVM.OpenAsync(path, TestContext.Current.CancellationToken);

        // The expected order follows code bytes, largest first: 288, 128, 64, then 32.
        Assert.Equal(["main.o", "uart.o", "startup.o", "memcpy.o"], map.Objects.Select(o => o.Name));
        // Code bytes 512 is the two module totals, 480 + 32; the read-only and read-write bytes
        // come from [1] alone.
        Assert.Equal((512UL, 36UL, 48UL), (map.CodeBytes, map.ReadOnlyBytes, map.ReadWriteBytes));
        var main = map.Objects[0];
        // An object in a folder module has the folder joined with its name as its path.
        Assert.Equal((@"C:\proj\Debug\Obj\main.o", 1, 288UL, 36UL, 16UL), (main.Path, main.ModuleId, main.CodeBytes, main.ReadOnlyBytes, main.ReadWriteBytes));
        // The first object is selected as soon as the map opens.
        Assert.Same(main, map.SelectedObject);
        // These are main.o's sections only: .text 0x120 = 288, .rodata 0x24 = 36 and .data 0x10 =
        // 16, matching its module row.
        Assert.Equal<MapSectionRow>(
            [new(".text", "P1", MemorySectionCategory.RoCode, 0x0800_0040, 0x120),
             new(".rodata", "P1", MemorySectionCategory.RoData, 0x0800_01E0, 0x24),
             new(".data", "P2", MemorySectionCategory.RwData, 0x2000_0020, 0x10)],
            map.Sections);

        // The filter matches the archive name, not just object names.
        map.FilterText = "dl7M";
        var memcpy = Assert.Single(map.FilteredObjects);
        // An archive member's path is written as archive(object).
        Assert.Equal(("dl7M_tln.a(memcpy.o)", 2), (memcpy.Path, memcpy.ModuleId));
        // After filtering, the sections shown are those of memcpy.o, which has only .text.
        Assert.Equal(".text", Assert.Single(map.Sections).Name);
    }

    [Fact]
    public async Task FileWithoutSummaryIsRefused()
    {
        var path = Path.Combine(_dir, "other.map");
        // Text with none of the summary headers the parser looks for.
        await File.WriteAllTextAsync(path, "Archive member included to satisfy reference by file (symbol)\n", TestContext.Current.CancellationToken);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => MapAnalysisVM.OpenAsync(path, TestContext.Current.CancellationToken));
        Assert.Equal("The map file has no supported summary.", error.Message);
    }
}
