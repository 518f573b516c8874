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
            var continuations = ContinuationControl?.GetValue(null);
            try
            {
                using var marshal = new Control();
                marshal.CreateControl();
                ContinuationControl?.SetValue(null, marshal);
                using var form = new Form1();
                var deadline = DateTime.UtcNow.AddSeconds(30);
                var poll = new System.Windows.Forms.Timer { Interval = 100 };
                poll.Tick += (_, _) =>
                {
                    var cards = Descendants(form).OfType<TitleCard>().ToList();
                    titles = cards.Select(card => $"{card.SeriesTitle}|{card.Metadata?.TmdbId}|{File.Exists(card.PosterUrl)}").ToList();
                    // Waits for a card identified through the backend; any other card then beside it is listed too.
                    if (cards.Any(card => card.Metadata is not null) || DateTime.UtcNow > deadline)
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
            finally
            {
                ContinuationControl?.SetValue(null, continuations);
            }
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();

        // The window must also close: a message loop left running keeps the program alive.
        Assert.True(ui.Join(TimeSpan.FromSeconds(45)), "the window did not close");
        Assert.Null(failure);
        Assert.Equal(new[] { "Harbour Lights|101|True" }, titles);
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts every await continuation through one control,
    /// made on the first thread of the process that used WinForms: in a test run another test's
    /// thread, whose queue nobody pumps. In the program that is its only UI thread; here the
    /// window's thread takes that part while it runs.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? ContinuationControl = typeof(WindowsFormsSynchronizationContext)
        .GetField("invoke_control", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

    private static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
}
