/*
 * Searches, downloads if needed, and attaches a subtitle to a LibVLC player. The media identity is
 * captured before any await and checked again at attach time, so a subtitle that arrives after the
 * media changed is reported as StaleMedia.
 */
using LibVLCSharp.Shared;

namespace SolriRen.Subtitles;

public sealed record SubtitleOperationResult(
    SubtitleOperationStatus Status,
    IReadOnlyList<SubtitleCandidate> Candidates,
    SubtitleCandidate? Selected = null,
    string? LocalPath = null,
    string? Message = null);

public sealed class SubtitleOperationService
{
    private readonly SubtitleSearchService _search;
    private readonly SubtitleDownloadService _download;

    public SubtitleOperationService(SubtitleSearchService search, SubtitleDownloadService download)
    {
        _search = search;
        _download = download;
    }

    public async Task<SubtitleOperationResult> FindDownloadAndAttachAsync(
        SubtitleSearchRequest request,
        MediaPlayer player,
        Func<MediaIdentity?> currentMedia,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.LocalVideoPath)) throw new ArgumentException("A local video path is required.", nameof(request));
        // Taken before the awaits so Attach can compare it with whatever is playing once the file
        // is ready.
        var started = MediaIdentity.Capture(request.LocalVideoPath, request.SeasonNumber, request.EpisodeNumber);
        var found = await _search.SearchAsync(request, cancellationToken).ConfigureAwait(false);
        // A subtitle already on disk skips download, and only the status becomes the attach
        // outcome.
        if (found.Status == SubtitleOperationStatus.AlreadyAvailable && found.LocalPath is not null)
            return found with { Status = SubtitlePlayerIntegration.Attach(player, found.LocalPath, started, currentMedia) };
        if (found.Status != SubtitleOperationStatus.Found || found.Selected is null) return found;
        var downloaded = await _download.DownloadFirstAvailableAsync(found.Candidates, request, cancellationToken, 2).ConfigureAwait(false);
        // A failed download keeps the search candidates but reports the download's status and
        // message.
        if (downloaded.Status != SubtitleOperationStatus.Downloaded || downloaded.LocalPath is null)
            return found with { Status = downloaded.Status, Message = downloaded.Message };
        var attach = SubtitlePlayerIntegration.Attach(player, downloaded.LocalPath, started, currentMedia);
        return found with { Status = attach, LocalPath = downloaded.LocalPath, Message = downloaded.Message };
    }
}

public static class SubtitlePlayerIntegration
{
    public static SubtitleOperationStatus Attach(MediaPlayer mediaPlayer, string subtitlePath, MediaIdentity requestedMedia, Func<MediaIdentity?> currentMedia)
    {
        var active = currentMedia();
        // No current media, or a different one, means the episode changed during the search or
        // download.
        if (active is null || !requestedMedia.Matches(active)) return SubtitleOperationStatus.StaleMedia;
        var previousTime = mediaPlayer.Time;
        var wasPlaying = mediaPlayer.IsPlaying;
        var ok = mediaPlayer.AddSlave(MediaSlaveType.Subtitle, new Uri(Path.GetFullPath(subtitlePath)).AbsoluteUri, select: true);
        // Time is in milliseconds, so a jump of more than one second caused by adding the track is
        // undone.
        if (Math.Abs(mediaPlayer.Time - previousTime) > 1000) mediaPlayer.Time = previousTime;
        // Keeps a paused player paused if adding the track started playback.
        if (!wasPlaying && mediaPlayer.IsPlaying) mediaPlayer.Pause();
        return ok ? SubtitleOperationStatus.Attached : SubtitleOperationStatus.DownloadFailed;
    }
}
