/*
 * Manages the main form's playback plumbing around one LibVLC instance and player: a timer-driven
 * resume seek, watch-history logging, fullscreen keys, title-card indexing and refresh, and
 * rebuilding the player when the subtitle style changes. A resume seek is stored as a target time
 * plus the file it belongs to, and the timer applies it only once that file is actually playing. A
 * subtitle style change goes through a debounce timer, then the player and LibVLC are torn down
 * and rebuilt, and the same media is reopened at the captured position with its tracks, delays,
 * volume and rate. _isSwitchingMedia is raised during that rebuild so playback events from the old
 * player are not logged. Settings are shown in a loop where a Retry result applies the settings
 * and reopens the dialog.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolriRen.Models;
using SolriRen.Services;
using SolriRen.Services.AiSubtitles;

namespace SolriRen
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Target language of the running AI subtitle stream, or null when none runs; a player
        /// rebuild reads it to restart streaming for the same language.
        /// </summary>
        private AiSubtitleTargetLanguage? _aiSubtitleStreamingTargetLanguage;

        private LibVLC _libVLC;
        private MediaPlayer _mediaPlayer;
        private SyncButton btnSync;
        private VideoView videoViewPlayer;
        private Button btnFullScreen;
        private Panel cardContainer; 
        /// <summary>
        /// Used by the library sync button as its fallback folder when the configured library
        /// folder is empty or missing.
        /// </summary>
        string _lastSelectedPath;   // last selected folder path
        private string _currentVideoPath;
        /// <summary>
        /// Volatile, so every read sees the latest write without a lock; while true,
        /// LogPlaybackEvent records nothing.
        /// </summary>
        private volatile bool _isSwitchingMedia;
        private volatile bool _isEndingMedia;
        private EpisodeContext _currentEpisodeContext;
        /// <summary>
        /// Resume target in milliseconds, paired with _pendingResumeSeekPath; it is applied only if
        /// that path is still the current video when playback starts.
        /// </summary>
        private long? _pendingResumeSeekMs;
        private string _pendingResumeSeekPath;
        private const int FsStatusShowMs = 2500;
        private Form _fsForm;
        private FullscreenControllerOverlay _fullscreenController;
        private BottomControlBarForm _bottomBarForm;
        private bool _isFullscreen = false;
        private FloatingControlState _floatingControlState = FloatingControlState.None;
        private bool _bottomPopupActive;
        private bool _pendingResponsiveLayout;
        private Media _currentMedia;
        private Panel _topMenuRow;
        private MenuTextButton _btnHistory;
        private MenuTextButton _btnSettings;
        private RoundWindowButton _btnMaximize;
        private bool _mpStateEventsHooked;
        /// <summary>
        /// Created lazily by SchedulePendingResumeSeek and reused for every later resume; it ticks
        /// on the UI thread.
        /// </summary>
        private System.Windows.Forms.Timer _resumeSeekTimer;
        /// <summary>
        /// Counts timer ticks for the current resume; TryApplyPendingResumeSeek gives up after 12.
        /// </summary>
        private int _resumeSeekAttempts;
        /// <summary>
        /// Cached playback time and length; LogPlaybackEvent prefers these over live player values,
        /// so they can still be logged after the player has stopped.
        /// </summary>
        private long _lastKnownTimeMs;
        private long _lastKnownLengthMs;
        /// <summary>
        /// Used with the last logged time to drop a repeat of the same event type within 500 ms.
        /// </summary>
        private string _lastLoggedEventType;

        private const int RESUME_SEEK_TIMER_MS = 250;
        /// <summary>
        /// Latest style requested while the debounce runs; each request overwrites it, so only the
        /// last one is applied.
        /// </summary>
        private SubtitleStyleSettings _pendingSubtitleStyle;
        /// <summary>
        /// Guard so only one player rebuild runs at a time; a tick that arrives during a rebuild
        /// leaves the pending style in place.
        /// </summary>
        private bool _subtitleRecreationActive;

        /// <summary>
        /// Starts or restarts polling for the pending resume seek; it does nothing unless a
        /// positive target is set, and the tick handler is attached only when the timer is first
        /// created.
        /// </summary>
        private void SchedulePendingResumeSeek()
        {
            try
            {
                if (!_pendingResumeSeekMs.HasValue || _pendingResumeSeekMs.Value <= 0)
                    return;

                if (_resumeSeekTimer == null)
                {
                    _resumeSeekTimer = new System.Windows.Forms.Timer();
                    _resumeSeekTimer.Interval = RESUME_SEEK_TIMER_MS;
                    _resumeSeekTimer.Tick += (_, __) => TryApplyPendingResumeSeek();
                }
                _resumeSeekAttempts = 0;
                // Stop before Start restarts the interval, so the first attempt comes one full
                // interval after this call.
                _resumeSeekTimer.Stop();
                _resumeSeekTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Timer tick that applies the pending resume seek once the expected file is playing; every
        /// path that gives up stops the timer and clears the pending state.
        /// </summary>
        private void TryApplyPendingResumeSeek()
        {
            try
            {
                if (_resumeSeekTimer == null) return;
                if (!_pendingResumeSeekMs.HasValue || _pendingResumeSeekMs.Value <= 0)
                {
                    _resumeSeekTimer.Stop();
                    return;
                }

                if (_mediaPlayer == null)
                {
                    _resumeSeekTimer.Stop();
                    return;
                }

                _resumeSeekAttempts++;
                // With 250 ms ticks, 12 attempts give playback about 3 seconds to start before the
                // resume is dropped.
                if (_resumeSeekAttempts > 12)
                {
                    _resumeSeekTimer.Stop();
                    ClearPendingResumeSeek();
                    return;
                }

                var current = _currentVideoPath;
                // Paths are compared case-insensitively, so the same file opened under different
                // letter case still gets its resume.
                if (string.IsNullOrWhiteSpace(current) ||
                    !string.Equals(current, _pendingResumeSeekPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Wrong file opened meanwhile; drop the pending seek.
                    _resumeSeekTimer.Stop();
                    ClearPendingResumeSeek();
                    return;
                }

                if (!_mediaPlayer.IsPlaying)
                {
                    // Wait until playback actually started so we can seek.
                    return;
                }

                var target = _pendingResumeSeekMs.Value;
                if (target < 0) target = 0;

                long length = 0;
                // Length can be unknown (0 or negative) right after start; the clamp below applies
                // only when it is positive, e.g. target 7 200 000 with length 3 600 000 seeks to 3
                // 600 000.
                try { length = _mediaPlayer.Length; } catch { length = 0; }
                if (length > 0 && target > length)
                    target = length;

                try
                {
                    _mediaPlayer.Time = target;
                    _lastKnownTimeMs = target;
                    PlaybackDiagnostics.Write($"Resume seek applied. path={current}, targetMs={target}, lengthMs={length}");
                }
                catch (Exception ex)
                {
                    PlaybackDiagnostics.Write($"Resume seek attempt failed. path={current}, targetMs={target}", ex);
                    // Returns with the timer still running, so the next tick retries until the
                    // attempt limit.
                    return;
                }

                _resumeSeekTimer.Stop();
                ClearPendingResumeSeek();
            }
            catch
            {
                try { _resumeSeekTimer?.Stop(); } catch { }
                ClearPendingResumeSeek();
            }
        }

        private void ClearPendingResumeSeek()
        {
            _pendingResumeSeekMs = null;
            _pendingResumeSeekPath = null;
            _resumeSeekAttempts = 0;
        }

        /// <summary>
        /// Records a playback event for the current file in the watch-history database and the
        /// analytics queue, then refreshes that file's card; every failure is swallowed.
        /// </summary>
        private void LogPlaybackEvent(string type, bool preferCached)
        {
            try
            {
                if (_isSwitchingMedia) return;

                if (_mediaPlayer == null) return;

                var path = _currentVideoPath;
                if (string.IsNullOrWhiteSpace(path)) return;
                if (!File.Exists(path)) return;

                var now = DateTime.UtcNow;
                // Drops a repeat of the same type within 500 ms; different types are always
                // logged.
                if (type == _lastLoggedEventType
                    && (now - _lastLoggedEventTimeUtc).TotalMilliseconds < 500)
                    return;

                // preferCached uses the cached position when one is known, e.g. cached 42 000
                // while the live Time already reads 0 after a stop.
                long timeMs = preferCached && _lastKnownTimeMs > 0
                    ? _lastKnownTimeMs
                    : _mediaPlayer.Time;
                if (timeMs < 0) timeMs = 0;

                long lenMs = _lastKnownLengthMs > 0
                    ? _lastKnownLengthMs
                    : _mediaPlayer.Length;
                if (lenMs < 0) lenMs = 0;

                // A time past the known length is clamped, e.g. time 61 000 with length 60 000
                // logs 60 000.
                if (lenMs > 0 && timeMs > lenMs) timeMs = lenMs;

                var ctx = _currentEpisodeContext;
                // Falls back to the context indexed by raw path when no episode context is set for
                // the current playback.
                if (ctx == null && path != null)
                    _contextByPath.TryGetValue(path, out ctx);

                // SeriesId becomes an int only when it parses and is positive, e.g. "42" gives 42
                // while "0", "abc" or null give null.
                int? idInt =
                    int.TryParse(ctx?.SeriesId, out var n) && n > 0
                        ? n
                        : null;

                WatchHistoryDb.InsertEvent(
                    path,
                    type,
                    timeMs,
                    lenMs > 0 ? lenMs : null,

                    ctx?.EpisodeId,
                    ctx?.SeriesId,
                    ctx?.SeasonNumber,
                    ctx?.EpisodeNumber,
                    ctx?.MediaType,

                    idInt,
                    ctx?.Title
                );

                // Not awaited, so the analytics flush runs without blocking this handler.
                SolriRen.Services.PlaybackAnalytics.EnqueueAndFlushAsync(
                    type,
                    timeMs,
                    lenMs > 0 ? lenMs : null,
                    ctx?.SeriesId,
                    ctx?.SeasonNumber,
                    ctx?.EpisodeNumber,
                    ctx?.MediaType
                );

                // Updated only after both writes succeed, so a failed insert does not suppress the
                // next identical event.
                _lastLoggedEventType = type;
                _lastLoggedEventTimeUtc = now;

                RefreshWatchUiForFile(path);
            }
            catch { }
        }

        /// <summary>
        /// Runs the action on the UI thread, posting it with BeginInvoke when called from another
        /// thread; it does nothing once the form is disposed, and exceptions are swallowed.
        /// </summary>
        private void SafeUi(Action a)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch { }
        }
        
        // ENSURE RESPONSIVITY WHEN MAXIMIZED (2nd Title bar window option "Maximize window")

        private void ConfigureMainWindowMaximizeMode()
        {
            // Do not use WinForms MaximizeBox: it adds standard caption painting.
            // The borderless form remains maximizable through the XP-style button below.
            MaximizeBox = false;

            // The custom button is shown and enabled only when it exists and is not disposed; the
            // menu row is laid out either way.
            if (_btnMaximize != null && !_btnMaximize.IsDisposed)
            {
                _btnMaximize.Visible = true;
                _btnMaximize.Enabled = true;
                _btnMaximize.TabStop = false;
            }

            LayoutTopMenuRow();
        }

        // FUNCTIONS FOR RELOCATING THE CARDS


        private void WirePlayerEventsForFullscreen()
        {
            // Removing before adding keeps one handler when this wiring runs more than once.
            if (btnFullScreen != null)
            {
                btnFullScreen.Click -= BtnFullScreen_Click;
                btnFullScreen.Click += BtnFullScreen_Click;
            }

            // KeyPreview routes keys to the form before focused child controls, so the shortcuts
            // below work whatever control has focus.
            KeyPreview = true;
            KeyDown -= Form1_KeyDown;
            KeyDown += Form1_KeyDown;
        }

        private void BtnFullScreen_Click(object sender, EventArgs e)
        {
            ToggleFullScreen();
        }

        /// <summary>
        /// Fullscreen-only shortcuts: Escape exits, Space toggles play and pause, Left and Right
        /// seek by 10 seconds; outside fullscreen every key passes through.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            if (!_isFullscreen) return;
            if (_mediaPlayer == null) return;

            if (e.KeyCode == Keys.Escape)
            {
                ExitFullScreen();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Space)
            {
                try
                {
                    if (_mediaPlayer.IsPlaying) _mediaPlayer.Pause();
                    else _mediaPlayer.Play();
                }
                catch { }
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Left)
            {
                // Backward seeks clamp at zero, e.g. a time of 4 000 moves to 0, not -6 000.
                try { _mediaPlayer.Time = Math.Max(_mediaPlayer.Time - 10_000, 0); } catch { }
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Right)
            {
                // Seek forward 10 s, clamped to Length only while Length is known.
                try { MediaPlayerCommands.SeekRelativeMs(_mediaPlayer, 10_000); } catch { }
                e.Handled = true;
                return;
            }
        }

        // Entitlements (real-time UI reaction)
        private void WireEntitlementEvents()
        {
            // Changed is a static event, so it keeps this form reachable until
            // UnwireEntitlementEvents removes the handler.
            SolriRen.Services.EntitlementService.Changed += EntitlementService_Changed;
        }

        private void UnwireEntitlementEvents()
        {
            SolriRen.Services.EntitlementService.Changed -= EntitlementService_Changed;
        }

        /// <summary>
        /// The event may be raised off the UI thread; in that case ApplyEntitlements is posted to
        /// the UI thread instead of run directly.
        /// </summary>
        private void EntitlementService_Changed(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(ApplyEntitlements)); } catch { }
                return;
            }
            ApplyEntitlements();
        }

        private void ApplyEntitlements()
        {
            // Only ad panel updates remain
            EnsureAdvertPanel();
            PositionAdvertPanel();

            // The flag is set before the call so HandleResponsiveResize treats this as a pending
            // layout pass.
            _pendingResponsiveLayout = true;
            try { HandleResponsiveResize(); } catch { }
            _btnHistory?.Invalidate();
        }

        /// <summary>
        /// Refreshes each TitleCard directly inside the card container; a failure on one card is
        /// swallowed and the others still refresh.
        /// </summary>
        internal void RefreshAllTitleCardsFromDb()
        {
            if (cardContainer == null) return;

            foreach (Control c in cardContainer.Controls)
            {
                if (c is TitleCard t)
                {
                    try { t.RefreshAllFromDb(); t.Invalidate(true); } catch { }
                }
            }
        }

        /// <summary>
        /// Refreshes the single card that holds this file, marshalling itself to the UI thread
        /// first; when fullscreen it also passes the resolved season and episode to the bottom bar.
        /// </summary>
        private void RefreshWatchUiForFile(string filePath)
        {
            if (cardContainer == null) return;
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<string>(RefreshWatchUiForFile), filePath); } catch { }
                return;
            }

            // The lookup uses the same normalized key that IndexTitleCard stores, so path spelling
            // differences still find the card.
            var p = PathKey.Normalize(filePath);
            if (!_titleCardByEpisodePath.TryGetValue(p, out var card))
                return;

            if (card.IsDisposed)
                return;

            try { card.RefreshEpisodeFromDb(filePath); } catch { }

            try
            {
                if (_isFullscreen && _bottomBarForm != null && !_bottomBarForm.IsDisposed
                    && card.TryResolveSeasonEpisodeForPath(filePath, out var s, out var e))
                {
                    _bottomBarForm.SetContext(card.Structure, s, e);
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps every episode path of a card, from the flat list and from each season list, to that
        /// card and its episode context; a null season list counts as empty.
        /// </summary>
        private void IndexTitleCard(TitleCard card)
        {
            foreach (var ep in card.Structure.Episodes.Concat(
                         card.Structure.EpisodesBySeason.Values.SelectMany(items => items ?? new List<EpisodeInfo>())))
            {
                var p = PathKey.Normalize(ep.Path);
                // Episodes whose path normalizes to an empty key are skipped; a path already held
                // by another card is taken over by this one.
                if (p.Length > 0)
                {
                    _titleCardByEpisodePath[p] = card;
                    // A selection by path and the next episode find the card's full context.
                    _contextByPath[ep.Path] = CardContext(card.Structure, ep);
                }
            }
        }

        /// <summary>
        /// Removes only the entries that still point to this card, so a path since claimed by
        /// another card keeps its mapping.
        /// </summary>
        private void UnindexTitleCard(TitleCard card)
        {
            foreach (var ep in card.Structure.Episodes.Concat(
                         card.Structure.EpisodesBySeason.Values.SelectMany(items => items ?? new List<EpisodeInfo>())))
            {
                var p = PathKey.Normalize(ep.Path);
                if (p.Length > 0 && _titleCardByEpisodePath.TryGetValue(p, out var mapped) && ReferenceEquals(mapped, card))
                    _titleCardByEpisodePath.Remove(p);
            }
        }

        /// <summary>
        /// Debounces style requests: each call stores the latest style and restarts the timer, so
        /// fast repeated clicks cause one rebuild; the handler is removed before being added so it
        /// is attached once.
        /// </summary>
        private void RequestSubtitleStyleChange(SubtitleStyleSettings style)
        {
            _pendingSubtitleStyle = style;
            _subtitleRecreateDebounce.Stop();
            _subtitleRecreateDebounce.Tick -= SubtitleRecreateDebounce_Tick;
            _subtitleRecreateDebounce.Tick += SubtitleRecreateDebounce_Tick;
            _subtitleRecreateDebounce.Start();
        }

        /// <summary>
        /// Takes the pending style and rebuilds the player; a style stored during the rebuild
        /// restarts the debounce afterwards.
        /// </summary>
        private async void SubtitleRecreateDebounce_Tick(object sender, EventArgs e)
        {
            _subtitleRecreateDebounce.Stop();
            if (_subtitleRecreationActive || _pendingSubtitleStyle is null) return;
            var style = _pendingSubtitleStyle;
            _pendingSubtitleStyle = null;
            await RecreatePlayerWithSubtitleStyleAsync(style);
            // If the latest click arrived while the old player was being
            // disposed, apply it once the UI has been switched to the new one.
            if (_pendingSubtitleStyle is not null)
            {
                _subtitleRecreateDebounce.Stop();
                _subtitleRecreateDebounce.Start();
            }
        }

        /// <summary>
        /// Rebuilds LibVLC and the player with a new subtitle style and reopens the current media
        /// where it was; AI subtitle streaming is stopped first and restarted for the same language
        /// once the new player is in place.
        /// </summary>
        private async Task RecreatePlayerWithSubtitleStyleAsync(SubtitleStyleSettings style)
        {
            if (_mediaPlayer is null
                || _libVLC is null
                || _subtitleRecreationActive)
                return;

            _subtitleRecreationActive = true;
            var aiTargetToRestore = _aiSubtitleStreamingTargetLanguage;
            if (aiTargetToRestore.HasValue)
            {
                try
                {
                    await StopAiSubtitleStreamingAsync(restoreEmbeddedSubtitles: false)
                        .ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    PlaybackDiagnostics.Write(
                        "AI subtitle suspension before player recreation failed.",
                        ex);
                }
            }

            // The old objects are kept locally because the fields are overwritten with the new
            // instances below.
            var oldPlayer = _mediaPlayer;
            var oldLibVlc = _libVLC;
            var oldMedia = _currentMedia;
            try
            {
                // Preserve exactly what the viewer currently sees and hears:
                // capture the current state, recreate LibVLC with the new
                // subtitle style and a fresh player, then reopen the SAME
                // current file at the SAME position and reapply the equalizer.
                PlayerSnapshot snapshot = CapturePlayerSnapshot(oldPlayer);
                // Raised before stopping so the stop of the old player is not logged as a watch
                // event; the finally block always lowers it.
                _isSwitchingMedia = true;
                // The view is detached before the player is stopped and disposed, so it never
                // holds a disposed player.
                videoViewPlayer.MediaPlayer = null;
                oldPlayer.Stop();
                oldMedia?.Dispose();
                _currentMedia = null;
                oldPlayer.Dispose();
                oldLibVlc.Dispose();

                // Subtitle style is applied when the LibVLC instance is created, which is why a
                // new instance and player are built rather than reconfiguring the old one.
                _libVLC = SubtitleStyleEngine.Create(style);
                _mediaPlayer = new MediaPlayer(_libVLC);
                BindMediaPlayerEvents(_mediaPlayer);
                // Cleared so HookMediaPlayerStateEventsOnce attaches the state handlers to the new
                // player instead of treating them as already hooked.
                _mpStateEventsHooked = false;
                HookMediaPlayerStateEventsOnce();
                videoViewPlayer.MediaPlayer = _mediaPlayer;
                _fullscreenController?.RebindPlayer(_mediaPlayer);
                RecreateBottomBarForPlayer();

                // A null snapshot means the old player had no media, so nothing is reopened.
                if (snapshot is not null)
                {
                    _currentMedia = new Media(_libVLC, snapshot.Mrl, FromType.FromLocation);
                    _mediaPlayer.Media = _currentMedia;
                    // The snapshot is restored only when Play reports that playback started.
                    if (_mediaPlayer.Play())
                        await RestorePlayerSnapshotAsync(_mediaPlayer, snapshot);
                }
                ApplyEqualizerAfterPlayerRecreation();
            }
            catch (Exception ex)
            {
                PlaybackDiagnostics.Write("[SubtitleStyleEngine] recreation failed.", ex);
            }
            finally
            {
                _isSwitchingMedia = false;
                _subtitleRecreationActive = false;
            }

            // AI streaming restarts only if the form is still alive and media is loaded; when it
            // cannot, the target language is cleared so it is not treated as running.
            if (aiTargetToRestore.HasValue
                && !IsDisposed
                && !Disposing
                && _mediaPlayer is not null
                && _currentMedia is not null
                && !string.IsNullOrWhiteSpace(_currentVideoPath))
            {
                try
                {
                    var (restored, failureReason) =
                        await StartAiSubtitleStreamingAsync(aiTargetToRestore.Value)
                            .ConfigureAwait(true);
                    if (!restored)
                    {
                        _aiSubtitleStreamingTargetLanguage = null;
                        PlaybackDiagnostics.Write(
                            $"AI subtitle restore after player recreation skipped: {failureReason}");
                    }
                }
                catch (Exception ex)
                {
                    _aiSubtitleStreamingTargetLanguage = null;
                    PlaybackDiagnostics.Write(
                        "AI subtitle restore after player recreation failed.",
                        ex);
                }
            }
        }

        /// <summary>
        /// Reads the state to restore, using reflection for track ids and delays so a missing
        /// property falls back to -1 or 0; returns null when no MRL is set.
        /// </summary>
        private static PlayerSnapshot CapturePlayerSnapshot(MediaPlayer p)
        {
            var mrl = p.Media?.Mrl; if (string.IsNullOrWhiteSpace(mrl)) return null;
            int sid = ReadInt(p, "Spu", -1), aid = ReadInt(p, "AudioTrack", -1);
            // Track names are stored with the ids so the restore can match tracks by name in the
            // new instance.
            return new PlayerSnapshot(mrl, Math.Max(0L, p.Time), p.State == VLCState.Paused,
                p.Volume, p.Mute, p.Rate, ReadLong(p, "SpuDelay"), ReadLong(p, "AudioDelay"),
                sid, TrackName(p, "SpuDescription", sid), aid, TrackName(p, "AudioTrackDescription", aid));
        }

        /// <summary>
        /// Polls every 50 ms, at most 100 times (about 5 seconds), until the media reports a length
        /// and has left Opening and Buffering; then it restores settings in order and seeks last.
        /// </summary>
        private static async Task RestorePlayerSnapshotAsync(MediaPlayer p, PlayerSnapshot s)
        {
            // A fresh LibVLC instance must finish opening before track and
            // seek operations are honoured by libvlccore.
            for (var attempt = 0; attempt < 100 && (p.Length <= 0 || p.State is VLCState.Opening or VLCState.Buffering); attempt++)
                await Task.Delay(50);
            p.Volume = s.Volume; p.Mute = s.Mute;
            if (s.Rate > 0) p.SetRate(s.Rate);
            WriteLong(p, "SpuDelay", s.SpuDelay); WriteLong(p, "AudioDelay", s.AudioDelay);
            RestoreTrack(p, "Spu", "SpuDescription", s.SpuId, s.SpuName);
            RestoreTrack(p, "AudioTrack", "AudioTrackDescription", s.AudioId, s.AudioName);
            // The seek stays inside the media, e.g. time 90 000 with length 60 000 seeks to 59
            // 999; if the length is still 0 it seeks to 0.
            p.Time = Math.Min(s.Time, Math.Max(0L, p.Length - 1));
            if (s.Paused) p.SetPause(true);
        }

        /// <summary>
        /// Lists a track-description property through reflection as id and name pairs, using Title
        /// when there is no Name; a missing id becomes -1 and a missing name an empty string.
        /// </summary>
        private static IEnumerable<(int Id, string Name)> Tracks(MediaPlayer p, string property)
        {
            if (p.GetType().GetProperty(property)?.GetValue(p) is not System.Collections.IEnumerable values) yield break;
            foreach (var item in values)
            {
                var type = item.GetType();
                int id = Convert.ToInt32(type.GetProperty("Id")?.GetValue(item) ?? -1);
                object name = type.GetProperty("Name")?.GetValue(item) ?? type.GetProperty("Title")?.GetValue(item);
                yield return (id, Convert.ToString(name) ?? "");
            }
        }

        /// <summary>
        /// Returns null when no track has the id, because FirstOrDefault yields the default tuple.
        /// </summary>
        private static string TrackName(MediaPlayer p, string property, int id) =>
            Tracks(p, property).FirstOrDefault(x => x.Id == id).Name;

        /// <summary>
        /// Chooses a track in the new player by case-insensitive name first, then by the old id;
        /// when neither matches, the current track is left alone.
        /// </summary>
        private static void RestoreTrack(MediaPlayer p, string target, string descriptions, int oldId, string name)
        {
            var tracks = Tracks(p, descriptions).ToList();
            var match = tracks.FirstOrDefault(x => !string.IsNullOrWhiteSpace(name)
                && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            // Tracks never yields a null name, so only the default tuple equals default here and
            // it means no match.
            if (match == default) match = tracks.FirstOrDefault(x => x.Id == oldId);
            if (match != default) WriteInt(p, target, match.Id);
        }

        /// <summary>
        /// Reflection read with a fallback for a missing property, a null value or a failed
        /// conversion.
        /// </summary>
        private static int ReadInt(MediaPlayer p, string n, int fallback)
        {
            try { return Convert.ToInt32(p.GetType().GetProperty(n)?.GetValue(p) ?? fallback); }
            catch { return fallback; }
        }

        private static long ReadLong(MediaPlayer p, string n)
        {
            try { return Convert.ToInt64(p.GetType().GetProperty(n)?.GetValue(p) ?? 0L); }
            catch { return 0L; }
        }

        private static void WriteInt(MediaPlayer p, string n, int value) => WriteValue(p, n, value);
        private static void WriteLong(MediaPlayer p, string n, long value) => WriteValue(p, n, value);

        /// <summary>
        /// Sets a writable property after converting the value to its type; otherwise calls a Set
        /// method with that suffix, e.g. "SpuDelay" becomes SetSpuDelay; when neither exists
        /// nothing happens.
        /// </summary>
        private static void WriteValue(MediaPlayer p, string n, object value)
        {
            var property = p.GetType().GetProperty(n);
            if (property?.CanWrite == true) { property.SetValue(p, Convert.ChangeType(value, property.PropertyType)); return; }
            p.GetType().GetMethod("Set" + n)?.Invoke(p, [value]);
        }

        private void ApplyEqualizerAfterPlayerRecreation()
        {
            _fullscreenController?.ReapplyEqualizer();
        }

        /// <summary>
        /// Replaces the fullscreen bottom bar with one bound to the new player, only while
        /// fullscreen, restoring its event handlers, popup state and visibility.
        /// </summary>
        private void RecreateBottomBarForPlayer()
        {
            if (!_isFullscreen || _mediaPlayer == null || _fsForm == null)
                return;

            // Read before disposal so a bar that was hidden comes back hidden.
            var wasShowing = _bottomBarForm?.IsBarVisible ?? false;
            try
            {
                _bottomBarForm?.Close();
                _bottomBarForm?.Dispose();
            }
            catch (Exception ex)
            {
                PlaybackDiagnostics.Write("Old bottom bar disposal failed.", ex);
            }

            _bottomBarForm = new BottomControlBarForm(_mediaPlayer) { Owner = _fsForm };
            _bottomBarForm.EpisodePathClicked += BottomBarForm_EpisodePathClicked;
            _bottomBarForm.Interaction += KeepBottomBarVisible;
            _bottomBarForm.EqualizerRequested += ToggleBottomEqualizer;
            _bottomBarForm.SubtitlesRequested += ToggleBottomSubtitles;
            _bottomBarForm.StatusRequested += text => ShowFsStatus(text, FsStatusShowMs);
            _bottomBarForm.Show();
            LayoutBottomBar();
            // Re-marks the open equalizer or subtitle popup on the new bar so its buttons match
            // what is shown.
            if (_bottomPopupActive)
                _bottomBarForm.SetPopupState(
                    _floatingControlState == FloatingControlState.Equalizer,
                    _floatingControlState == FloatingControlState.Subtitles);
            if (!wasShowing)
                _bottomBarForm.HideBar(immediate: true);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            InstallSyncAndSettingsPolish();
        }

        /// <summary>
        /// One-time setup after the form is first shown: swaps in the sync handler with feedback
        /// and replaces the settings button with one that opens the Apply-aware settings loop.
        /// </summary>
        private void InstallSyncAndSettingsPolish()
        {
            if (_syncSettingsPolishInstalled)
                return;
            _syncSettingsPolishInstalled = true;

            // The old click handler is removed so one click does not run both handlers.
            if (btnSync != null && !btnSync.IsDisposed)
            {
                btnSync.Click -= BtnSync_Click;
                btnSync.Click += BtnSync_ClickWithFeedback;
            }

            if (_topMenuRow != null && !_topMenuRow.IsDisposed
                && _btnSettings != null && !_btnSettings.IsDisposed)
            {
                var oldSettings = _btnSettings;
                // The new button is added at the end of the row and LayoutTopMenuRow then places
                // it.
                _topMenuRow.Controls.Remove(oldSettings);
                oldSettings.Dispose();
                _btnSettings = new MenuTextButton("SETTINGS");
                _btnSettings.Click += async (_, _) => await ShowSettingsWithApplyAsync();
                UpdateNotificationBadge.AttachPainted(_btnSettings);
                _topMenuRow.Controls.Add(_btnSettings);
                LayoutTopMenuRow();
            }
        }

        private bool _syncSettingsPolishInstalled;
        private bool _librarySyncRunning;

        /// <summary>
        /// Syncs the library with a spinning, disabled button; clicks during a running sync are
        /// ignored, and the finally block always restores the button.
        /// </summary>
        private async void BtnSync_ClickWithFeedback(object sender, EventArgs e)
        {
            if (_librarySyncRunning)
                return;

            // The configured library folder wins; the last selected folder is used only when the
            // configured one is empty or missing on disk.
            var folder = (AppSettingsStore.Current.LibraryFolder ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                folder = (_lastSelectedPath ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                MessageBox.Show(
                    this,
                    "Choose a valid Media Library folder in Settings first.",
                    "Sync library",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            _lastSelectedPath = folder;
            _librarySyncRunning = true;
            btnSync.Enabled = false;
            btnSync.StartRotating();
            try
            {
                await SyncLibraryFromFolder(folder, showProgress: true);
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Library sync failed: " + ex.Message);
                MessageBox.Show(
                    this,
                    "The library could not be synchronized.\n\n" + ex.Message,
                    "Sync library",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                btnSync.StopRotating();
                btnSync.Enabled = true;
                _librarySyncRunning = false;
            }
        }

        /// <summary>
        /// Shows Settings in a loop: OK applies and closes, Retry from the Apply button applies and
        /// reopens, and any other result or a restart request ends the loop.
        /// </summary>
        private async Task ShowSettingsWithApplyAsync()
        {
            var state = new SettingsApplyState
            {
                LastAppliedFolder = NormalizeLibraryPath(AppSettingsStore.Current.LibraryFolder)
            };
            while (true)
            {
                // Declared inside the loop, so each dialog is disposed when its pass ends,
                // including on continue and break.
                using var dialog = new SettingsForm(AppSettingsStore.Current);
                InstallApplyButton(dialog, state);
                var result = dialog.ShowDialog(this);
                if (Program.RestartRequested)
                    break;
                if (result != DialogResult.OK && result != DialogResult.Retry)
                    break;

                ApplyPlaybackSettings();
                var currentFolder = NormalizeLibraryPath(AppSettingsStore.Current.LibraryFolder);
                // The library is reloaded only when the normalized folder changed or the dialog
                // asked for a rescan, e.g. the same folder with different casing or a trailing
                // separator may compare equal.
                if (!LibraryPathsEqual(state.LastAppliedFolder, currentFolder) || dialog.RescanRequested)
                    await ApplyLibraryFolderAsync(currentFolder);
                state.LastAppliedFolder = currentFolder;
                ResetSettingsRescanRequest(dialog);

                if (result == DialogResult.Retry)
                    continue;
                break;
            }
        }

        /// <summary>
        /// Adds an Apply button to the dialog's footer that saves the settings and closes the
        /// dialog with Retry so the loop applies them and reopens it; nothing is added when no
        /// footer is found.
        /// </summary>
        private void InstallApplyButton(SettingsForm dialog, SettingsApplyState state)
        {
            var footer = FindSettingsFooterButtonRow(dialog);
            if (footer == null)
                return;

            // The footer is widened to at least 360 pixels to fit the extra button.
            footer.Width = Math.Max(footer.Width, 360);
            var apply = new StyledSettingsButton(ButtonTone.Secondary)
            {
                Text = UiText.T("Apply"),
                Width = 108,
                Height = 38,
                Margin = new Padding(0, 0, 10, 0)
            };

            apply.Click += (_, _) =>
            {
                // On a validation error the dialog stays open and nothing is applied.
                if (!TryPersistSettingsDialog(dialog, out var validationError))
                {
                    MessageBox.Show(
                        dialog,
                        validationError,
                        "Apply settings",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // A restart request can be raised by the Settings window after
                // its own Save action has returned DialogResult.OK. In that
                // case a second Apply at the Form1 level must close both the
                // Settings dialog and the main player for the whole process.
                if (Program.RestartRequested)
                {
                    dialog.Close();
                    Application.Exit();
                    return;
                }

                // Retry tells ShowSettingsWithApplyAsync to apply the saved
                // settings and reopen the Settings window; OK (Save) applies
                // them and closes it.
                ApplyPlaybackSettings();
                apply.Enabled = false;
                apply.Text = UiText.T("Applying…");
                // The wait cursor and disabled button show the apply in progress until the dialog
                // closes.
                dialog.UseWaitCursor = true;
                dialog.DialogResult = DialogResult.Retry;
                dialog.Close();
            };

            footer.Controls.Add(apply);
            // Moves the new button to index 1, or to index 0 if it is the only control in the
            // footer.
            footer.Controls.SetChildIndex(apply, Math.Min(1, footer.Controls.Count - 1));
        }
    }
}
