/*
 * Moves per-chunk SRT files onto the full media timeline and merges chunk files into one SRT. Both
 * operations parse with ReadCues, which keeps only blocks that have a parseable timing line and
 * non-empty text. Both write with WriteCues, which renumbers the cues from 1 and replaces the
 * destination through a temporary file. Stitch orders chunks by start, skips missing files, drops
 * exact duplicates and sorts the merged cues before writing.
 */
using System.Linq;
using System.Text;

namespace SolriRen.Services.AiSubtitles;

internal static class SrtChunkStitcher
{
    /// <summary>
    /// Adds the chunk offset to both ends of every cue: with a start of 00:05:00, "00:00:01,500
    /// --&gt; 00:00:03,000" becomes "00:05:01,500 --&gt; 00:05:03,000". All cues are read before
    /// writing begins, so the source and destination may be the same path.
    /// </summary>
    public static void OffsetChunkToMediaTimeline(string sourceSrtPath, string destinationSrtPath, TimeSpan chunkStart)
    {
        if (!File.Exists(sourceSrtPath))
            throw new FileNotFoundException("SRT chunk was not found.", sourceSrtPath);
        // A zero offset is allowed and simply rewrites the cues with fresh numbering.
        if (chunkStart < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(chunkStart));

        var cues = ReadCues(sourceSrtPath);
        WriteCues(destinationSrtPath, cues.Select(cue => cue with
        {
            Start = cue.Start + chunkStart,
            End = cue.End + chunkStart
        }));
    }

    public static void Stitch(IEnumerable<AiSubtitleStitchInput> chunks, string destinationSrtPath)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        var all = new List<SrtCue>();
        foreach (var item in chunks.OrderBy(item => item.Chunk.Start))
        {
            // A chunk with no subtitle file is skipped silently, so one empty chunk does not stop
            // the merge.
            if (!File.Exists(item.SubtitlePath))
                continue;
            foreach (var cue in ReadCues(item.SubtitlePath))
            {
                // Only a cue identical in start, end and text to a kept cue is dropped; near
                // duplicates are all kept.
                if (all.Any(kept => kept.Start == cue.Start && kept.End == cue.End &&
                    string.Equals(kept.Text, cue.Text, StringComparison.Ordinal)))
                    continue;

                // Each incoming cue is compared against every kept cue, so the cost grows with the
                // square of the cue count.
                all.Add(cue);
            }
        }

        // OrderBy is a stable sort, so cues with equal starts keep chunk order and then their
        // order within the file.
        WriteCues(destinationSrtPath, all.OrderBy(cue => cue.Start));
    }

    private sealed record SrtCue(TimeSpan Start, TimeSpan End, string Text);

    /// <summary>
    /// The timing line may sit anywhere in a block: lines before it, such as the index, are
    /// discarded, and the lines after it keep their line breaks. An empty file returns no cues
    /// instead of throwing.
    /// </summary>
    private static IReadOnlyList<SrtCue> ReadCues(string path)
    {
        var content = File.ReadAllText(path, Encoding.UTF8)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Trim();
        if (content.Length == 0)
            return Array.Empty<SrtCue>();

        var cues = new List<SrtCue>();
        foreach (var block in content.Split("\n\n", StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0))
        {
            var lines = block.Split('\n');
            var timingIndex = Array.FindIndex(lines, line => line.Contains(" --> ", StringComparison.Ordinal));
            if (timingIndex < 0)
                continue;

            // A timing line with trailing text after the end time, or with two arrows, fails here,
            // and the whole block is skipped.
            var timing = lines[timingIndex].Split(" --> ", StringSplitOptions.None).Select(part => part.Trim()).ToArray();
            if (timing.Length != 2 || !TryParseTimestamp(timing[0], out var start) || !TryParseTimestamp(timing[1], out var end))
                continue;

            var text = string.Join("\n", lines.Skip(timingIndex + 1)).Trim();
            if (text.Length == 0)
                continue;

            cues.Add(new SrtCue(start, end, text));
        }

        return cues;
    }

    /// <summary>
    /// The cues are written to a uniquely named temporary file with a UTF-8 byte order mark, and
    /// the destination is replaced only after the writer closes. The finally block removes the
    /// temporary file if the move did not happen.
    /// </summary>
    private static void WriteCues(string destinationSrtPath, IEnumerable<SrtCue> cues)
    {
        var directory = Path.GetDirectoryName(destinationSrtPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var tempPath = destinationSrtPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var writer = new StreamWriter(tempPath, false, new UTF8Encoding(true)))
            {
                var index = 1;
                foreach (var cue in cues)
                {
                    writer.WriteLine(index.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine(FormatTimestamp(cue.Start) + " --> " + FormatTimestamp(cue.End));
                    writer.WriteLine(cue.Text);
                    writer.WriteLine();
                    index++;
                }
            }

            // The using block must have closed the writer before this move, because the temporary
            // file cannot be moved while it is still open.
            File.Move(tempPath, destinationSrtPath, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// The comma is swapped for a dot so that "01:02:03,456" matches the exact pattern and parses
    /// as 01:02:03.456. Any value that does not fit the pattern is rejected.
    /// </summary>
    private static bool TryParseTimestamp(string value, out TimeSpan result)
    {
        result = default;
        return TimeSpan.TryParseExact(
            value.Trim().Replace(',', '.'),
            @"hh\:mm\:ss\.fff",
            System.Globalization.CultureInfo.InvariantCulture,
            out result);
    }

    /// <summary>
    /// Negative spans are clamped to zero. Hours come from TotalHours, so they do not wrap at a
    /// day: 1 day, 1 h, 2 min and 3.4 s prints as "25:02:03,400".
    /// </summary>
    private static string FormatTimestamp(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
            value = TimeSpan.Zero;
        var totalHours = (long)value.TotalHours;
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0:00}:{1:00}:{2:00},{3:000}",
            totalHours,
            value.Minutes,
            value.Seconds,
            value.Milliseconds);
    }
}

/// <summary>
/// Stitch orders its inputs by Chunk.Start.
/// </summary>
internal sealed record AiSubtitleStitchInput(AiSubtitleChunk Chunk, string SubtitlePath);
