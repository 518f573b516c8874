/*
 * Identifies the titles found in one folder, first through the metadata backend and then, for
 * titles still unmatched, by comparing sorted file sizes with titles the lifecycle store already
 * holds for that folder. The known titles are read before BeginScan records the new scan. Backend
 * items and locally created items share one list, so each scanned title gets an item with its
 * folder path and folder name. Sizes serves both sides of the comparison: current files are read
 * from disk, stored titles from their fingerprint.
 */
using SolriRen.Dtos;
using SolriRen.Services;

namespace SolriRen;

/// <summary>
/// Matches the titles of one library folder: first through the backend (POST /library/match),
/// then, for titles the backend did not identify, by file size against titles identified in this
/// folder before (a renamed or moved copy keeps its sizes).
/// </summary>
public sealed class LibraryFolderMatchService
{
    /// <summary>
    /// A factory rather than a client, so each call creates its own client and disposes it in the
    /// finally block.
    /// </summary>
    private readonly Func<IMetadataApiClient> _createClient;

    internal LibraryFolderMatchService(Func<IMetadataApiClient> createClient) => _createClient = createClient;

    public static LibraryFolderMatchService CreateDefault() => new(() => new MetadataApiClient());

    /// <summary>
    /// Scans the folder, records the scan in the lifecycle store and returns one item per title.
    /// An unreachable backend leaves every title to the size match. Progress goes from 0 to 1.
    /// </summary>
    public MatchResponse MatchBySize(string folder, Action<double> progress, CancellationToken ct)
    {
        progress?.Invoke(0);
        var store = new LibraryLifecycleStore();
        // Only titles not rejected by the user and holding a usable id (a positive TMDb id, or a
        // SeriesId that parses to a positive number) can lend their identity to the size match.
        var known = store.Read(folder)
            .Where(x => !x.MatchRejectedByUser && (x.Metadata?.TmdbId > 0 || int.TryParse(x.Structure.SeriesId, out var id) && id > 0))
            .ToList();
        var scan = LibraryScanOrganizer.Build(folder, null, ct);
        store.BeginScan(folder, scan);
        progress?.Invoke(0.3);

        var request = LibraryRequestBuilder.Build(scan.AllEpisodes, scan.AllMovies);
        var items = new List<LibrarySeriesMatchItemDto>();
        var client = _createClient();
        try
        {
            items.AddRange(client.MatchLibraryAsync(request, ct).GetAwaiter().GetResult()?.Series ?? new List<LibrarySeriesMatchItemDto>());
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request, such as an HTTP timeout, is treated as an
            // unavailable backend; a requested cancellation and any other exception propagate.
            LibraryDiagnostics.Write("Folder match: backend unavailable, size match only. " + ex.Message);
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
        progress?.Invoke(0.8);

        // Series carry no year, so the lookup below matches them by type and title only, and
        // movies also by year.
        var titles = scan.Series.Select(s => (Type: "tv", s.SeriesTitle, Year: (int?)null, Files: s.Episodes.Select(e => e.FilePath).ToList()))
            .Concat(scan.AllMovies.Select(m => (Type: "movie", SeriesTitle: m.Title, m.Year, Files: new List<string> { m.FilePath })));
        foreach (var title in titles)
        {
            var item = items.FirstOrDefault(x =>
                string.Equals(x.RequestedMediaType ?? "tv", title.Type, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((x.RequestedSeriesTitle ?? "").Trim(), title.SeriesTitle, StringComparison.OrdinalIgnoreCase) &&
                (title.Type == "tv" || x.RequestedYear == title.Year));
            if (item == null)
            {
                item = new LibrarySeriesMatchItemDto { RequestedSeriesTitle = title.SeriesTitle, RequestedMediaType = title.Type, RequestedYear = title.Year };
                items.Add(item);
            }
            var dir = Path.GetDirectoryName(title.Files[0]) ?? "";
            if (string.IsNullOrWhiteSpace(item.FolderPath)) item.FolderPath = dir;
            item.RequestedFolderName ??= Path.GetFileName(dir);
            // Items the backend matched keep its identity; only unmatched titles reach the size
            // comparison.
            if (item.Matched)
                continue;
            var sizes = Sizes(title.Files);
            // Both lists are sorted, so only the same file count with the same sizes matches. For
            // example, files of 1200 and 700 bytes match a stored 700 and 1200. An empty list,
            // from no files or an unreadable one, is never compared. The first known title of the
            // same kind wins.
            var same = sizes.Count == 0 ? null : known.FirstOrDefault(k => k.Structure.IsMovie == (title.Type == "movie") && Sizes(LibraryLifecycleStore.Paths(k.Structure), k.Fingerprint).SequenceEqual(sizes));
            if (same == null)
                continue;
            item.Matched = true;
            // When there is no positive metadata id, the filter above guarantees that SeriesId
            // parses to a positive number.
            item.TmdbId = same.Metadata?.TmdbId > 0 ? same.Metadata.TmdbId : int.Parse(same.Structure.SeriesId);
            item.MatchedTitle = string.IsNullOrWhiteSpace(same.Metadata?.Title) ? same.Structure.SeriesTitle : same.Metadata!.Title;
            item.MatchSource = MatchResponse.SizeOnlyMatchSource;
        }
        progress?.Invoke(1);
        return new MatchResponse { Items = items };
    }

    /// <summary>Sorted file sizes: read from disk, or from a saved fingerprint ("path:length:ticks|…").</summary>
    private static List<long> Sizes(IEnumerable<string> paths, string? fingerprint = null)
    {
        if (fingerprint != null)
        {
            // The length is the second-to-last field, so a colon in the path does not shift it.
            // For example, "C:\a.mkv:700:5" splits into four fields, and the length is 700. When a
            // fingerprint is given, paths is ignored.
            return fingerprint.Split('|')
                .Select(part => part.Split(':'))
                .Where(bits => bits.Length >= 3 && long.TryParse(bits[bits.Length - 2], out _))
                .Select(bits => long.Parse(bits[bits.Length - 2]))
                .OrderBy(x => x)
                .ToList();
        }
        var sizes = new List<long>();
        foreach (var path in paths)
        {
            // One unreadable file empties the result, so a partial list can never match.
            try { sizes.Add(new FileInfo(path).Length); }
            catch { return new List<long>(); }
        }
        return sizes.OrderBy(x => x).ToList();
    }
}
