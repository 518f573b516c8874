// stubs/backend — stand-in for the program's backend: POST /library/match. Matches each requested
// series or movie (title, folder name, year, season/episode) against the catalogue, one answer per
// requested title in the request's order: matched when exactly one title fits, candidates when
// several do, matched: false when none does.
namespace SolriRen.Backend;

public sealed class MatchRequestItem
{
    public string? MediaType { get; set; }
    public string? SeriesTitle { get; set; }
    public string? FolderName { get; set; }
    public int? Year { get; set; }
    public int Season { get; set; }
    public int Episode { get; set; }
    public string? FileName { get; set; }
}

public sealed class MatchRequest
{
    public List<MatchRequestItem> Items { get; set; } = new();
}

internal static class LibraryMatcher
{
    public static object Match(Catalogue catalogue, MatchRequest request)
    {
        // The client sends one item per episode file: items of one title are answered together.
        var groups = request.Items
            .Where(i => i is not null)
            .GroupBy(i => string.Join("\n", Type(i.MediaType), i.SeriesTitle, i.FolderName, i.Year))
            .Select(g => MatchOne(catalogue, g.ToList()))
            .ToList();
        return new
        {
            generatedAtUtc = DateTime.UtcNow,
            seriesCount = groups.Count,
            matchedCount = groups.Count(g => g.Matched),
            series = groups
        };
    }

    private static string Type(string? mediaType) =>
        string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase) ? "movie" : "tv";

    private static MatchAnswer MatchOne(Catalogue catalogue, List<MatchRequestItem> items)
    {
        var first = items[0];
        var type = Type(first.MediaType);
        var year = first.Year ?? Catalogue.YearIn(first.FolderName) ?? Catalogue.YearIn(first.SeriesTitle);
        var titleKey = Catalogue.Key(first.SeriesTitle);
        var folderKey = Catalogue.Key(first.FolderName);

        var fits = catalogue.All(type)
            .Where(t => t.Keys().Any(k => k == titleKey || k == folderKey))
            .ToList();
        // A known year, then the requested episodes, narrow the fits as long as one remains.
        fits = Narrow(fits, t => year is null || t.Year == year);
        var episodes = items.Where(i => i.Season > 0 || i.Episode > 0).ToList();
        if (type == "tv")
            fits = Narrow(fits, t => episodes.All(e => t.Episode(e.Season, e.Episode) is not null));

        var answer = new MatchAnswer
        {
            RequestedSeriesTitle = first.SeriesTitle,
            RequestedFolderName = first.FolderName,
            RequestedMediaType = type,
            RequestedYear = year,
            EffectiveMediaType = type
        };
        if (fits.Count == 1)
        {
            var t = fits[0];
            answer.Matched = true;
            answer.TmdbId = t.TmdbId;
            answer.MatchedTitle = t.DisplayName;
            answer.ProviderDisplayTitle = t.Year is int y ? $"{t.DisplayName} ({y})" : t.DisplayName;
            answer.MatchSource = t.Keys().Contains(titleKey) ? "BackendTitle" : "BackendFolderName";
            return answer;
        }

        answer.Reason = fits.Count == 0 ? "No title in the catalogue fits." : "More than one title fits.";
        answer.Candidates = fits
            .OrderBy(t => t.Year ?? 0).ThenBy(t => t.TmdbId)
            .Select(t => new MatchCandidate
            {
                TmdbId = t.TmdbId,
                Name = t.DisplayName,
                OriginalName = t.Original,
                FirstAirDate = t.Date,
                Overview = t.Overview,
                PosterPath = catalogue.ArtPath(type, t.TmdbId, "poster")
            })
            .ToList();
        return answer;
    }

    private static List<CatalogueTitle> Narrow(List<CatalogueTitle> titles, Func<CatalogueTitle, bool> test)
    {
        var narrowed = titles.Where(test).ToList();
        return narrowed.Count > 0 ? narrowed : titles;
    }
}

internal sealed class MatchCandidate
{
    public int TmdbId { get; set; }
    public string? Name { get; set; }
    public string? OriginalName { get; set; }
    public string? FirstAirDate { get; set; }
    public string? Overview { get; set; }
    public string PosterPath { get; set; } = "";
}

internal sealed class MatchAnswer
{
    public string? RequestedSeriesTitle { get; set; }
    public string? RequestedFolderName { get; set; }
    public string? RequestedMediaType { get; set; }
    public int? RequestedYear { get; set; }
    public bool Matched { get; set; }
    public int? TmdbId { get; set; }
    public string MatchedTitle { get; set; } = "";
    public string? ProviderDisplayTitle { get; set; }
    public string? MatchSource { get; set; }
    public string? EffectiveMediaType { get; set; }
    public string? Reason { get; set; }
    public List<MatchCandidate> Candidates { get; set; } = new();
}
