/*
 * Drives the real main window from start to close. Each test writes catalogue JSON files that a
 * BackendServer serves, builds a library folder of small video files, and points the saved
 * settings at both. RunWindow then runs Form1 on its own STA thread. It polls the window's
 * TitleCard controls, takes one sorted snapshot per step and runs that step's action, so files can
 * change, buttons can be clicked or the backend stopped while the window runs. The assertions
 * compare those snapshots with what LibraryCache or LibraryLifecycleStore hold afterwards.
 */
using SolriRen.Backend;

namespace SolriRen.Tests;

/// <summary>
/// The main window as the program starts it: a library folder set in the settings is imported
/// when the window loads, matched through the backend's stand-in, and listed as title cards.
/// </summary>
[Collection("AppSettings")]
public sealed class Form1Tests : IDisposable
{
    /// <summary>
    /// Each instance gets its own temp folders with unique names: the catalogue the backend serves,
    /// the scanned library, and a folder outside the library for the browse and external-import
    /// tests.
    /// </summary>
    private readonly string _catalogue = Path.Combine(Path.GetTempPath(), "solriren-catalogue-" + Guid.NewGuid().ToString("N"));
    private readonly string _library = Path.Combine(Path.GetTempPath(), "solriren-library-" + Guid.NewGuid().ToString("N"));
    private readonly string _outside = Path.Combine(Path.GetTempPath(), "solriren-outside-" + Guid.NewGuid().ToString("N"));
    private readonly BackendServer _server;

    public Form1Tests()
    {
        // Called before the server or the window below touch any settings or cache data.
        SettingsAndHistoryTests.UseTestDataRoot();
        // Each series/<id>.json is one catalogue entry, and the id in the file name is what the
        // cards show, e.g. 101 for Harbour Lights. Harbour Lights lists three episodes, but only
        // two of them get files, so tests can add the third later.
        Directory.CreateDirectory(Path.Combine(_catalogue, "series"));
        File.WriteAllText(
            Path.Combine(_catalogue, "series", "101.json"),
            "{\"name\":\"Harbour Lights\",\"firstAirDate\":\"2019-04-02\",\"seasons\":[{\"seasonNumber\":1,\"episodes\":[{\"episodeNumber\":1},{\"episodeNumber\":2},{\"episodeNumber\":3}]}]}");
        File.WriteAllText(
            Path.Combine(_catalogue, "series", "102.json"),
            "{\"name\":\"Cedar Point\",\"firstAirDate\":\"2021-03-01\",\"seasons\":[{\"seasonNumber\":1,\"episodes\":[{\"episodeNumber\":1}]}]}");
        // Port 0; the port actually used is read back through Port and Url, which UseLibrary saves
        // as the backend and image addresses.
        _server = new BackendServer(_catalogue, 0);
        _server.Start();

        string season = Directory.CreateDirectory(Path.Combine(_library, "Harbour Lights", "Season 1")).FullName;
        // Two of the three catalogued episodes exist as files, which gives the starting episode
        // count of 2 in the snapshots.
        File.WriteAllBytes(Path.Combine(season, "Harbour.Lights.S01E01.mkv"), new byte[2048]);
        File.WriteAllBytes(Path.Combine(season, "Harbour.Lights.S01E02.mkv"), new byte[2048]);
    }

    public void Dispose()
    {
        // Reset comes first so the next test in the collection does not inherit this test's
        // LibraryFolder or BackendUrl.
        AppSettingsStore.Reset();
        _server.Dispose();
        Directory.Delete(_catalogue, true);
        Directory.Delete(_library, true);
        // Only some tests create _outside, so it is deleted only if it exists.
        if (Directory.Exists(_outside)) Directory.Delete(_outside, true);
    }

    [Fact]
    public void TheLibraryFolderIsImportedWhenTheWindowLoadsAndItsTitleIsListed()
    {
        // Snapshot strings read title|catalogue id|poster file exists|episode count: here 101 from
        // 101.json, a poster file on disk, and the two files of Season 1.
        UseLibrary();
        // Waits for a card identified through the backend; any other card then beside it is listed too.
        Assert.Equal(new[] { "Harbour Lights|101|True|2" }, RunWindow((cards => cards.Any(card => card.Metadata is not null), null))[0]);
    }

