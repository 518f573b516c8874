/*
 * Captured exit code and output of a run; exit code zero means success.
 */
namespace SolriRen.Services.AiSubtitles
{
    internal sealed record AiProcessResult(int ExitCode, string StandardOutput, string StandardError)
    {
        public bool Success => ExitCode == 0;
    }
}
