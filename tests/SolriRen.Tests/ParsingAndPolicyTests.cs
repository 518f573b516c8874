/*
 * Tests filename parsing and small pure policies. The episode parser accepts several season and
 * episode marker styles, reads a missing season as 0, and rejects names without a marker. Library
 * search ignores case, matches any of its name fields, and treats a blank query as inactive and
 * matching everything. Media identity keys normalise the type and id.
 */
namespace SolriRen.Tests;

public class ParsingAndPolicyTests
{
    [Theory]
    [InlineData("Show.Name.S02E05.1080p.mkv", "Show Name", 2, 5)]
    [InlineData("Show Name 3x07.avi", "Show Name", 3, 7)]
    [InlineData("Show.Name.Se01.Ep09.mkv", "Show Name", 1, 9)]
    [InlineData("Show Name - E12.mkv", "Show Name", 0, 12)]
    public void EpisodeFileNamesGiveTitleSeasonAndEpisode(string file, string title, int season, int episode)
    {
        var parsed = EpisodeFilenameParser.TryParse(Path.GetFileNameWithoutExtension(file));

        Assert.True(parsed.Ok);
        // Titles are compared ignoring case, so the test does not fix the parser's casing.
        Assert.Equal(title, parsed.Title, ignoreCase: true);
        Assert.Equal(season, parsed.Season);
        Assert.Equal(episode, parsed.Episode);
    }

    [Fact]
    public void FileWithoutEpisodeMarkerIsNotAnEpisode()
    {
        Assert.False(EpisodeFilenameParser.TryParse("Some Movie 2010").Ok);
    }

    [Fact]
    public void SearchMatchesAnyNameIgnoringCaseAndBlankQueryMatchesAll()
    {
        Assert.False(LibrarySearchPolicy.IsActive("  "));
        Assert.True(LibrarySearchPolicy.Matches("  ", null, null, null, null));
        Assert.True(LibrarySearchPolicy.Matches("ORIG", "Local", null, "Original", null));
        Assert.False(LibrarySearchPolicy.Matches("zzz", "Local", "Meta", "Original", "42"));
    }

    [Fact]
    public void MediaKeyClassesEverythingButMovieAsTvAndDropsEmptyIds()
    {
        // The type is matched without regard to case and the id is trimmed; an empty type becomes
        // tv, and id 0 yields an empty key rather than "tv:0".
        Assert.Equal("movie:603", MediaIdentityKey.For("Movie", " 603 "));
        Assert.Equal("tv:1", MediaIdentityKey.For("", 1));
        Assert.Equal(string.Empty, MediaIdentityKey.For("tv", 0));
    }
}
