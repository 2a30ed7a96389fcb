/*
 * Finds literal or regular-expression matches in a captured string. It starts at a given offset
 * and returns at most count hits, each with a one-based line and column and a short preview.
 * Literal queries are escaped into a pattern, so both modes share one Regex loop. Each match
 * attempt is capped at 150 ms and the whole loop at 300 ms.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using PELRELOR.Contracts.Control;

namespace PELRELOR.ViewModel.Control;

/// <summary>Bounded immutable snapshot result whose match items are shallow-immutable.</summary>
public sealed record PelrelorSnapshotSearchResult(IReadOnlyList<SerialSearchMatch> Matches, bool HasMore);

/// <summary>Simple and regular search over an already-captured immutable text snapshot.</summary>
public static class PelrelorSnapshotSearch
{
	private const int MaximumSnapshotCharacters = 200_000;
	private const int RegexTimeoutMilliseconds = 150;
	private const int SearchTimeoutMilliseconds = 300;
	private const int PreviewContextCharacters = 30;
	private const int PreviewMatchCharacters = 120;

	/// <summary>Searches an already captured immutable text snapshot.</summary>
	public static PelrelorSnapshotSearchResult Find(
		string text,
		string query,
		bool caseSensitive = false,
		bool useRegex = false,
		int startOffset = 0,
		int count = 50,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (string.IsNullOrEmpty(query) || query.Length > 4096) throw new ArgumentException("Search query must be 1-4096 characters.");
		if (startOffset < 0 || startOffset > text.Length || count is < 1 or > 200)
			throw new ArgumentOutOfRangeException(nameof(startOffset), "Offset must be inside the snapshot and count must be 1-200.");
		if (text.Length > MaximumSnapshotCharacters) throw new InvalidOperationException("Snapshot character limit exceeded.");
		cancellationToken.ThrowIfCancellationRequested();
		var pattern = useRegex ? query : Regex.Escape(query);
		var options = RegexOptions.CultureInvariant | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
		var regex = new Regex(pattern, options, TimeSpan.FromMilliseconds(RegexTimeoutMilliseconds));
		var matches = new List<SerialSearchMatch>();
		var hasMore = false;
		var timer = Stopwatch.StartNew();
		var searchStart = startOffset;
		var lineStart = 0;
		var line = 1;
		var lineStartIndex = 0;
		while (searchStart <= text.Length)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Going over the overall budget is reported as a regex timeout, just as a single slow
			// match would be.
			if (timer.Elapsed > TimeSpan.FromMilliseconds(SearchTimeoutMilliseconds)) throw new RegexMatchTimeoutException(text, pattern, TimeSpan.FromMilliseconds(SearchTimeoutMilliseconds));
			var result = regex.Match(text, searchStart);
			if (!result.Success) break;
			// One match beyond count is looked for before stopping, so hasMore is true only when
			// another match really exists.
			if (matches.Count == count) { hasMore = true; break; }
			// Line counting scans from the start of the text, not from startOffset, so later pages
			// still get true line numbers. A CR counts as a break only when no LF follows it.
			while (lineStart < result.Index)
			{
				var value = text[lineStart++];
				if (value == '\n' || (value == '\r' && (lineStart == text.Length || text[lineStart] != '\n'))) { line++; lineStartIndex = lineStart; }
			}
			var before = Math.Max(0, result.Index - PreviewContextCharacters);
			// A 5-character match at index 10 in a 100-character text gives a preview of
			// text[0..45].
			var after = Math.Min(text.Length, result.Index + Math.Min(result.Length, PreviewMatchCharacters) + PreviewContextCharacters);
			matches.Add(new SerialSearchMatch(result.Index, result.Length, line, result.Index - lineStartIndex + 1, text[before..after]));
			// An empty match moves the search on by one character, and an empty match at the very
			// end ends the loop.
			if (result.Length == 0 && result.Index == text.Length) break;
			searchStart = result.Index + Math.Max(1, result.Length);
		}
		return new PelrelorSnapshotSearchResult(matches.ToArray(), hasMore);
	}
}
