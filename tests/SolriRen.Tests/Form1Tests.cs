using SolriRen.Backend;

namespace SolriRen.Tests;

/// <summary>
/// The main window as the program starts it: a library folder set in the settings is imported
/// when the window loads, matched through the backend's stand-in, and listed as title cards.
/// </summary>
[Collection("AppSettings")]
public sealed class Form1Tests : IDisposable
{
    private readonly string _catalogue = Path.Combine(Path.GetTempPath(), "solriren-catalogue-" + Guid.NewGuid().ToString("N"));
    private readonly string _library = Path.Combine(Path.GetTempPath(), "solriren-library-" + Guid.NewGuid().ToString("N"));
    private readonly BackendServer _server;

    public Form1Tests()
    {
        SettingsAndHistoryTests.UseTestDataRoot();
        Directory.CreateDirectory(Path.Combine(_catalogue, "series"));
        File.WriteAllText(
            Path.Combine(_catalogue, "series", "101.json"),
            "{\"name\":\"Harbour Lights\",\"firstAirDate\":\"2019-04-02\",\"seasons\":[{\"seasonNumber\":1,\"episodes\":[{\"episodeNumber\":1},{\"episodeNumber\":2}]}]}");
        _server = new BackendServer(_catalogue, 0);
        _server.Start();

        string season = Directory.CreateDirectory(Path.Combine(_library, "Harbour Lights", "Season 1")).FullName;
        File.WriteAllBytes(Path.Combine(season, "Harbour.Lights.S01E01.mkv"), new byte[2048]);
        File.WriteAllBytes(Path.Combine(season, "Harbour.Lights.S01E02.mkv"), new byte[2048]);
    }

    public void Dispose()
    {
        AppSettingsStore.Reset();
        _server.Dispose();
        Directory.Delete(_catalogue, true);
        Directory.Delete(_library, true);
    }

    [Fact]
    public void TheLibraryFolderIsImportedWhenTheWindowLoadsAndItsTitleIsListed()
    {
        AppSettingsStore.Load();
        AppSettingsStore.Current.LibraryFolder = _library;
        AppSettingsStore.Current.ScanLibraryOnStartup = true;
        AppSettingsStore.Current.BackendUrl = _server.Url;
        AppSettingsStore.Current.ImageBaseUrl = _server.Url;
        AppSettingsStore.Save();

        List<string> titles = [];
        Exception? failure = null;
        var ui = new Thread(() =>
        {
            try
            {
                using var form = new Form1();
                var deadline = DateTime.UtcNow.AddSeconds(90);
                var poll = new System.Windows.Forms.Timer { Interval = 250 };
                poll.Tick += (_, _) =>
                {
                    titles = Descendants(form).OfType<TitleCard>().Select(card => card.SeriesTitle ?? "").ToList();
                    if (titles.Count > 0 || DateTime.UtcNow > deadline)
                    {
                        poll.Stop();
                        form.Close();
                    }
                };
                form.Shown += (_, _) => poll.Start();
                Application.Run(form);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();

        Assert.Null(failure);
        Assert.Equal(new[] { "Harbour Lights" }, titles);
    }

    private static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
}