    [Fact]
    public void StartsAfterTheFolderChangedAndTheSyncButtonListEachTitleOnceWithItsFiles()
    {
        UseLibrary();
        // The first run imports the folder so its titles are saved; the changes below then happen
        // while the window is closed.
        RunWindow((cards => cards.Any(card => card.Metadata is not null), null));
        string season = Path.Combine(_library, "Harbour Lights", "Season 1");
        File.Delete(Path.Combine(season, "Harbour.Lights.S01E02.mkv"));
        string cedar = Directory.CreateDirectory(Path.Combine(_library, "Cedar Point", "Season 1")).FullName;
        File.WriteAllBytes(Path.Combine(cedar, "Cedar.Point.S01E01.mkv"), new byte[2048]);

        // Step one snapshots the start, after the launch scan has taken in the removed E02 and the
        // new Cedar Point, then restores E02 and clicks Sync. Step two waits until Harbour Lights
        // has 2 episodes again. Each snapshot is taken before its step's action runs.
        var lists = RunWindow(
            (cards => cards.Count(card => card.Metadata is not null) >= 2, form =>
            {
                File.WriteAllBytes(Path.Combine(season, "Harbour.Lights.S01E02.mkv"), new byte[2048]);
                Form1RuleTests.Raise(Descendants(form).OfType<SyncButton>().Single(), "OnClick", EventArgs.Empty);
            }),
            (cards => cards.Any(card => card.Structure?.Episodes.Count == 2), null));
        Assert.Equal(new[] { "Cedar Point|102|True|1", "Harbour Lights|101|True|1" }, lists[0]);
        Assert.Equal(new[] { "Cedar Point|102|True|1", "Harbour Lights|101|True|2" }, lists[1]);

        // Files added to a title (the saved titles unchanged) are taken in by the launch scan.
        File.WriteAllBytes(Path.Combine(season, "Harbour.Lights.S01E03.mkv"), new byte[2048]);
        Assert.Equal(
            new[] { "Cedar Point|102|True|1", "Harbour Lights|101|True|3" },
            RunWindow((cards => cards.Any(card => card.Structure?.Episodes.Count == 3), null))[0]);
    }

