namespace SolriRen.Tests;

[Collection("AppSettings")]
public class PlayedEpisodeHistoryTests
{
    public PlayedEpisodeHistoryTests() => SettingsAndHistoryTests.UseTestDataRoot();

    /// <summary>
    /// An episode picked on a card is recorded with only its path; the history takes season and
    /// episode from the file name and shows them in the Episodes view.
    /// </summary>
    [Theory]
    [InlineData("Harbour.Lights.S01E02.mkv")]
    [InlineData("Harbour.Lights.S01.E02.mkv")]
    public void EpisodePlayedWithoutContextShowsItsSeasonAndEpisodeInHistory(string fileName)
    {
        SettingsAndHistoryTests.NewHistoryDatabase();
        WatchHistoryDb.InitializeDatabase();
        string path = Path.Combine("/lib", "Harbour Lights", fileName);

        WatchHistoryDb.InsertEvent(path, "PLAY", 0, 150000, mediaTitle: "Harbour Lights");

        var row = Assert.Single(WatchHistoryViewBuilder.Build(WatchHistoryRepository.ReadRecent(), WatchHistoryViewMode.Episodes, "", false));
        Assert.Equal((1, 2), (row.SeasonNumber, row.EpisodeNumber));
        Assert.Equal("S01E02", row.Detail);
    }
}
