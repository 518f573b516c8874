/*
 * Holds the cues of one SRT file in a form suited to line-by-line translation. Each cue keeps its
 * trimmed index and timing lines verbatim, and its text is flattened into one line.
 * ToTranslationInput emits one line per cue, SplitTranslatedLines turns the translator's output
 * back into lines, and WriteTranslated pairs them with the cues by position, so the cue count must
 * survive the round trip.
 */
using System.Linq;
using System.Text;

namespace SolriRen.Services.AiSubtitles;

internal sealed record SrtTranslationCue(string IndexLine, string TimingLine, string Text);

internal sealed class SrtTranslationDocument
{
    public IReadOnlyList<SrtTranslationCue> Cues { get; }

    private SrtTranslationDocument(IReadOnlyList<SrtTranslationCue> cues)
    {
        Cues = cues;
    }

    /// <summary>
    /// Throws on a missing file, on empty content, or when no block has both a timing line and
    /// text. Blocks without a timing line or without text are skipped, not reported.
    /// </summary>
    public static SrtTranslationDocument Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("SRT file was not found.", path);

        var content = File.ReadAllText(path, Encoding.UTF8)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Trim();
        if (content.Length == 0)
            throw new InvalidDataException("SRT file is empty.");

        var blocks = content.Split("\n\n", StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        var cues = new List<SrtTranslationCue>(blocks.Length);
        foreach (var block in blocks)
        {
            var lines = block.Split('\n');
            var timingIndex = Array.FindIndex(lines, line => line.Contains(" --> ", StringComparison.Ordinal));
            if (timingIndex < 0)
                continue;

            // Uses the line just above the timing line when it is not blank. Otherwise a number is
            // generated, so a block that starts with its timing line after three kept cues gets
            // "4".
            var indexLine = timingIndex > 0 && !string.IsNullOrWhiteSpace(lines[timingIndex - 1])
                ? lines[timingIndex - 1].Trim()
                : (cues.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var timingLine = lines[timingIndex].Trim();
            // Joining with spaces keeps each cue on one line: "Hello\nthere" becomes "Hello
            // there". The original line breaks inside a cue are therefore not written back.
            var text = string.Join(" ", lines.Skip(timingIndex + 1).Select(line => line.Trim())).Trim();
            if (text.Length == 0)
                continue;

            cues.Add(new SrtTranslationCue(indexLine, timingLine, text));
        }

        if (cues.Count == 0)
            throw new InvalidDataException("SRT file contains no translatable cues.");
        return new SrtTranslationDocument(cues);
    }

    public string ToTranslationInput() => string.Join('\n', Cues.Select(cue => cue.Text)) + "\n";

    /// <summary>
    /// A count mismatch throws before any directory or file is created. A blank translation falls
    /// back to the cue's source text. Unlike the chunk writer, this writes straight to the
    /// destination path.
    /// </summary>
    public void WriteTranslated(string path, IReadOnlyList<string> translations)
    {
        if (translations.Count != Cues.Count)
            throw new InvalidDataException($"Translation cue count mismatch. Expected {Cues.Count}, got {translations.Count}.");

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        for (var i = 0; i < Cues.Count; i++)
        {
            var cue = Cues[i];
            var translated = translations[i].Trim();
            if (translated.Length == 0)
                translated = cue.Text;
            writer.WriteLine(cue.IndexLine);
            writer.WriteLine(cue.TimingLine);
            writer.WriteLine(translated);
            writer.WriteLine();
        }
    }

    public static IReadOnlyList<string> SplitTranslatedLines(string text)
    {
        // A blank line is a cue translated to nothing and is kept; only the break after the last
        // line is dropped.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(line => line.Trim()).ToList();
        // Split always returns at least one element, so indexing with ^1 is valid even for empty
        // text, which ends up as an empty list. For example, "Hola\n\nAdiós\n" becomes ["Hola",
        // "", "Adiós"].
        if (lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        return lines;
    }
}
