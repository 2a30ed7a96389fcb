/*
 * Reads a linker map's "*** MODULE SUMMARY" and "*** PLACEMENT SUMMARY" sections into ObjectFiles.
 * ParseLines clears all state, then makes two passes over the same lines. The module pass records
 * each object file with its module id and origin. The placement pass then attaches sections
 * (region, category, address, size) to files found or created through GetOrCreate. The three
 * dictionaries let both passes resolve to one shared ObjectFileInfo, so the module pass must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace PELRELOR.ViewModel.Models.MapModels
{
    public class IarMapFile : MapFile
    {
        /// <summary>
        /// Lookup tables for GetOrCreate: _indexed is keyed "moduleId:fileName", _paths holds
        /// id-less files by resolved path with '/' separators, and _names lists every file sharing
        /// a bare file name.
        /// </summary>
        private readonly Dictionary<string, ObjectFileInfo> _indexed = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ObjectFileInfo> _paths = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<ObjectFileInfo>> _names = new(StringComparer.Ordinal);
        /// <summary>
        /// Reads lines lazily and stops at the first line that trims to exactly one of the two
        /// titles.
        /// </summary>
        public override bool IsCorrectMapFile(string mapFilePath) => File.ReadLines(mapFilePath).Any(line => IsTitle(line, "MODULE SUMMARY") || IsTitle(line, "PLACEMENT SUMMARY"));

        public override void Parse(string mapFilePath) => ParseLines(File.ReadAllLines(mapFilePath));

        /// <summary>
        /// Cancellation is checked per line. A cancelled parse throws and leaves ObjectFiles partly
        /// filled.
        /// </summary>
        public void ParseLines(string[] lines, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(lines);
            cancellationToken.ThrowIfCancellationRequested();
            ObjectFiles.Clear();
            _indexed.Clear();
            _paths.Clear();
            _names.Clear();
            ParseModuleSummary(lines, cancellationToken);
            ParsePlacementSummary(lines, cancellationToken);
        }

        /// <summary>
        /// Case-insensitive substring tests in a fixed order, so the first match wins. Example: "ro
        /// code" gives RoCode, "const" gives RoData, "zero" or "rw data" gives RwData, and anything
        /// else gives Unknown.
        /// </summary>
        public MemorySectionCategory GetMemorySectionCategory(string kind)
        {
            if (kind.Contains("ro code", StringComparison.OrdinalIgnoreCase))
            {
                return MemorySectionCategory.RoCode;
            }

            if (kind.Contains("ro data", StringComparison.OrdinalIgnoreCase) ||
                kind.Contains("const", StringComparison.OrdinalIgnoreCase))
            {
                return MemorySectionCategory.RoData;
            }

            if (kind.Contains("rw data", StringComparison.OrdinalIgnoreCase) ||
                kind.Contains("zero", StringComparison.OrdinalIgnoreCase) ||
                kind.Contains("uninit", StringComparison.OrdinalIgnoreCase) ||
                kind.Contains("inited", StringComparison.OrdinalIgnoreCase))
            {
                return MemorySectionCategory.RwData;
            }

            return MemorySectionCategory.Unknown;
        }

        /// <summary>
        /// Line-by-line state machine. Any "*** " line ends the summary. A context line "origin:
        /// [n]" sets the origin and id for the object lines that follow, and a "[n]" on an object
        /// line overrides that id.
        /// </summary>
        private void ParseModuleSummary(string[] lines, CancellationToken token)
        {
            var inSummary = false;
            var origin = string.Empty;
            int? moduleId = null;

            foreach (var line in lines)
            {
                token.ThrowIfCancellationRequested();
                // Checked before IsSectionTitle, because the title itself starts with "*** " and
                // would otherwise end the summary.
                if (IsTitle(line, "MODULE SUMMARY"))
                {
                    inSummary = true;
                    origin = string.Empty;
                    moduleId = null;
                    continue;
                }

                if (IsSectionTitle(line))
                {
                    inSummary = false;
                    continue;
                }

                if (!inSummary)
                {
                    continue;
                }

                var text = line.Trim();
                if (TryModuleContext(text, out var current, out var id))
                {
                    origin = current;
                    moduleId = id;
                    continue;
                }

                var tokens = Tokenize(text);
                if (tokens.Length == 0)
                {
                    continue;
                }

                // Only a first token ending in ".o", or with "(" or "[" after its last ".o", is
                // taken as an object file.
                var path = ExtractObjectPath(tokens[0]);
                if (path is not null)
                {
                    GetOrCreate(path, ReadModuleId(tokens, 0) ?? moduleId, origin, true);
                }
            }
        }

        /// <summary>
        /// Quoted lines followed by a colon set the region for later rows. A section row is laid
        /// out as name, kind words, hex address, hex size, then the object token.
        /// </summary>
        private void ParsePlacementSummary(string[] lines, CancellationToken token)
        {
            var inSummary = false;
            var currentRegion = string.Empty;
            foreach (var line in lines)
            {
                token.ThrowIfCancellationRequested();
                if (IsTitle(line, "PLACEMENT SUMMARY"))
                {
                    inSummary = true;
                    currentRegion = string.Empty;
                    continue;
                }

                if (IsSectionTitle(line))
                {
                    inSummary = false;
                    continue;
                }

                if (!inSummary)
                {
                    continue;
                }

                var text = line.Trim();
                if (text.StartsWith('"'))
                {
                    var close = text.IndexOf('"', 1);
                    // close > 1 rejects an empty quoted name, and the colon must come after the
                    // closing quote.
                    if (close > 1 && text[(close + 1)..].Contains(':'))
                    {
                        currentRegion = text[1..close];
                    }

                    continue;
                }

                var tokens = Tokenize(text);
                // At least name, one kind word, address, size and object are needed.
                if (tokens.Length < 5)
                {
                    continue;
                }

                // The search starts at 1 because token 0 is the section name, so the first "0x"
                // token marks the address.
                var first = -1;
                for (var i = 1; i < tokens.Length; i++)
                {
                    if (tokens[i].StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        first = i;
                        break;
                    }
                }

                // Example: [".text","ro","code","0x0800'0100","0x40","main.o","[1]"] gives first
                // 3, kind "ro code", address 0x08000100, size 0x40, object main.o, and module 1.
                if (first < 2 || first + 2 >= tokens.Length || !TryHex(tokens[first], out var address) ||
                    !TryHex(tokens[first + 1], out var size))
                {
                    continue;
                }

                var path = ExtractObjectPath(tokens[first + 2]);
                if (path is null)
                {
                    continue;
                }

                // Placement rows carry no origin, so matching relies on the module id or the bare
                // file name.
                var file = GetOrCreate(path, ReadModuleId(tokens, first + 2), string.Empty, false);
                var kind = string.Join(" ", tokens.Skip(1).Take(first - 1));
                file.Sections.Add(new SectionInfo
                {
                    SectionName = tokens[0],
                    RegionName = currentRegion,
                    SectionCategory = GetMemorySectionCategory(kind),
                    AddressStart = address,
                    Size = size
                });
            }
        }

        /// <summary>
        /// Lookup order: the exact "id:fileName" key first. If exactly one file has this name, an
        /// id-less file adopts the id from a placement row, or a bare id-less name reuses it. Next
        /// comes an id-less match by resolved path. Failing all of these, a new entry is created
        /// and registered.
        /// </summary>
        private ObjectFileInfo GetOrCreate(string path, int? moduleId, string origin, bool fromModule)
        {
            var fileName = GetPortableFileName(path);
            // The empty string is never used as a key, since _indexed is only touched when
            // moduleId is set.
            var id = moduleId is { } value ? $"{value}:{fileName}" : string.Empty;
            if (moduleId is not null && _indexed.TryGetValue(id, out var known))
            {
                return known;
            }

            if (_names.TryGetValue(fileName, out var candidates) && candidates.Count == 1)
            {
                var candidate = candidates[0];
                if (moduleId is not null && candidate.ModuleId is null && !fromModule)
                {
                    candidate.ModuleId = moduleId;
                    if (origin.Length > 0)
                    {
                        candidate.ModuleOrigin = origin;
                        candidate.FilePath = ResolveObjectPath(origin, path);
                    }

                    _indexed[id] = candidate;
                    return candidate;
                }

                if (moduleId is null && !fromModule && !HasDirectory(path))
                {
                    return candidate;
                }
            }

            var resolved = ResolveObjectPath(origin, path);
            // Normalizing backslashes lets "a\b.o" and "a/b.o" share one entry.
            var key = resolved.Replace('\\', '/');
            if (moduleId is null && _paths.TryGetValue(key, out var existing))
            {
                return existing;
            }

            var result = new ObjectFileInfo { FileName = fileName, FilePath = resolved, ModuleId = moduleId, ModuleOrigin = origin };
            ObjectFiles.Add(result);
            if (!_names.TryGetValue(fileName, out candidates))
            {
                _names[fileName] = candidates = [];
            }

            candidates.Add(result);
            if (moduleId is not null)
            {
                _indexed[id] = result;
            }
            else
            {
                _paths.TryAdd(key, result);
            }

            return result;
        }

        /// <summary>
        /// Examples: origin "lib.a" with "x.o" gives "lib.a(x.o)"; origin "C:\obj\" with "x.o"
        /// gives "C:\obj\x.o". A path that already has a directory is returned unchanged.
        /// </summary>
        private static string ResolveObjectPath(string origin, string path)
        {
            if (origin.Length == 0 || HasDirectory(path) || origin.StartsWith("command line", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            if (origin.EndsWith(".a", StringComparison.OrdinalIgnoreCase))
            {
                return origin + "(" + path + ")";
            }

            var separator = origin.Contains('\\') ? '\\' : '/';
            return $"{origin.TrimEnd('/', '\\')}{separator}{path}";
        }

        private static bool HasDirectory(string path) => path.IndexOfAny(['/', '\\']) >= 0;
        /// <summary>
        /// Cuts after the last '/' or '\', so "a/b\c.o" gives "c.o".
        /// </summary>
        private static string GetPortableFileName(string path) => path[(Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) + 1)..];
        /// <summary>
        /// Example: "foo.o(bar)" gives "foo.o", while "foo.obj" gives null because 'b' follows
        /// ".o".
        /// </summary>
        private static string? ExtractObjectPath(string token)
        {
            var end = token.LastIndexOf(".o", StringComparison.OrdinalIgnoreCase);
            return end < 0 || end + 2 != token.Length && token[end + 2] is not ('(' or '[') ? null : token[..(end + 2)];
        }
        /// <summary>
        /// Returns the first token ending in "[digits]". At least one digit is required, and
        /// NumberStyles.None rejects signs and spaces. Example: "x.o[12]" gives 12.
        /// </summary>
        private static int? ReadModuleId(string[] tokens, int first = 1)
        {
            for (var i = first; i < tokens.Length; i++)
            {
                var text = tokens[i].AsSpan();
                var bracket = text.LastIndexOf('[');
                if (bracket < 0 || text.Length - bracket < 3 || text[^1] != ']'||
                    !int.TryParse(text[(bracket + 1)..^1], NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                {
                    continue;
                }

                return id;
            }

            return null;
        }

        /// <summary>
        /// The line must end in "[n]", with a colon right before the bracket. Example: "\"C:\obj\":
        /// [3]" gives origin C:\obj and id 3. An empty origin fails.
        /// </summary>
        private static bool TryModuleContext(string line, out string origin, out int moduleId)
        {
            origin = string.Empty;
            moduleId = 0;
            var end = line.LastIndexOf('[');
            if (end < 0 || !line.EndsWith(']') || !int.TryParse(line.AsSpan(end + 1, line.Length - end - 2), NumberStyles.None, CultureInfo.InvariantCulture, out moduleId))
            {
                return false;
            }

            var prefix = line[..end].TrimEnd();
            if (!prefix.EndsWith(':'))
            {
                return false;
            }

            var value = prefix[..^1];
            origin = value.Trim().Trim('"');
            return origin.Length > 0;
        }
        /// <summary>
        /// Apostrophe digit separators are removed first. Values above uint.MaxValue fail the
        /// parse.
        /// </summary>
        private static bool TryHex(string text, out uint value)
        {
            value = 0;
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                   uint.TryParse(text[2..].Replace("'", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The whole trimmed line must equal "*** " plus the title, case-sensitively.
        /// </summary>
        private static bool IsTitle(string line, string title) => line.Trim().Equals("*** " + title, StringComparison.Ordinal);
        private static bool IsSectionTitle(string line) => line.TrimStart().StartsWith("*** ", StringComparison.Ordinal);

        /// <summary>
        /// Splits on whitespace outside double quotes and drops the quote marks, so "\"my
        /// dir/a.o\"" becomes one token. An unclosed quote joins the rest of the line, and a blank
        /// line gives an empty array.
        /// </summary>
        private static string[] Tokenize(string line)
        {
            var tokens = new List<string>();
            var current = new System.Text.StringBuilder();
            var quoted = false;
            foreach (var c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (current.Length > 0)
                    {
                        tokens.Add(current.ToString());
                        current.Clear();
                    }
                }
                else
                {
                    current.Append(c);
                }
            }

            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
            }

            return tokens.ToArray();
        }
    }
}
