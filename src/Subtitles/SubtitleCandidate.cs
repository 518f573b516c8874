namespace SolriRen.Subtitles;

/// <summary>
/// Metadata returned by a provider search. The raw provider object (e.g. OpenSubtitles.Download)
/// is kept inside the provider plugin and is NEVER exposed here.
/// </summary>
public sealed record SubtitleCandidate
{
    /// <summary>
    /// Every property keeps its value in a readonly field set only by an init accessor, so a
    /// candidate never changes after construction; build an altered copy with a with-expression.
    /// </summary>
    private readonly SubtitleProviderId _provider;
    private readonly string? _sourceProvider;
    private readonly string _providerCandidateId;
    private readonly string _providerFileId;
    private readonly SubtitleLanguage _language;
    private readonly string? _fileName;
    private readonly string? _releaseName;
    private readonly string? _format;
    private readonly long _downloadCount;
    private readonly double _rating;
    private readonly bool _hearingImpaired;
    /// <summary>
    /// Null means the provider reported no frame rate, which is distinct from a reported value of
    /// zero.
    /// </summary>
    private readonly double? _fps;
    private readonly bool _movieHashMatched;
    private readonly bool _tmdbMatched;
    private readonly bool _imdbMatched;
    /// <summary>
    /// Null means season or episode matching did not apply to this search, while false means it was
    /// checked and did not match.
    /// </summary>
    private readonly bool? _seasonMatched;
    /// <summary>
    /// Null means season or episode matching did not apply to this search, while false means it was
    /// checked and did not match.
    /// </summary>
    private readonly bool? _episodeMatched;
    private readonly bool _releaseMatched;
    /// <summary>
    /// Record equality compares these fields, so two candidates differing only in DownloadReference
    /// are not equal.
    /// </summary>
    private readonly string _downloadReference;
    private readonly SubtitleMatchKind _matchKind;
    /// <summary>
    /// Score and MatchKind have no initializer, so a candidate built without them holds 0 and the
    /// enum's zero value.
    /// </summary>
    private readonly double _score;

    /// <summary>
    /// The required members (Provider, ProviderCandidateId, ProviderFileId, Language,
    /// DownloadReference) must be set in the object initializer or the code does not compile.
    /// </summary>
    public required SubtitleProviderId Provider
    {
        get => _provider;
        init => _provider = value;
    }

    /// <summary>
    /// Original provider family for a downloaded subtitle. This is only set when
    /// TalvelioPlaya serves a provider artifact through its own Talvelio provider path.
    /// </summary>
    public string? SourceProvider
    {
        get => _sourceProvider;
        init => _sourceProvider = value;
    }

    public required string ProviderCandidateId
    {
        get => _providerCandidateId;
        init => _providerCandidateId = value;
    }

    public required string ProviderFileId
    {
        get => _providerFileId;
        init => _providerFileId = value;
    }

    public required SubtitleLanguage Language
    {
        get => _language;
        init => _language = value;
    }

    public string? FileName
    {
        get => _fileName;
        init => _fileName = value;
    }

    public string? ReleaseName
    {
        get => _releaseName;
        init => _releaseName = value;
    }

    public string? Format
    {
        get => _format;
        init => _format = value;
    }

    public long DownloadCount
    {
        get => _downloadCount;
        init => _downloadCount = value;
    }

    public double Rating
    {
        get => _rating;
        init => _rating = value;
    }

    public bool HearingImpaired
    {
        get => _hearingImpaired;
        init => _hearingImpaired = value;
    }

    public double? Fps
    {
        get => _fps;
        init => _fps = value;
    }

    public bool MovieHashMatched
    {
        get => _movieHashMatched;
        init => _movieHashMatched = value;
    }

    public bool TmdbMatched
    {
        get => _tmdbMatched;
        init => _tmdbMatched = value;
    }

    public bool ImdbMatched
    {
        get => _imdbMatched;
        init => _imdbMatched = value;
    }

    public bool? SeasonMatched
    {
        get => _seasonMatched;
        init => _seasonMatched = value;
    }

    public bool? EpisodeMatched
    {
        get => _episodeMatched;
        init => _episodeMatched = value;
    }

    public bool ReleaseMatched
    {
        get => _releaseMatched;
        init => _releaseMatched = value;
    }

    /// <summary>
    /// Opaque reference used for download (provider-specific).
    /// </summary>
    public required string DownloadReference
    {
        get => _downloadReference;
        init => _downloadReference = value;
    }

    public SubtitleMatchKind MatchKind
    {
        get => _matchKind;
        init => _matchKind = value;
    }

    public double Score
    {
        get => _score;
        init => _score = value;
    }
}

/// <summary>
/// Result of a provider search, carrying any error / retry-after information.
/// </summary>
public sealed record ProviderSearchResult(
    IReadOnlyList<SubtitleCandidate> Candidates,
    SubtitleProviderError Error = SubtitleProviderError.None,
    TimeSpan? RetryAfter = null);

/// <summary>
/// A subtitle file download returned by a provider.
/// </summary>
public sealed record ProviderDownload(
    string FileName,
    string ContentType,
    Stream Content);

/// <summary>
/// Result of downloading and staging a subtitle.
/// </summary>
public sealed record SubtitleDownloadResult(
    SubtitleOperationStatus Status,
    string? LocalPath = null,
    string? Message = null);