    [Fact]
    public void AfterTheFolderButtonTheChosenFolderIsWatchedAndPreviewedAndTheOldOneIsNot()
    {
        UseLibrary();
        // Cedar Point lies outside the configured library, so it can only be listed after the
        // browse dialog picks _outside.
        string cedar = Directory.CreateDirectory(Path.Combine(_outside, "Cedar Point", "Season 1")).FullName;
        File.WriteAllBytes(Path.Combine(cedar, "Cedar.Point.S01E01.mkv"), new byte[2048]);
        object? preview = null;
        var lists = RunWindow(
            (cards => cards.Any(card => card.Metadata is not null), form =>
            {
                // Mono's folder dialog is a form of its own; it is answered with the other folder.
                var answer = new System.Windows.Forms.Timer { Interval = 200 };
                // The timer is started before the click, so its ticks can find the dialog the
                // click opens and answer it.
                answer.Tick += (_, _) =>
                {
                    // The dialog is found by its runtime type name. The FolderBrowserDialog that
                    // owns it is read from its private owner field, and SelectedPath is set before
                    // OK closes the dialog.
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.GetType().Name == "DialogForm");
                    if (dialog is null) return;
                    answer.Stop();
                    ((FolderBrowserDialog)dialog.GetType().GetField("owner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(dialog)!).SelectedPath = _outside;
                    dialog.DialogResult = DialogResult.OK;
                };
                answer.Start();
                Form1RuleTests.Raise(Descendants(form).OfType<BrowseButton>().Single(), "OnClick", EventArgs.Empty);
            }),
            (cards => cards.Any(card => card.SeriesTitle == "Cedar Point" && card.Metadata is not null), form =>
            {
                // The preview selection is read once Cedar Point is listed. A new file then goes
                // into each folder, and only the one in the chosen folder should show up.
                preview = Form1RuleTests.Field(form, "_selectedPreviewSeriesId");
                File.WriteAllBytes(Path.Combine(cedar, "Cedar.Point.S01E02.mkv"), new byte[2048]);
                File.WriteAllBytes(Path.Combine(_library, "Harbour Lights", "Season 1", "Harbour.Lights.S01E03.mkv"), new byte[2048]);
            }),
            (cards => cards.Any(card => card.SeriesTitle == "Cedar Point" && card.Structure?.Episodes.Count == 2), null));
        // lists[2] holds Cedar Point alone with 2 episodes: Harbour Lights is no longer listed,
        // and its new E03 went unnoticed.
        Assert.Equal("102", preview);
        Assert.Equal(new[] { "Cedar Point|102|True|2" }, lists[2]);
    }

    [Fact]
    public void AFileRemovedWhileRunningLeavesItsCard()
    {
        UseLibrary();
        // The file is deleted right after the first snapshot; the second step waits for the count
        // to drop to 1 while the card itself stays.
        var lists = RunWindow(
            (cards => cards.Any(card => card.Metadata is not null),
                _ => File.Delete(Path.Combine(_library, "Harbour Lights", "Season 1", "Harbour.Lights.S01E02.mkv"))),
            (cards => cards.Any(card => card.Structure?.Episodes.Count == 1), null));
        Assert.Equal(new[] { "Harbour Lights|101|True|1" }, lists[1]);
    }

    [Fact]
    public void ASeriesAddedWhileRunningIsRestoredAtTheNextStart()
    {
        UseLibrary();
        RunWindow(
            (cards => cards.Any(card => card.Metadata is not null), _ =>
            {
                string cedar = Directory.CreateDirectory(Path.Combine(_library, "Cedar Point", "Season 1")).FullName;
                File.WriteAllBytes(Path.Combine(cedar, "Cedar.Point.S01E01.mkv"), new byte[2048]);
            }),
            (cards => cards.Any(card => card.SeriesTitle == "Cedar Point" && card.Metadata is not null), null));
        // Without the launch scan the start shows the saved titles only.
        AppSettingsStore.Current.ScanLibraryOnStartup = false;
        AppSettingsStore.Save();
        // Both titles come back from what the earlier run saved, including Cedar Point, which was
        // added while that window ran.
        Assert.Equal(
            new[] { "Cedar Point|102|True|1", "Harbour Lights|101|True|2" },
            RunWindow((cards => cards.Count(card => card.Metadata is not null) >= 2, null))[0]);
    }

    [Fact]
    public void ATitleChangedWhileTheBackendWasDownIsTakenAgainBySync()
    {
        UseLibrary();
        // The port is kept so the backend can return at the same address that the saved BackendUrl
        // names.
        int port = _server.Port;
        BackendServer? back = null;
        Form1? window = null;
        var lists = RunWindow(
            // The refresh starts the changed title over, and with the backend down leaves it to a retry.
            (cards => cards.Any(card => card.Metadata is not null), _ =>
            {
                // The backend is stopped before the file appears, so the refresh that follows
                // cannot reach it.
                _server.Dispose();
                File.WriteAllBytes(Path.Combine(_library, "Harbour Lights", "Season 1", "Harbour.Lights.S01E03.mkv"), new byte[2048]);
            }),
            // A Sync with the backend still down keeps the title's card.
            (_ => new LibraryLifecycleStore().Read(_library).Any(title => title.State == LibraryProcessingState.RetryPending), form =>
            {
                // The window is kept for the next step's condition, which reads its private sync
                // flag.
                window = form;
                Form1RuleTests.Raise(Descendants(form).OfType<SyncButton>().Single(), "OnClick", EventArgs.Empty);
            }),
            (_ => Form1RuleTests.Field(window!, "_librarySyncRunning") is false, form =>
            {
                // The backend restarts on the saved port only after the first Sync has finished;
                // Sync is then clicked again.
                back = new BackendServer(_catalogue, port);
                back.Start();
                Form1RuleTests.Raise(Descendants(form).OfType<SyncButton>().Single(), "OnClick", EventArgs.Empty);
            }),
            (cards => cards.Any(card => card.Structure?.Episodes.Count == 3), null));
        back?.Dispose();
        // lists[2], taken after the Sync that ran with the backend down, still shows the card with
        // 2 episodes; lists[3] shows the retried title with 3.
        Assert.Equal(new[] { "Harbour Lights|101|True|2" }, lists[2]);
        Assert.Equal(new[] { "Harbour Lights|101|True|3" }, lists[3]);
    }

    [Fact]
    public void TheImportSummaryCountsTheFilesTheScanFound()
    {
        UseLibrary();
        // This file in the library root matches no catalogue entry; with the two episodes it makes
        // 3 files found and 1 unmatched.
        File.WriteAllBytes(Path.Combine(_library, "Unknown.Film.2001.mkv"), new byte[2048]);
        // Collects every log line from the list boxes of all open progress windows.
        static List<string> Lines() => Application.OpenForms.OfType<ProgressForm>()
            .SelectMany(progress => Descendants(progress).OfType<ListBox>()).SelectMany(log => log.Items.Cast<object>()).Select(line => line.ToString()!).ToList();
        List<string> summary = [];
        // Waits for the unmatched-files line of the summary and copies all lines at that point.
        RunWindow((_ => Lines().Any(line => line.StartsWith("Unmatched files:")), _ => summary = Lines()));
        Assert.Contains("Video files found: 3", summary);
        Assert.Contains("Unmatched files: 1", summary);
    }

    [Fact]
    public void AnExternalImportAtStartLeavesTheLibrarysCardsAndStatus()
    {
        UseLibrary();
        string external = Directory.CreateDirectory(Path.Combine(_outside, "ext")).FullName;
        File.WriteAllBytes(Path.Combine(external, "Harbour.Lights.S01E02.mkv"), new byte[2048]);
        // The external import names a copy of E02 outside the library. It yields its own Harbour
        // Lights card with one episode, beside the library's card with two.
        AppSettingsStore.Current.ExternalImports = [ExternalMediaDiscovery.Describe(Path.Combine(external, "Harbour.Lights.S01E02.mkv"))!];
        AppSettingsStore.Save();
        object? root = null;
        var lists = RunWindow((cards => cards.Count(card => card.Metadata is not null) >= 2, form => root = Form1RuleTests.Field(form, "_activeLifecycleRoot")));
        Assert.Equal(new[] { "Harbour Lights|101|True|1", "Harbour Lights|101|True|2" }, lists[0]);
        // The lifecycle root stays the library folder after the external import.
        Assert.Equal(_library, root);
    }

    [Fact]
    public void AMovieFileRemovedWhileRunningLeavesItsCardAndTheCache()
    {
        UseLibrary();
        string movie = AddMovie();
        // The movie file is deleted once its card is identified; the second step waits for that
        // card to disappear.
        var lists = RunWindow(
            (cards => cards.Any(card => card.SeriesTitle == "Quiet Orbit" && card.Metadata is not null), _ => File.Delete(movie)),
            (cards => cards.All(card => card.SeriesTitle != "Quiet Orbit"), null));
        Assert.Equal(new[] { "Harbour Lights|101|True|2" }, lists[1]);
        Assert.DoesNotContain(LibraryCache.Load().Values.SelectMany(titles => titles), title => title.MoviePath == movie);
    }

    [Fact]
    public void ARefreshStoresEachTitleOfTheFolderOnce()
    {
        UseLibrary();
        AddMovie();
        RunWindow(
            (cards => cards.Count(card => card.Metadata is not null) >= 2, _ =>
            {
                string cedar = Directory.CreateDirectory(Path.Combine(_library, "Cedar Point", "Season 1")).FullName;
                File.WriteAllBytes(Path.Combine(cedar, "Cedar.Point.S01E01.mkv"), new byte[2048]);
            }),
            (cards => cards.Any(card => card.SeriesTitle == "Cedar Point" && card.Metadata is not null), null));
        // Cache rows for this library are keyed by the folder path followed by '|'. Each title
        // must appear once after the refresh that added Cedar Point.
        Assert.Equal(
            new[] { "Cedar Point", "Harbour Lights", "Quiet Orbit" },
            LibraryCache.Load().Where(row => row.Key.StartsWith(_library + "|")).SelectMany(row => row.Value).Select(title => title.SeriesTitle).OrderBy(title => title).ToArray());
    }

    [Fact]
    public void AMovieRemovedWhileClosedStaysGoneAfterTheNextRefresh()
    {
        UseLibrary();
        string movie = AddMovie();
        RunWindow((cards => cards.Count(card => card.Metadata is not null) >= 2, null));
        // The movie is deleted while the window is closed. The E03 file written during the next
        // run causes a refresh, after which the movie must not come back.
        File.Delete(movie);
        var lists = RunWindow(
            (cards => cards.Any(card => card.Metadata is not null) && cards.All(card => card.SeriesTitle != "Quiet Orbit"),
                _ => File.WriteAllBytes(Path.Combine(_library, "Harbour Lights", "Season 1", "Harbour.Lights.S01E03.mkv"), new byte[2048])),
            (cards => cards.Any(card => card.Structure?.Episodes.Count == 3), null));
        Assert.Equal(new[] { "Harbour Lights|101|True|3" }, lists[1]);
        Assert.DoesNotContain(LibraryCache.Load().Values.SelectMany(titles => titles), title => title.MoviePath == movie);
    }

    [Fact]
    public void ASeriesAddedWhileTheBackendIsDownWaitsForARetryWithoutASync()
    {
        UseLibrary();
        string status = "";
        RunWindow(
            (cards => cards.Any(card => card.Metadata is not null), _ =>
            {
                // With the backend gone, the new series cannot be identified; it must reach
                // RetryPending in the lifecycle store without any Sync click.
                _server.Dispose();
                string cedar = Directory.CreateDirectory(Path.Combine(_library, "Cedar Point", "Season 1")).FullName;
                File.WriteAllBytes(Path.Combine(cedar, "Cedar.Point.S01E01.mkv"), new byte[2048]);
            }),
            (_ => new LibraryLifecycleStore().Read(_library).Any(title => title.State == LibraryProcessingState.RetryPending),
                form => status = ((Control)Form1RuleTests.Field(form, "_libraryStatusLink")!).Text));
        Assert.Equal(LibraryProcessingState.RetryPending, new LibraryLifecycleStore().Read(_library).Single(title => title.Structure.SeriesTitle == "Cedar Point").State);
        // The status link's text counts that title under need retry.
        Assert.EndsWith("0 unidentified · 1 need retry", status);
    }

    [Fact]
    public void ARescanOfChangesLeftPendingAtCloseStoresEachTitleOnce()
    {
        UseLibrary();
        RunWindow((cards => cards.Any(card => card.Metadata is not null), null));
        // A series added while the program was closed, recorded as a change the last run left pending.
        string cedar = Path.Combine(Directory.CreateDirectory(Path.Combine(_library, "Cedar Point", "Season 1")).FullName, "Cedar.Point.S01E01.mkv");
        File.WriteAllBytes(cedar, new byte[2048]);
        // Records the new file as a pending file-system change for the library, with an empty
        // diff, as a run that closed with work left would.
        LibraryCache.UpdateFsEventSnapshot(new LibraryScanDiffResult { RootFolder = _library }, [cedar]);
        RunWindow((cards => cards.Any(card => card.SeriesTitle == "Cedar Point" && card.Metadata is not null), null));
        Assert.Equal(
            new[] { "Cedar Point", "Harbour Lights" },
            LibraryCache.Load().Where(row => row.Key.StartsWith(_library + "|")).SelectMany(row => row.Value).Select(title => title.SeriesTitle).OrderBy(title => title).ToArray());
    }

    private void UseLibrary()
    {
        // Settings are loaded first so the other saved values stay as they are. The scan flag
        // makes the window scan at start, and both URLs point at the backend started in the
        // constructor.
        AppSettingsStore.Load();
        AppSettingsStore.Current.LibraryFolder = _library;
        AppSettingsStore.Current.ScanLibraryOnStartup = true;
        AppSettingsStore.Current.BackendUrl = _server.Url;
        AppSettingsStore.Current.ImageBaseUrl = _server.Url;
        AppSettingsStore.Save();
    }

    /// <summary>The movie Quiet Orbit in the catalogue and its file in the library; gives the file's path.</summary>
    private string AddMovie()
    {
        // movies/603.json is the catalogue entry; the library folder name carries the year 2016,
        // the same as the releaseDate.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_catalogue, "movies")).FullName, "603.json"), "{\"title\":\"Quiet Orbit\",\"releaseDate\":\"2016-09-09\"}");
        string movie = Path.Combine(Directory.CreateDirectory(Path.Combine(_library, "Quiet Orbit (2016)")).FullName, "Quiet.Orbit.2016.mkv");
        File.WriteAllBytes(movie, new byte[2048]);
        return movie;
    }

    /// <summary>
    /// Runs the window as the program does. Each step waits until the cards satisfy its condition
    /// (or 30 s pass) and two seconds more, so that later library work shows too, lists the cards
    /// sorted by title, and runs its action; the window closes after the last step.
    /// </summary>
    private static List<List<string>> RunWindow(params (Func<List<TitleCard>, bool> Done, Action<Form1>? Then)[] steps)
    {
        List<List<string>> lists = [];
        // The window must also close: a message loop left running keeps the program alive.
        OnWindowThread(form =>
        {
            // Each step has a 30 s limit: if its condition never holds, the step still settles and
            // its snapshot shows whatever the window had by then.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            DateTime? settled = null;
            var poll = new System.Windows.Forms.Timer { Interval = 100 };
            poll.Tick += (_, _) =>
            {
                var cards = Descendants(form).OfType<TitleCard>().ToList();
                // lists.Count is the current step's index, because each settled step adds exactly
                // one snapshot.
                var step = steps[lists.Count];
                // The 2 s settle point is set once; later ticks do not move it.
                if (settled is null && (step.Done(cards) || DateTime.UtcNow > deadline))
                    settled = DateTime.UtcNow.AddSeconds(2);
                if (settled is null || DateTime.UtcNow < settled)
                    return;
                // Snapshots are sorted ordinally so the assertions do not depend on card order; a
                // missing id or structure leaves an empty field.
                lists.Add(cards.Select(card => $"{card.SeriesTitle}|{card.Metadata?.TmdbId}|{File.Exists(card.PosterUrl)}|{card.Structure?.Episodes.Count}")
                    .OrderBy(title => title, StringComparer.Ordinal).ToList());
                settled = null;
                deadline = DateTime.UtcNow.AddSeconds(30);
                // The action runs after the snapshot, so lists[i] shows the window before step i's
                // action.
                step.Then?.Invoke(form);
                if (lists.Count == steps.Length)
                {
                    poll.Stop();
                    // Closing the form ends Application.Run, which lets the window thread finish.
                    form.Close();
                }
            };
            // Polling starts only once the window is shown.
            form.Shown += (_, _) => poll.Start();
            Application.Run(form);
        }, TimeSpan.FromSeconds(80));
        return lists;
    }

    /// <summary>
    /// Runs the body with a new main window on an STA thread of its own, and waits for the thread
    /// to end; an exception the body throws fails the test.
    /// </summary>
    internal static void OnWindowThread(Action<Form1> body, TimeSpan wait)
    {
        Exception? failure = null;
        var ui = new Thread(() =>
        {
            // The process-wide continuation control is saved here and restored in finally, so the
            // next window thread starts from the same value.
            var continuations = ContinuationControl?.GetValue(null);
            try
            {
                using var marshal = new Control();
                // CreateControl gives the control its handle on this thread, so continuations
                // posted through it run on this thread's message loop.
                marshal.CreateControl();
                ContinuationControl?.SetValue(null, marshal);
                using var form = new Form1();
                body(form);
            }
            catch (Exception ex)
            {
                // An exception that arrives wrapped in TargetInvocationException is unwrapped, so
                // the test reports the inner failure.
                failure = ex is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner : ex;
            }
            finally
            {
                ContinuationControl?.SetValue(null, continuations);
            }
        }) { IsBackground = true };
        // WinForms windows need a single-threaded apartment; the thread is a background thread, so
        // a window that never closes does not keep the test process alive after Join gives up.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(wait), "the window did not close");
        // Rethrown on the test thread with its original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts every await continuation through one control,
    /// made on the first thread of the process that used WinForms: in a test run another test's
    /// thread, whose queue nobody pumps. In the program that is its only UI thread; here the
    /// window's thread takes that part while it runs.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? ContinuationControl = typeof(WindowsFormsSynchronizationContext)
        .GetField("invoke_control", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

    /// <summary>
    /// Lists every control under root depth-first, each child before its own descendants; root
    /// itself is not included.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
}
