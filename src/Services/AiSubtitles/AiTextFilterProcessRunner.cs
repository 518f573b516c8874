using System.Diagnostics;
using System.Text;

namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Runs a text filter helper (SentencePiece encode/decode): the input text goes to its standard
/// input as UTF-8, its standard output comes back as UTF-8. Like AiProcessRunner, no shell is used
/// and a cancelled run kills the process tree.
/// </summary>
internal sealed class AiTextFilterProcessRunner
{
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    public async Task<AiProcessResult> RunAsync(
        string executablePath,
        IEnumerable<string> arguments,
        string standardInput,
        string workingDirectory,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            throw new FileNotFoundException("AI text helper executable was not found.", executablePath);

        var start = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Utf8NoBom,
            StandardErrorEncoding = Utf8NoBom,
            WorkingDirectory = !string.IsNullOrWhiteSpace(workingDirectory)
                ? workingDirectory
                : Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        start.QuoteArgumentListForMono();

        using var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        if (!process.Start())
            throw new InvalidOperationException("Could not start AI helper: " + Path.GetFileName(executablePath));

        // Output is drained while the input is written, so neither side can block on a full pipe.
        var standardOutput = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var standardError = process.StandardError.ReadToEndAsync(cancellationToken);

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

        // Written as raw UTF-8 bytes: the StandardInput writer of .NET Framework uses the console
        // code page, which would spoil non-ASCII subtitle text.
        try
        {
            var bytes = Utf8NoBom.GetBytes(standardInput ?? string.Empty);
            var input = process.StandardInput.BaseStream;
            await input.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            await input.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The helper exited before reading all input; its exit code and error text tell why.
        }
        finally
        {
            try { process.StandardInput.Close(); } catch (IOException) { }
        }

        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        var outputText = await standardOutput.ConfigureAwait(false);
        var errorText = await standardError.ConfigureAwait(false);
        return new AiProcessResult(process.ExitCode, outputText, errorText);
    }
}
