namespace SolriRen.Services;

/// <summary>
/// Client-local analytics session identifiers.
///
/// Session ids are deliberately process-local and in-memory. They group the
/// start/pause/stop/end rows for one natural resume lifecycle, but they are
/// not derived from account identity and are not persisted as a user history.
/// </summary>
internal sealed class PlaybackAnalyticsSessionTracker
{
    /// <summary>
    /// Identifies one playing item; movie keys never hold season or episode, so movie sessions
    /// match whatever numbers were passed.
    /// </summary>
    private readonly record struct SessionKey(
        string MediaType,
        int TmdbId,
        int? SeasonNumber,
        int? EpisodeNumber)
    {
        internal static SessionKey Create(
            string mediaType,
            int tmdbId,
            int? seasonNumber,
            int? episodeNumber)
        {
            var normalizedMediaType = MediaIdentityKey.NormalizeType(mediaType);
            if (normalizedMediaType == "movie")
            {
                seasonNumber = null;
                episodeNumber = null;
            }
            return new SessionKey(normalizedMediaType, tmdbId, seasonNumber, episodeNumber);
        }
    }

    private readonly object _gate = new();
    private readonly Dictionary<SessionKey, Guid> _active = new();

    internal Guid? Resolve(
        string eventType,
        string mediaType,
        int tmdbId,
        int? seasonNumber,
        int? episodeNumber)
    {
        // Null or padded event types are accepted; anything else gets no session id.
        var normalizedType = (eventType ?? string.Empty).Trim().ToUpperInvariant();
        if (normalizedType != "PLAY" && normalizedType != "PAUSE" &&
            normalizedType != "STOP" && normalizedType != "END")
            return null;

        var key = SessionKey.Create(mediaType, tmdbId, seasonNumber, episodeNumber);
        lock (_gate)
        {
            // DraviVex is effectively single-stream at a time. A new PLAY
            // closes any unfinished previous session and starts a fresh one,
            // including Resume/Start-Over inside the same title or series.
            if (normalizedType == "PLAY")
            {
                // Every other key is dropped so only the item being played keeps a session.
                foreach (var existing in _active.Keys.Where(existing => existing != key).ToArray())
                    _active.Remove(existing);
            }

            // PAUSE or STOP with no open session still gets a fresh id, so each row carries one.
            if (!_active.TryGetValue(key, out var sessionId))
            {
                sessionId = Guid.NewGuid();
                _active[key] = sessionId;
            }

            // STOP and END return the id and then close it; the next PLAY on the same key gets a
            // new id.
            if (normalizedType is "STOP" or "END")
                _active.Remove(key);

            return sessionId;
        }
    }

    internal void ClearForReset(
        string mediaType,
        int tmdbId,
        string scope,
        int? seasonNumber,
        int? episodeNumber)
    {
        // Scope is normalized here too because the caller may pass it unnormalized.
        var normalizedMediaType = MediaIdentityKey.NormalizeType(mediaType);
        var normalizedScope = (scope ?? string.Empty).Trim().ToLowerInvariant();
        lock (_gate)
        {
            // Title removes every session of the item, season matches on season only, episode on
            // both numbers.
            foreach (var key in _active.Keys.Where(key =>
                         key.TmdbId == tmdbId &&
                         string.Equals(
                             key.MediaType,
                             normalizedMediaType,
                             StringComparison.Ordinal) &&
                         (normalizedScope == "title" ||
                          normalizedScope == "season" &&
                          key.SeasonNumber == seasonNumber ||
                          normalizedScope == "episode" &&
                          key.SeasonNumber == seasonNumber &&
                          key.EpisodeNumber == episodeNumber)).ToArray())
            {
                _active.Remove(key);
            }
        }
    }

    internal int ActiveCount
    {
        get
        {
            lock (_gate)
                return _active.Count;
        }
    }
}
