/*
 * Gives the player a one-call subtitle action that lets only one run at a time through a shared
 * busy flag. It finds the local file the player is showing and builds search and download services
 * around one backend provider. It tries the configured primary language and may retry with a
 * secondary one. It may then ask for AI subtitles and turns the final result into status text.
 * Every path returns a result object instead of throwing, and the busy flag is cleared in a
 * finally block.
 */
using SolriRen.Services;
using SolriRen.Services.AiSubtitles;
using LibVLCSharp.Shared;

namespace SolriRen.Subtitles;

public static class SubtitleQuickDownload
{
    /// <summary>
    /// One client is shared by all runs, and each request through it times out after 30 seconds.
    /// </summary>
    private static readonly HttpClient SubtitleHttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// 0 when idle and 1 while a run is in progress; it is set through Interlocked and cleared only
    /// by the run that set it.
    /// </summary>
    private static int _busy;

    public static bool IsBusy => Volatile.Read(ref _busy) != 0;

    public static string SearchingStatusText() => UiText.Format(
        "Searching {0} subtitles…", GetConfiguredPrimaryLanguage().EnglishName);

    public static async Task<PreferredSubtitleOperationResult> FindPreferredAndAttachAsync(
        MediaPlayer player,
        CancellationToken cancellationToken = default)
    {
        // Only the caller that turns 0 into 1 goes on. A concurrent caller returns before the try
        // block, so it never clears a flag owned by the running search.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            var busyLanguage = GetConfiguredPrimaryLanguage();
            return new PreferredSubtitleOperationResult(
                new SubtitleOperationResult(
                    SubtitleOperationStatus.Cancelled,
                    Array.Empty<SubtitleCandidate>(),
                    Message: "Subtitle search is already running."),
                busyLanguage,
                busyLanguage,
                UsedSecondary: false,
                AiFallbackRequested: false);
        }

        try
        {
            // A stream, or a path that no longer exists, ends with NoResults before any service is
            // built.
            var path = CurrentLocalPath(player);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                var primary = GetConfiguredPrimaryLanguage();
                return new PreferredSubtitleOperationResult(
                    new SubtitleOperationResult(
                        SubtitleOperationStatus.NoResults,
                        Array.Empty<SubtitleCandidate>(),
                        Message: "No local video file is currently playing."),
                    primary,
                    primary,
                    UsedSecondary: false,
                    AiFallbackRequested: false);
            }

            var identity = MediaFileIdentityResolver.Resolve(path);
            // Services are built per call, so a backend URL changed in settings is used by the
            // next run.
            var providers = new ISubtitleProvider[]
            {
                new TalvelioBackendSubtitleProvider(
                    SubtitleHttpClient,
                    AppSettingsStore.Current.BackendUrl)
            };
            var search = new SubtitleSearchService(
                new VideoFingerprintService(),
                providers,
                new SubtitleCandidateScorer());
            var download = new SubtitleDownloadService(providers);
            var operation = new SubtitleOperationService(search, download);

            // Rebuilds the request for each language, and only Language differs between attempts.
            // The currentMedia callback re-reads the player, so Attach sees what is playing at
            // attach time rather than at search start.
            Task<SubtitleOperationResult> Operation(SubtitleLanguage language) =>
                operation.FindDownloadAndAttachAsync(
                    new SubtitleSearchRequest
                    {
                        LocalVideoPath = path,
                        MediaType = identity.MediaType,
                        TmdbId = identity.TmdbId,
                        SeriesTitle = identity.Title,
                        SeasonNumber = identity.Season,
                        EpisodeNumber = identity.Episode,
                        Year = identity.Year,
                        Language = language
                    },
                    player,
                    () => CaptureCurrentIdentity(player),
                    cancellationToken);

