/*
 * Bundles the subtitle path, detected language and standard error text of one run.
 */
namespace SolriRen.Services.AiSubtitles;

internal sealed record WhisperRunResult(string SubtitlePath, string DetectedLanguage, string StandardError);
