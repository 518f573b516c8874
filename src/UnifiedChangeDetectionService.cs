using Timer = System.Threading.Timer;

namespace SolriRen;

/// <summary>
/// Watches a library folder with a FileSystemWatcher and debounces its events: every event is
/// recorded in the folder's LibraryDebounceState (saved at once, so it survives a restart), and
/// once no event has arrived for the quiet period the pending paths are handed over as one
/// UnifiedChangeResult. The events stay pending until MarkProcessed is called with the state the
/// result carried; what is still pending then, or at the next start, is handed over again.
/// </summary>
public sealed partial class UnifiedChangeDetectionService : IDisposable
{
    public static readonly TimeSpan DefaultQuietPeriod = TimeSpan.FromSeconds(3);

    private readonly object _gate = new();
    private readonly Action<UnifiedChangeResult> _onChange;
    private readonly TimeSpan _quietPeriod;
    private readonly LibraryDebounceState _state;
    private readonly Timer _timer;
    private FileSystemWatcher? _watcher;
    private int _handOvers;
    private bool _disposed;

    public UnifiedChangeDetectionService(string libraryFolder, Action<UnifiedChangeResult> onChange, TimeSpan? quietPeriod = null)
    {
        LibraryFolder = Path.GetFullPath(libraryFolder);
        _onChange = onChange;
        _quietPeriod = quietPeriod ?? DefaultQuietPeriod;
        _state = LibraryDebounceState.Load(LibraryFolder);
        _timer = new Timer(_ => OnQuietTimer(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public string LibraryFolder { get; }

    /// <summary>
    /// Starts watching. Events saved by an earlier run and never marked processed are handed over
    /// after one quiet period.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _watcher != null)
                return;

            _watcher = new FileSystemWatcher(LibraryFolder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _watcher.Created += (_, e) => Record(e.FullPath, expandFolder: true);
            _watcher.Deleted += (_, e) => Record(e.FullPath, expandFolder: false);
            // A folder also reports Changed when a file inside it changes; only files count.
            _watcher.Changed += (_, e) => { if (File.Exists(e.FullPath)) Record(e.FullPath, expandFolder: false); };
            _watcher.Renamed += (_, e) =>
            {
                Record(e.OldFullPath, expandFolder: false);
                Record(e.FullPath, expandFolder: true);
            };
            // After a buffer overflow single events are lost; the library folder itself is
            // recorded so a change is still handed over and the rescan finds what changed.
            _watcher.Error += (_, _) => Record(LibraryFolder, expandFolder: false);
            _watcher.EnableRaisingEvents = true;

            if (_state.Pending.Count > 0)
                _timer.Change(_quietPeriod, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Marks the events of a handed-over state as processed and saves what is left. Events that
    /// arrived after the hand-over stay pending and are handed over after the next quiet period.
    /// </summary>
    public void MarkProcessed(LibraryDebounceState processed)
    {
        if (processed == null)
            return;

        lock (_gate)
        {
            _state.RemoveProcessed(processed, DateTime.UtcNow);
            if (_state.Pending.Count == 0)
                _handOvers = 0;
            SaveState();

            if (!_disposed && _state.Pending.Count > 0)
                _timer.Change(_quietPeriod, Timeout.InfiniteTimeSpan);
        }
    }

    private void Record(string path, bool expandFolder)
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (_disposed)
                return;

            _state.Record(path, now);

            // A folder created or moved in reports only itself, so the files already inside it
            // are recorded too.
            if (expandFolder && Directory.Exists(path))
            {
                try
                {
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                        _state.Record(file, now);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }

            SaveState();
            // Every event restarts the quiet period.
            _timer.Change(_quietPeriod, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnQuietTimer()
    {
        UnifiedChangeResult result;
        int attempt;
        lock (_gate)
        {
            if (_disposed || _state.Pending.Count == 0)
                return;

            var now = DateTime.UtcNow;
            if (!_state.IsQuiet(now, _quietPeriod))
            {
                var remaining = _quietPeriod - (now - (_state.LastEventUtc ?? now));
                _timer.Change(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                return;
            }

            result = BuildResult(_state.Copy());
            attempt = ++_handOvers;
        }

        try
        {
            AttachScan(result);
            result.QueueState = new LibraryChangeQueueState
            {
                QueuedPaths = result.AffectedMediaPaths.ToList(),
                HandedOverUtc = DateTime.UtcNow,
                Attempt = attempt
            };
            _onChange(result);
        }
        catch (Exception ex)
        {
            LibraryDiagnostics.Write("Startup diagnostics: fsDebounce hand-over failed. " + ex);
        }
    }

    /// <summary>
    /// The raw event paths, and as affected media paths every event path that is a video file or
    /// a removed folder (no extension), not an existing folder: a removed or renamed-away file no
    /// longer exists, so it stays in; a subtitle or image saved beside a video is no media change.
    /// </summary>
    private UnifiedChangeResult BuildResult(LibraryDebounceState snapshot)
    {
        var eventPaths = snapshot.Pending.Keys.ToList();
        var affected = new HashSet<string>(
            eventPaths.Where(path => !Directory.Exists(path)
                && (LibraryScanner.IsVideoFile(path) || Path.GetExtension(path).Length == 0)),
            StringComparer.OrdinalIgnoreCase);

        return new UnifiedChangeResult
        {
            LibraryFolder = LibraryFolder,
            FsEventPaths = eventPaths,
            AffectedMediaPaths = affected,
            DebounceState = snapshot
        };
    }

    /// <summary>Adds the library rescan to a result before it is handed over.</summary>
    partial void AttachScan(UnifiedChangeResult result);

    private void SaveState()
    {
        try
        {
            _state.Save(LibraryFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LibraryDiagnostics.Write("Startup diagnostics: fsDebounce state save failed. " + ex.Message);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            _watcher?.Dispose();
            _timer.Dispose();
        }
    }

    /// <summary>One debounced batch of library changes, as handed to the change refresh.</summary>
    public sealed partial class UnifiedChangeResult
    {
        public string LibraryFolder { get; set; } = "";
        public List<string> FsEventPaths { get; set; } = new();
        public HashSet<string> AffectedMediaPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public LibraryDebounceState? DebounceState { get; set; }
        public LibraryChangeQueueState? QueueState { get; set; }
    }
}