            var preferred = await FindPreferredAsync(
                    AppSettingsStore.Current,
                    Operation)
                .ConfigureAwait(false);
            return RequestProAiFallbackIfEligible(preferred, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            var primary = GetConfiguredPrimaryLanguage();
            return new PreferredSubtitleOperationResult(
                new SubtitleOperationResult(
                    SubtitleOperationStatus.Cancelled,
                    Array.Empty<SubtitleCandidate>()),
                primary,
                primary,
                UsedSecondary: false,
                AiFallbackRequested: false);
        }
        catch (Exception ex)
        {
            var primary = GetConfiguredPrimaryLanguage();
            return new PreferredSubtitleOperationResult(
                new SubtitleOperationResult(
                    SubtitleOperationStatus.DownloadFailed,
                    Array.Empty<SubtitleCandidate>(),
                    Message: ex.Message),
                primary,
                primary,
                UsedSecondary: false,
                AiFallbackRequested: false);
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>
    /// Runs the primary language first and retries only when it returned NoResults or Ambiguous,
    /// fallback is enabled, and the secondary language differs. For example, primary NoResults then
    /// secondary Attached returns the secondary result with UsedSecondary true and
    /// AttemptedLanguage set to the secondary.
    /// </summary>
    internal static async Task<PreferredSubtitleOperationResult> FindPreferredAsync(
        AppSettings settings,
        Func<SubtitleLanguage, Task<SubtitleOperationResult>> operation)
    {
        settings.Normalize();
        var primary = SubtitleLanguage.Parse(settings.PrimarySubtitleLanguage);
        var primaryResult = await operation(primary).ConfigureAwait(false);
        var canTryUsefulSecondary = primaryResult.Status is SubtitleOperationStatus.NoResults or SubtitleOperationStatus.Ambiguous;
        if (!canTryUsefulSecondary || !settings.SubtitleSecondaryFallback)
            return new PreferredSubtitleOperationResult(primaryResult, primary, primary, false, false);
        var secondary = SubtitleLanguage.Parse(settings.SecondarySubtitleLanguage);
        // The same language would repeat the identical search, so the primary result stands.
        if (secondary == primary)
            return new PreferredSubtitleOperationResult(primaryResult, primary, primary, false, false);
        var secondaryResult = await operation(secondary).ConfigureAwait(false);
        // The secondary result replaces the primary one even if it also failed.
        return new PreferredSubtitleOperationResult(secondaryResult, primary, secondary, true, false);
    }

    internal static PreferredSubtitleOperationResult RequestProAiFallbackIfEligible(
        PreferredSubtitleOperationResult preferred,
        CancellationToken cancellationToken = default)
    {
        // The status tested is that of the final attempt, so primary NoResults followed by
        // secondary Attached is not eligible. Primary Ambiguous followed by secondary NoResults is
        // eligible.
        var eligible = !cancellationToken.IsCancellationRequested
            && EntitlementService.Has(ProFeature.AiSubtitles)
            && preferred.Operation.Status is SubtitleOperationStatus.NoResults or SubtitleOperationStatus.Ambiguous;
        // A primary language with no AI counterpart leaves the result unchanged, with no request
        // made.
        if (!eligible || !AiSubtitleLanguageCatalog.TryFromSubtitleLanguage(preferred.PrimaryLanguage, out var language))
            return preferred;

        // The AI target follows the primary language, not any secondary language that was
        // attempted.
        AiSubtitleUiCommandHub.Request(language!.Target);
        return preferred with { AiFallbackRequested = true };
    }

    /// <summary>
    /// An AI request takes precedence over the other messages. A secondary load names both
    /// languages, and other results are named by the attempted language.
    /// </summary>
    public static string StatusText(PreferredSubtitleOperationResult preferred)
    {
        if (preferred.AiFallbackRequested)
            return UiText.Format("No usable {0} subtitle found online – generating AI subtitles…", preferred.PrimaryLanguage.EnglishName);

        var status = preferred.Operation.Status;
        var attemptedName = preferred.AttemptedLanguage.EnglishName;
        if (preferred.UsedSecondary && status is SubtitleOperationStatus.Attached or SubtitleOperationStatus.AlreadyAvailable)
            return UiText.Format("{0} subtitle unavailable – {1} subtitle loaded", preferred.PrimaryLanguage.EnglishName, attemptedName);

        return status switch
        {
            SubtitleOperationStatus.Attached => UiText.Format("{0} subtitle loaded", attemptedName),
            SubtitleOperationStatus.AlreadyAvailable => UiText.Format("{0} subtitle already available", attemptedName),
            SubtitleOperationStatus.NoResults => UiText.Format("No {0} subtitle found", attemptedName),
            SubtitleOperationStatus.Ambiguous => UiText.Format("{0} subtitle match is ambiguous", attemptedName),
            SubtitleOperationStatus.RateLimited => UiText.T("Subtitle service rate-limited"),
            SubtitleOperationStatus.QuotaExceeded => UiText.T("Subtitle download quota reached"),
            SubtitleOperationStatus.Unauthorized => UiText.T("Subtitle service authorization failed"),
            SubtitleOperationStatus.ProviderUnavailable => UiText.T("Subtitle service unavailable"),
            SubtitleOperationStatus.StaleMedia => UiText.T("Episode changed before subtitle loaded"),
            SubtitleOperationStatus.Cancelled => preferred.Operation.Message ?? UiText.T("Subtitle search cancelled"),
            SubtitleOperationStatus.DownloadFailed => UiText.T("Subtitle download failed"),
            SubtitleOperationStatus.InvalidArchive => UiText.T("Downloaded subtitle archive is invalid"),
            _ => preferred.Operation.Message ?? preferred.Operation.Status.ToString()
        };
    }

    /// <summary>
    /// Normalizes and reads the settings on each call, so it reflects the current configuration.
    /// </summary>
    private static SubtitleLanguage GetConfiguredPrimaryLanguage()
    {
        AppSettingsStore.Current.Normalize();
        return SubtitleLanguage.Parse(AppSettingsStore.Current.PrimarySubtitleLanguage);
    }

    /// <summary>
    /// Uses the same resolver as the request, so season and episode compare like with like. Null
    /// means no local file, which Attach treats as stale media.
    /// </summary>
    private static MediaIdentity? CaptureCurrentIdentity(MediaPlayer player)
    {
        var path = CurrentLocalPath(player);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        var identity = MediaFileIdentityResolver.Resolve(path);
        return MediaIdentity.Capture(path, identity.Season, identity.Episode);
    }

    /// <summary>
    /// A file URI becomes a local path, and any other MRL counts only if it names an existing file.
    /// Any exception while reading the media yields null.
    /// </summary>
    private static string? CurrentLocalPath(MediaPlayer player)
    {
        try
        {
            var mrl = player.Media?.Mrl;
            if (string.IsNullOrWhiteSpace(mrl)) return null;
            if (Uri.TryCreate(mrl, UriKind.Absolute, out var uri) && uri.IsFile) return uri.LocalPath;
            return File.Exists(mrl) ? Path.GetFullPath(mrl) : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// When UsedSecondary is true, Operation holds the secondary attempt and AttemptedLanguage is that
/// secondary language.
/// </summary>
public sealed record PreferredSubtitleOperationResult(
    SubtitleOperationResult Operation,
    SubtitleLanguage PrimaryLanguage,
    SubtitleLanguage AttemptedLanguage,
    bool UsedSecondary,
    bool AiFallbackRequested = false);
