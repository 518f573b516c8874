namespace SolriRen;

/// <summary>
/// Reads CSV tables kept in the program's TMDB folder as dictionaries: the first column of each
/// row is its key, and the header row names the columns.
/// </summary>
internal static class TmdbDictCsv
{
    /// <summary>
    /// Returns the value in <paramref name="column"/> of the first row whose first cell equals
    /// <paramref name="key"/>, or null when the file, the column or the row is missing, or the
    /// value is blank.
    /// </summary>
    public static string? Get(string fileName, string? key, string column)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        var path = Path.Combine(TmdbPaths.GetTmdbFolder(), fileName);
        if (!File.Exists(path))
            return null;

        using var reader = new StreamReader(path);
        var header = reader.ReadLine();
        if (header == null)
            return null;

        var columnIndex = Array.FindIndex(
            SplitLine(header),
            name => string.Equals(name.Trim(), column, StringComparison.OrdinalIgnoreCase));
        if (columnIndex < 0)
            return null;

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var cells = SplitLine(line);
            if (cells.Length <= columnIndex || !string.Equals(cells[0].Trim(), key.Trim(), StringComparison.Ordinal))
                continue;

            var value = cells[columnIndex].Trim();
            return value.Length == 0 ? null : value;
        }

        return null;
    }

    /// <summary>
    /// Splits one CSV line on commas; a quoted cell may hold commas, and "" inside quotes is one
    /// quote.
    /// </summary>
    private static string[] SplitLine(string line)
    {
        var cells = new List<string>();
        var cell = new System.Text.StringBuilder();
        var quoted = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                    quoted = false;
                else
                    cell.Append(c);
            }
            else if (c == '"')
                quoted = true;
            else if (c == ',')
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else
                cell.Append(c);
        }

        cells.Add(cell.ToString());
        return cells.ToArray();
    }
}
