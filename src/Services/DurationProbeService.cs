/*
 * A duration is looked up in the cache first, then in watch history once per path, and QueueProbe
 * starts background probes for what remains. The three dictionaries share normalized path keys.
 * _cache holds positive durations, _dbChecked marks paths whose history lookup is done, and
 * _pending holds the running probe task per path. _probeSlots caps probes at two running together.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace SolriRen.Services;

/// <summary>
/// Resolves known playback durations from the in-memory cache, the
/// watch-history record, or a background LibVLC probe of the file.
/// </summary>
public sealed class DurationProbeService
{
    private readonly ConcurrentDictionary<string, long> _cache = new(PathKey.Comparer);
    private readonly ConcurrentDictionary<string, byte> _dbChecked = new(PathKey.Comparer);
    private readonly ConcurrentDictionary<string, Task> _pending = new(PathKey.Comparer);
    private readonly SemaphoreSlim _probeSlots = new(2, 2);

    public long GetKnownDuration(string? path)
    {
        string normalized = PathKey.Normalize(path);
        if (normalized.Length == 0) return 0L;
        if (_cache.TryGetValue(normalized, out long cached) && cached > 0L) return cached;
        // A path whose history was already looked up returns 0 without another query. Until
        // RememberDuration or a probe fills the cache, an unknown duration normally costs one
        // history query.
        if (_dbChecked.ContainsKey(normalized)) return 0L;
        long fromDb = 0L;
        try { fromDb = WatchHistoryDb.GetMaxDurationMsSmart(normalized); } catch { }
        _dbChecked[normalized] = 0;
        if (fromDb > 0L) _cache[normalized] = fromDb;
        return fromDb;
    }

    public void RememberDuration(string? path, long durationMs, string source = "player")
    {
        string normalized = PathKey.Normalize(path);
        if (normalized.Length == 0 || durationMs <= 0L) return;
        if (_cache.TryGetValue(normalized, out long current) && current == durationMs) return;
        _cache[normalized] = durationMs;
        // Only memory is updated here. Marking the path as checked stops GetKnownDuration from
        // querying history for it afterwards.
        _dbChecked[normalized] = 0;
    }
    public void QueueProbe(string? path, Action<string, long>? completed = null)
    {
        string key = PathKey.Normalize(path);
        if (key.Length == 0 || !File.Exists(key)) return;
        // A cached duration invokes the callback at once on the calling thread and starts no
        // probe.
        if (_cache.TryGetValue(key, out long cached) && cached > 0L) { completed?.Invoke(key, cached); return; }
        // The caller's context is captured so the completion callback can be posted back to it,
        // such as a UI thread.
        SynchronizationContext? callbackContext = SynchronizationContext.Current;
        _pending.GetOrAdd(key, _ => ProbeAndNotifyAsync(key, callbackContext, completed));
    }

    private async Task ProbeAndNotifyAsync(string path, SynchronizationContext? callbackContext, Action<string, long>? completed)
    {
        await _probeSlots.WaitAsync().ConfigureAwait(false);
        long duration = 0L;
        try
        {
            await Task.Run(async () =>
            {
                using var engine = new LibVLC();
                using var media = new Media(engine, path, FromType.FromPath);
                // Parse errors and the 2500 ms timeout are swallowed, so whatever Duration reports
                // afterwards decides the result.
                try { await media.Parse(MediaParseOptions.ParseLocal, timeout: 2500).ConfigureAwait(false); }
                catch { }
                try { duration = media.Duration; }
                catch { duration = 0; }
            }).ConfigureAwait(false);
            // Only positive durations are cached, persisted and reported. When the probe finds
            // nothing, completed is not called.
            if (duration > 0L)
            {
                _cache[path] = duration;
                try { WatchHistoryDurationStore.Remember(path, duration); } catch { }
                if (completed is not null)
                {
                    if (callbackContext is not null) callbackContext.Post(_ => completed(path, duration), null);
                    else completed(path, duration);
                }
            }
        }
        finally
        {
            _probeSlots.Release();
            // Removing the pending entry lets a later QueueProbe retry a path whose probe found
            // nothing.
            _pending.TryRemove(path, out _);
        }
    }
}
