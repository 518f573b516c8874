using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolriRen.Services.AiSubtitles
{
    /// <summary>
    /// Runs the AI helper with shell execution disabled. The helper path and
    /// arguments never pass through cmd.exe.
    /// </summary>
    internal sealed class AiProcessRunner
    {
        public async Task<AiProcessResult> RunAsync(
            string executablePath,
            IEnumerable<string> arguments,
            string workingDirectory,
            CancellationToken cancellationToken,
            ProcessPriorityClass priorityClass = ProcessPriorityClass.BelowNormal)
        {
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                throw new FileNotFoundException("AI helper executable was not found.", executablePath);

            var start = new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = !string.IsNullOrWhiteSpace(workingDirectory)
                    ? workingDirectory
                    : Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory
            };
            // ArgumentList quotes each argument separately, so spaces or quotes in paths cannot
            // split or merge arguments.
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            start.QuoteArgumentListForMono();

            using var process = new Process();
            process.StartInfo = start;
            process.EnableRaisingEvents = true;

            // Priority can only be set on a running process, so it is applied after Start.
            if (!process.Start())
                throw new InvalidOperationException("Could not start AI helper: " + Path.GetFileName(executablePath));

            // Subtitle generation is visible background work. Keep ordinary
            // playback ahead of it without requiring administrator rights.
            try
            {
                process.PriorityClass = priorityClass;
            }
            catch
            {
                // Some security tools deny priority changes; inference can
                // still run at normal priority.
            }

            // Both streams are drained concurrently before waiting; otherwise a full stdout or
            // stderr pipe can block the helper and WaitForExitAsync never completes.
            var standardOutput = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var standardError = process.StandardError.ReadToEndAsync(cancellationToken);

            // On cancellation the whole process tree is killed, so child workers do not keep
            // running after the caller gives up.
            using var registration = cancellationToken.Register(() =>
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // The process may exit in the instant between checks.
                }
            });

            // Throws OperationCanceledException when cancelled, so a cancelled run never produces
            // a result.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            var outputText = await standardOutput.ConfigureAwait(false);
            var errorText = await standardError.ConfigureAwait(false);

            return new AiProcessResult(process.ExitCode, outputText, errorText);
        }
    }
}
