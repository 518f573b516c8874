using SolriRen.Dtos;
using SolriRen.Services;

namespace SolriRen;

/// <summary>Applies a folder's match results to its stored titles.</summary>
public static class LibraryFolderService
{
    /// <summary>
    /// Each title of the folder still waiting for identification (New or Identifying, not
    /// rejected by the user) moves to Processing; a matched one takes the item's id, which also
    /// goes to the library cache. Unless skipMetadataFetch, the matched titles are then resolved
    /// through LibraryResolverService, which fetches metadata and posters and stores their state.
    /// </summary>
    public static void ApplyMatchResults(string folder, MatchAwareSnapshot? snapshot, bool skipMetadataFetch)
    {
        if (snapshot == null || string.IsNullOrWhiteSpace(folder))
            return;
        var store = new LibraryLifecycleStore();
        var matched = new List<SeriesStructure>();
        foreach (var state in store.Read(folder).Where(x => !x.MatchRejectedByUser &&
                     x.State is LibraryProcessingState.New or LibraryProcessingState.Identifying))
        {
            var structure = state.Structure;
            var item = snapshot.Items.FirstOrDefault(m =>
                string.Equals(m.RequestedMediaType ?? "tv", structure.MediaType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((m.RequestedSeriesTitle ?? "").Trim(), structure.SeriesTitle, StringComparison.OrdinalIgnoreCase) &&
                (!structure.IsMovie || m.RequestedYear == structure.ReleaseYear));
            if (item is { Matched: true, TmdbId: > 0 } && !string.Equals(item.MatchSource, "UserRejected", StringComparison.OrdinalIgnoreCase))
            {
                structure.SeriesId = item.TmdbId.Value.ToString();
                structure.Matched = true;
                structure.TmdbId = item.TmdbId;
                structure.MatchSource = item.MatchSource ?? "";
                matched.Add(structure);
            }
            state.State = LibraryProcessingState.Processing;
            state.Reason = "";
            store.Save(folder, state);
        }

        if (matched.Count == 0)
            return;
        LibraryCache.UpdateResolvedIdentity(matched);
        if (skipMetadataFetch)
            return;
        using var client = new MetadataApiClient();
        new LibraryResolverService(new SeriesMetadataService(client), new MovieMetadataService(client))
            .ResolveLibraryAsync(matched, null, folder)
            .GetAwaiter().GetResult();
    }
}
