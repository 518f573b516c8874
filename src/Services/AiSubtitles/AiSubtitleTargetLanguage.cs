namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// The language AI subtitles are made in: Original keeps the spoken language, every other value is
/// a translation target (codes and names in AiSubtitleLanguageCatalog).
/// </summary>
internal enum AiSubtitleTargetLanguage
{
    Original,
    English,
    German,
    French,
    Spanish,
    Italian,
    Portuguese,
    Dutch,
    Polish,
    Czech,
    Slovak,
    Romanian,
    Bulgarian,
    Croatian,
    Serbian,
    Slovenian,
    Greek,
    Turkish,
    Russian,
    Ukrainian,
    Danish,
    Swedish,
    Norwegian,
    Finnish,
    Estonian,
    Latvian,
    Lithuanian,
    Arabic,
    Hebrew,
    Persian,
    Hindi,
    Bengali,
    Chinese,
    Japanese,
    Korean,
    Thai,
    Vietnamese,
    Indonesian,
    Malay,
    Hungarian
}
