/*
 * Starts a BackendServer over a temporary catalogue of three series, then checks library matching
 * through the program's MetadataApiClient. Two of the series share one name and differ only in
 * their first-air year, so the name alone is ambiguous.
 */
using System.Net.Http;
using SolriRen.Backend;
using SolriRen.Configuration;
using SolriRen.Services;

namespace SolriRen.Tests;

/// <summary>
/// The backend's stand-in (stubs/backend) answers the program's own library matching.
/// </summary>
public sealed class BackendStubTests : IDisposable
{
    private readonly string _catalogue = Path.Combine(Path.GetTempPath(), "solriren-catalogue-" + Guid.NewGuid().ToString("N"));
    private readonly BackendServer _server;

    public BackendStubTests()
    {
        Directory.CreateDirectory(Path.Combine(_catalogue, "series"));
        Series(101, "Harbour Lights", "2019-04-02", 2);
        Series(102, "The Office Hours", "2005-03-24", 1);
        Series(103, "The Office Hours", "2011-01-10", 1);
        // Passes port 0; the client then reads the actual address from _server.Url.
        _server = new BackendServer(_catalogue, 0);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_catalogue, true);
    }

    private void Series(int id, string name, string firstAired, int episodes) => File.WriteAllText(
        Path.Combine(_catalogue, "series", id + ".json"),
        $"{{\"name\":\"{name}\",\"firstAirDate\":\"{firstAired}\",\"seasons\":[{{\"seasonNumber\":1,\"episodes\":[" +
        string.Join(",", Enumerable.Range(1, episodes).Select(e => $"{{\"episodeNumber\":{e}}}")) + "]}]}");

    /// <summary>
    /// Builds a request with one season-1 episode; the file name pattern only works for
    /// single-digit episode numbers.
    /// </summary>
    private static LibrarySeriesRequest Request(string title, string folder, int episode) => new()
    {
        SeriesTitle = title, FolderName = folder,
        Episodes = [new() { Season = 1, Episode = episode, FileName = $"{folder}.S01E0{episode}.mkv" }]
    };

    [Fact]
    public async Task MatchingFindsOneTitleOffersCandidatesForAmbiguousOnesAndRefusesUnknownOnes()
    {
        using var api = new MetadataApiClient(new BackendOptions { BaseUrl = _server.Url, BaseImageUrl = _server.Url }, new HttpClient());

        var response = await api.MatchLibraryAsync(new LibraryMatchRequest
        {
            Series =
            [
                Request("harbour lights", "Harbour.Lights.S01", 2),
                Request("The Office Hours", "The Office Hours", 1),
                Request("The Office Hours", "The Office Hours (2011)", 1),
                Request("Nowhere Street", "Nowhere Street", 1)
            ]
        });

        // Lowercase "harbour lights" still matches 101, and the unknown title matches nothing. The
        // bare shared name matches nothing because it is ambiguous, while the year in the second
        // folder name picks 103.
        Assert.Equal(new int?[] { 101, null, 103, null }, response!.Series.Select(s => s.TmdbId));
        Assert.Equal(new[] { true, false, true, false }, response.Series.Select(s => s.Matched));
        Assert.Equal("Harbour Lights", response.Series[0].MatchedTitle);
        // The ambiguous request lists both same-name series as candidates, with poster paths
        // relative to the server.
        Assert.Equal(new[] { 102, 103 }, response.Series[1].Candidates.Select(c => c.TmdbId));
        Assert.Equal("/artwork/tv/102/poster.png", response.Series[1].Candidates[0].PosterPath);
        Assert.Empty(response.Series[3].Candidates);
        // MatchedCount counts only the matched requests: 2 of 4.
        Assert.Equal(2, response.MatchedCount);
    }
}
