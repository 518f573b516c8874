/*
 * Queues playback and watch-state-reset analytics events as JSON lines in a local outbox file and
 * posts them to the backend in batches. Each public enqueue method validates and normalizes its
 * input, builds an event, appends it under the shared semaphore and then tries a flush at once. A
 * two-minute timer retries flushes. The semaphore serializes every read and rewrite of the outbox,
 * so appends and rewrites never interleave. A flush keeps rows on 429 or 5xx and removes sent rows
 * after success or any other status, and enqueue and flush failures are logged rather than
 * rethrown.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using SolriRen.Configuration;

namespace SolriRen.Services;

internal static class PlaybackAnalytics
{
    /// <summary>
    /// Upper bound on outbox rows; when a flush finds more, the oldest rows are dropped.
    /// </summary>
    private const int MaxOutboxEvents = 5000;
    /// <summary>
    /// Single-slot gate for the outbox file. EnqueueEventAsync releases it before calling
    /// FlushPendingAsync, which takes it again, because SemaphoreSlim is not reentrant and holding
    /// it across that call would deadlock.
    /// </summary>
    private static readonly SemaphoreSlim Sync = new(1, 1);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string OutboxPath = Path.Combine(TalvelioPaths.AppDataDir, "analytics-outbox.jsonl");
    private static readonly string IdentityPath = Path.Combine(TalvelioPaths.AppDataDir, "analytics-id.txt");
    /// <summary>
    /// Formatted as major.minor.build, with "1.0.0" used when the assembly carries no version.
    /// </summary>
    private static readonly string AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
    private static readonly PlaybackAnalyticsSessionTracker Sessions = new();
    /// <summary>
    /// Holding the timer in a static field keeps it reachable for the life of the process.
    /// </summary>
    private static System.Threading.Timer? RetryTimer;
    /// <summary>
    /// Stays 0 until the first StartBackgroundFlush call, then becomes 1; only the call that swaps
    /// it from 0 creates the timer.
    /// </summary>
    private static int BackgroundFlushStarted;

    public static void StartBackgroundFlush()
    {
        if (Interlocked.Exchange(ref BackgroundFlushStarted, 1) != 0)
            return;
        // First tick after two minutes, then every two minutes; the flush task is discarded, and
        // FlushPendingAsync catches its own errors inside its try.
        RetryTimer = new System.Threading.Timer(
            _ => _ = FlushPendingAsync(),
            null,
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(2));
    }

    public static async Task EnqueueAndFlushAsync(
        string eventType,
        long positionMs,
        long? durationMs,
        string seriesId,
        int? seasonNumber,
        int? episodeNumber,
        string? mediaType = null)
    {
        try
        {
            // Unknown event types and series ids that are not positive integers, such as "abc" or
            // "0", are ignored without an event.
            if (!TryMapEventType(eventType, out var mapped) ||
                !int.TryParse(seriesId, out var tmdbId) ||
                tmdbId <= 0)
                return;

            var normalizedMediaType = MediaIdentityKey.NormalizeType(mediaType);
            // Movies carry no season or episode, so both are cleared before the session key and
            // event are built.
            if (normalizedMediaType == "movie")
            {
                seasonNumber = null;
                episodeNumber = null;
            }

            // Milliseconds become whole seconds, clamped to 0..31,536,000 (one year) so the int
            // cast cannot overflow; 125,900 ms gives 125.
            var watched = (int)Math.Clamp(positionMs / 1000, 0, 31_536_000);
            var duration = (int)Math.Clamp((durationMs ?? 0) / 1000, 0, 31_536_000);
            // A position past a known duration is capped, and an unknown duration of 0 leaves the
            // position unchanged.
            if (duration > 0 && watched > duration)
                watched = duration;
            // Completed means an explicit END or at least 90% watched: duration 3000 gives a
            // threshold of 2700, so 2700 watched seconds count. The && binds tighter than ||.
            var completed = mapped == "playback_completed" ||
                            duration > 0 && watched >= (int)Math.Floor(duration * 0.9);
            // Receives the raw event type because the tracker matches PLAY, PAUSE, STOP and END
            // rather than the mapped names.
            var sessionId = Sessions.Resolve(eventType, normalizedMediaType, tmdbId, seasonNumber, episodeNumber);

            await EnqueueEventAsync(new AnalyticsEvent
            {
                EventId = Guid.NewGuid(),
                AnalyticsId = GetOrCreateAnalyticsId(),
                EventType = mapped,
                MediaType = normalizedMediaType,
                TmdbId = tmdbId,
                SeasonNumber = seasonNumber,
                EpisodeNumber = episodeNumber,
                WatchedSeconds = watched,
                DurationSeconds = duration,
                Completed = completed,
                PlaybackSessionId = sessionId,
                ResetScope = null,
                OccurredAtUtc = DateTimeOffset.UtcNow,
                AppVersion = AppVersion,
                SchemaVersion = 3
            }).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            StartupDiagnostics.Write(
                "Analytics enqueue failed; local watch history is unaffected.",
                error);
        }
    }

    public static async Task EnqueueWatchStateResetAsync(
        string mediaType,
        int tmdbId,
        string resetScope,
        int? seasonNumber = null,
        int? episodeNumber = null)
    {
        try
        {
            if (tmdbId <= 0)
                return;

            var normalizedMediaType = MediaIdentityKey.NormalizeType(mediaType);
            // A null scope becomes empty and then fails the check below.
            var normalizedScope = (resetScope ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedScope is not ("title" or "season" or "episode"))
                return;

            // Movie resets always become title scope, whatever scope was passed.
            if (normalizedMediaType == "movie")
            {
                normalizedScope = "title";
                seasonNumber = null;
                episodeNumber = null;
            }
            else if (normalizedScope == "title")
            {
                seasonNumber = null;
                episodeNumber = null;
            }
            else if (normalizedScope == "season")
            {
                // A season reset needs a positive season number, and any episode number is
                // dropped.
                if (seasonNumber is null or <= 0)
                    return;
                episodeNumber = null;
            }
            else if (seasonNumber is null or <= 0 || episodeNumber is null or <= 0)
            {
                // Episode scope needs both a positive season and a positive episode number.
                return;
            }

            // Ends matching in-memory sessions so that later events for the same item get a new
            // session id.
            Sessions.ClearForReset(
                normalizedMediaType,
                tmdbId,
                normalizedScope,
                seasonNumber,
                episodeNumber);

            // Reset events carry no session and zero progress; ResetScope and the event type set
            // them apart from playback rows.
            await EnqueueEventAsync(new AnalyticsEvent
            {
                EventId = Guid.NewGuid(),
                AnalyticsId = GetOrCreateAnalyticsId(),
                EventType = "watch_state_reset",
                MediaType = normalizedMediaType,
                TmdbId = tmdbId,
                SeasonNumber = seasonNumber,
                EpisodeNumber = episodeNumber,
                WatchedSeconds = 0,
                DurationSeconds = 0,
                Completed = false,
                PlaybackSessionId = null,
                ResetScope = normalizedScope,
                OccurredAtUtc = DateTimeOffset.UtcNow,
                AppVersion = AppVersion,
                SchemaVersion = 3
            }).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            StartupDiagnostics.Write(
                "Watch-state reset analytics enqueue failed; local watch history is unaffected.",
                error);
        }
    }

    private static async Task EnqueueEventAsync(AnalyticsEvent item)
    {
        await Sync.WaitAsync().ConfigureAwait(false);
        try
        {
            // The append needs the data directory to exist.
            Directory.CreateDirectory(TalvelioPaths.AppDataDir);
            await File.AppendAllTextAsync(
                OutboxPath,
                JsonSerializer.Serialize(item, Json) + Environment.NewLine).ConfigureAwait(false);
        }
        finally
        {
            Sync.Release();
        }
        // Runs after the gate is released and is awaited, so the caller's task finishes only after
        // this send attempt.
        await FlushPendingAsync().ConfigureAwait(false);
    }

    public static async Task FlushPendingAsync()
    {
        await Sync.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(OutboxPath))
                return;

            // Blank lines are dropped before capping and batching.
            var lines = (await File.ReadAllLinesAsync(OutboxPath).ConfigureAwait(false))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToArray();
            if (lines.Length > MaxOutboxEvents)
            {
                // Keeps the newest rows, so 5200 rows lose the first 200. The file is rewritten at
                // once, so the cap holds even if the send fails.
                lines = lines.Skip(lines.Length - MaxOutboxEvents).ToArray();
                await File.WriteAllLinesAsync(OutboxPath, lines).ConfigureAwait(false);
                StartupDiagnostics.Write(
                    $"Analytics outbox capped at {MaxOutboxEvents} events; oldest queued rows were discarded.");
            }
            // A file holding only blank lines is deleted.
            if (lines.Length == 0)
            {
                TryDeleteOutbox();
                return;
            }

            var batch = new List<AnalyticsEvent>(Math.Min(lines.Length, 100));
            var consumedLines = 0;
            foreach (var line in lines)
            {
                // The limit of 100 counts only parsed events, so corrupt rows can push the number
                // of consumed lines past 100.
                if (batch.Count >= 100)
                    break;

                // Counts every examined row, corrupt ones included, so the rewrite removes them
                // too.
                consumedLines++;
                try
                {
                    var item = JsonSerializer.Deserialize<AnalyticsEvent>(line, Json);
                    if (item is not null)
                        batch.Add(item);
                }
                catch
                {
                    // Skip corrupt rows; the outbox rewrite drops consumed lines.
                }
            }
            // When every consumed row was corrupt, they are removed without sending a request.
            if (batch.Count == 0)
            {
                await RewriteRemainingAsync(lines.Skip(consumedLines)).ConfigureAwait(false);
                return;
            }
            // A trailing slash is trimmed so the path joins with exactly one slash.
            var baseUrl = new BackendOptions().BaseUrl.TrimEnd('/');
            var content = JsonSerializer.Serialize(new { events = batch }, Json);
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                baseUrl + "/analytics/events/batch");
            request.Content = new StringContent(content, Encoding.UTF8, "application/json");
            // Timeouts and network errors throw into the catch below, which leaves the outbox
            // unchanged.
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            // 503 also falls under >= 500; 429 is matched separately. In both cases the rows stay
            // in place.
            if (response.StatusCode is HttpStatusCode.ServiceUnavailable or
                (HttpStatusCode)429 or
                >= HttpStatusCode.InternalServerError)
            {
                // Offline, backup window, or temporary backend error. Events
                // remain queued for a later ordinary flush attempt.
                return;
            }
            // Other failures, such as 4xx, are logged and the batch is dropped, as the backend
            // would reject it again and later events would never be sent.
            if (!response.IsSuccessStatusCode)
            {
                StartupDiagnostics.Write(
                    $"Analytics backend rejected batch with HTTP {(int)response.StatusCode}.");
            }
            // After a success or a rejection the sent lines are removed from the outbox.
            await RewriteRemainingAsync(lines.Skip(consumedLines)).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Offline or backup window is normal. Keep queued events without
            // startup popups.
            if (DiagnosticLog.Verbose)
                StartupDiagnostics.Write("Analytics flush deferred; queued events remain local.", error);
        }
        finally
        {
            Sync.Release();
        }
    }

    /// <summary>
    /// Callers must hold the gate. Non-blank rows are written to a temp file and moved over the
    /// outbox, and the outbox is deleted when none remain.
    /// </summary>
    private static async Task RewriteRemainingAsync(IEnumerable<string> remaining)
    {
        var lines = remaining.Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        if (lines.Length == 0)
        {
            TryDeleteOutbox();
            return;
        }
        var temp = OutboxPath + ".tmp";
        await File.WriteAllLinesAsync(temp, lines).ConfigureAwait(false);
        // Replacing the outbox by a move means a failed write leaves the earlier outbox whole
        // rather than truncated.
        File.Move(temp, OutboxPath, overwrite: true);
    }

    private static void TryDeleteOutbox()
    {
        // Delete errors are ignored, and the file stays for the next flush to read.
        try { File.Delete(OutboxPath); }
        catch { }
    }

    /// <summary>
    /// Returns the id stored on disk when it parses and is not empty, and otherwise creates and
    /// stores a new one. If that store fails, every call creates a different id.
    /// </summary>
    private static Guid GetOrCreateAnalyticsId()
    {
        try
        {
            if (File.Exists(IdentityPath) &&
                Guid.TryParse(File.ReadAllText(IdentityPath).Trim(), out var id) &&
                id != Guid.Empty)
                return id;
        }
        catch { }

        var created = Guid.NewGuid();
        try
        {
            Directory.CreateDirectory(TalvelioPaths.AppDataDir);
            File.WriteAllText(IdentityPath, created.ToString("D"));
        }
        catch { }
        return created;
    }

    private static bool TryMapEventType(string eventType, out string mapped)
    {
        // Matching ignores case. PAUSE and STOP both map to playback_stopped, and any other value
        // maps to an empty string, so the method returns false.
        mapped = eventType.ToUpperInvariant() switch
        {
            "PLAY" => "playback_started",
            "END" => "playback_completed",
            "PAUSE" => "playback_stopped",
            "STOP" => "playback_stopped",
            _ => string.Empty
        };
        return mapped.Length > 0;
    }

    /// <summary>
    /// Serialized with web defaults, as one JSON object per outbox line and as an element of the
    /// batch body's events array.
    /// </summary>
    private sealed class AnalyticsEvent
    {
        public Guid EventId { get; set; }

        public Guid AnalyticsId { get; set; }

        public string EventType { get; set; } = string.Empty;
        public string MediaType { get; set; } = "tv";

        public int TmdbId { get; set; }
        public int? SeasonNumber { get; set; }
        public int? EpisodeNumber { get; set; }

        public int WatchedSeconds { get; set; }
        public int DurationSeconds { get; set; }
        public bool Completed { get; set; }

        public Guid? PlaybackSessionId { get; set; }
        public string? ResetScope { get; set; }
        public DateTimeOffset OccurredAtUtc { get; set; }
        public string AppVersion { get; set; } = string.Empty;
        public int SchemaVersion { get; set; }
    }
}
