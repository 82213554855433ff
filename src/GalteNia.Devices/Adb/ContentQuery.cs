using System.Text.RegularExpressions;

namespace GalteNia.Devices.Adb;

/// <summary>
/// Parsing <c>content query</c> output. The framework tool prints one <c>Row: n col=value, col=value</c>
/// line per row; the exact columns asked for bound where each next column starts, which is the one way to
/// take a field apiece when a value can itself contain a separator (a title, a filename, a filepath).
/// </summary>
public static partial class ContentQuery
{
    /// <summary>
    /// Multiline makes ^ match at each line start, and the match takes in the trailing space, so
    /// the row text begins right after it.
    /// </summary>
    [GeneratedRegex(@"^Row: \d+ ", RegexOptions.Multiline)]
    private static partial Regex RowStart();

    /// <summary>
    /// The error line the device printed when a query fails, trimmed, so callers can report what happened
    /// instead of an empty table. An <c>Error while accessing provider</c> message counts wherever it
    /// appears; a <c>java.lang.</c> exception counts only when no row was printed. Returns null when the
    /// query did not fail.
    /// </summary>
    public static string? Error(string output)
    {
        // A row value such as a title or path could itself contain "java.lang.", so that text
        // counts as a failure only when no row was printed.
        if (output.Contains("Error while accessing provider", StringComparison.Ordinal)
            || (output.Contains("java.lang.", StringComparison.Ordinal) && !RowStart().IsMatch(output)))
            return output.Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("java.lang.", StringComparison.Ordinal) || l.StartsWith("Error", StringComparison.Ordinal))
                ?? "the phone refused the query";
        return null;
    }

    /// <summary>
    /// Parses the rows the tool printed into one value map per row, matching the exact columns asked for
    /// (see the class remarks); a NULL value is stored as null. A row whose columns do not line up is skipped.
    /// </summary>
    public static List<Dictionary<string, string?>> Parse(string output, IReadOnlyList<string> columns)
    {
        var rows = new List<Dictionary<string, string?>>();
        // With no columns there is nothing to anchor on, so no rows are returned at all.
        if (columns.Count == 0) return rows;
        var matches = RowStart().Matches(output);
        for (var r = 0; r < matches.Count; r++)
        {
            var start = matches[r].Index + matches[r].Length;
            // A row runs up to the next row start, so a value that holds a line break stays in its
            // own row.
            var end = r + 1 < matches.Count ? matches[r + 1].Index : output.Length;
            var line = output[start..end];
            // Rows may end in CRLF or a bare line feed.
            if (line.EndsWith("\r\n", StringComparison.Ordinal)) line = line[..^2];
            else if (line.EndsWith('\n')) line = line[..^1];
            // A file name or path can contain ", " or "=" — anchor each separator
            // on the exact columns asked for so nothing inside one value is mistaken for the next column.
            var row = new Dictionary<string, string?>(StringComparer.Ordinal);
            var c = 0;
            var ok = true;
            // With columns [_id, title], the row "_id=5, title=a, b=c" gives _id "5" and title "a,
            // b=c".
            for (var i = 0; i < columns.Count; i++)
            {
                var expected = columns[i] + "=";
                // Each column must start exactly at c; a missing or renamed column drops the whole
                // row.
                if (string.CompareOrdinal(line, c, expected, 0, expected.Length) != 0)
                {
                    ok = false;
                    break;
                }
                var valueStart = c + expected.Length;
                int next;
                if (i + 1 < columns.Count)
                {
                    next = line.IndexOf(", " + columns[i + 1] + "=", valueStart, StringComparison.Ordinal);
                    if (next < 0) { ok = false; break; }
                    // Skips the ", " so that c lands on the next column's name.
                    c = next + 2;
                }
                else next = line.Length;
                var value = line[valueStart..next];
                row[columns[i]] = value == "NULL" ? null : value;
            }
            if (ok) rows.Add(row);
        }
        return rows;
    }
}
