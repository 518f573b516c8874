using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Keeps one translation worker of the runtime's tools/ctranslate2 running, so the model is loaded
/// once and not for every chunk. The worker sits beside the CTranslate2 translator and speaks a
/// line protocol over standard input and output (UTF-8, "\n"):
/// started as "talvelio-ct2-worker --model &lt;model folder&gt;", it answers "READY" once the model is
/// loaded; a request is "TRANSLATE &lt;target token&gt; &lt;n&gt;" and n lines of source pieces, the
/// answer "OK &lt;n&gt;" and n lines of translated pieces (target token left out), or "ERROR &lt;text&gt;".
/// The worker ends when its input is closed.
/// </summary>
internal static class CTranslate2PersistentWorker
{
    private const string WorkerName = "talvelio-ct2-worker";
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Worker? _current;

    public static bool IsAvailable(string ct2TranslatorPath)
        => !string.IsNullOrWhiteSpace(ct2TranslatorPath) && File.Exists(WorkerPathFor(ct2TranslatorPath));

    /// <summary>
    /// Starts the worker for the model, if it is not running yet, and waits until it is ready.
    /// </summary>
    public static async Task WarmAsync(string ct2TranslatorPath, string modelDirectory, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureStartedAsync(ct2TranslatorPath, modelDirectory, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Translates one piece line per input line into the target token's language. Returns null
    /// when the worker cannot be started or dies; a translation the worker refuses throws.
    /// </summary>
    public static async Task<string?> TryTranslateAsync(
        string ct2TranslatorPath,
        string modelDirectory,
        string taggedInput,
        string targetToken,
        CancellationToken cancellationToken)
    {
        var lines = taggedInput.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToArray();

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var worker = await EnsureStartedAsync(ct2TranslatorPath, modelDirectory, cancellationToken).ConfigureAwait(false);
            if (worker is null)
                return null;

            try
            {
                var request = new StringBuilder();
                request.Append("TRANSLATE ").Append(targetToken).Append(' ')
                    .Append(lines.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
                foreach (var line in lines)
                    request.Append(line).Append('\n');
                await worker.Input.WriteAsync(request.ToString()).ConfigureAwait(false);
                await worker.Input.FlushAsync().ConfigureAwait(false);

                var header = await worker.Output.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (header is null)
                    return Lost(worker);
                if (header.StartsWith("ERROR", StringComparison.Ordinal))
                    throw new InvalidOperationException("CTranslate2 translation failed: " + header.Substring(5).Trim());
                var parts = header.Split(' ');
                if (parts.Length != 2 || parts[0] != "OK" || parts[1] != lines.Length.ToString(CultureInfo.InvariantCulture))
                    return Lost(worker);

                var translated = new StringBuilder();
                for (var i = 0; i < lines.Length; i++)
                {
                    var line = await worker.Output.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                    if (line is null)
                        return Lost(worker);
                    translated.Append(line).Append('\n');
                }
                return translated.ToString();
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
                // A request cut off halfway leaves the protocol out of step: the worker is dropped
                // and started afresh next time.
                Stop(worker);
                if (ex is OperationCanceledException)
                    throw;
                return null;
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    private static string WorkerPathFor(string ct2TranslatorPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(ct2TranslatorPath)) ?? string.Empty;
        var extension = Path.GetExtension(ct2TranslatorPath);
        return Path.Combine(directory, WorkerName + extension);
    }

    // Called under Gate.
    private static async Task<Worker?> EnsureStartedAsync(string ct2TranslatorPath, string modelDirectory, CancellationToken cancellationToken)
    {
        var workerPath = WorkerPathFor(ct2TranslatorPath);
        var model = Path.GetFullPath(modelDirectory);
        var current = _current;
        if (current is not null && !current.Process.HasExited &&
            string.Equals(current.WorkerPath, workerPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(current.ModelDirectory, model, StringComparison.OrdinalIgnoreCase))
            return current;
        if (current is not null)
            Stop(current);
        if (!File.Exists(workerPath) || !Directory.Exists(model))
            return null;

        var start = new ProcessStartInfo
        {
            FileName = workerPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Utf8NoBom,
            StandardErrorEncoding = Utf8NoBom,
            WorkingDirectory = Path.GetDirectoryName(workerPath)!
        };
        start.ArgumentList.Add("--model");
        start.ArgumentList.Add(model);
        start.QuoteArgumentListForMono();

        var process = new Process { StartInfo = start };
        try
        {
            if (!process.Start())
                return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            PlaybackDiagnostics.Write("[AI subtitles] CTranslate2 worker could not start.", ex);
            process.Dispose();
            return null;
        }
        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }

        var worker = new Worker(workerPath, model, process);
        // Standard error is drained all the time so the worker never blocks on a full pipe.
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) worker.NoteError(e.Data); };
        process.BeginErrorReadLine();

        try
        {
            var ready = await worker.Output.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (ready != "READY")
            {
                PlaybackDiagnostics.Write("[AI subtitles] CTranslate2 worker did not start: " + (ready ?? worker.LastError ?? "no output"));
                Stop(worker);
                return null;
            }
        }
        catch
        {
            Stop(worker);
            throw;
        }
        _current = worker;
        return worker;
    }

    private static string? Lost(Worker worker)
    {
        PlaybackDiagnostics.Write("[AI subtitles] CTranslate2 worker stopped answering: " + (worker.LastError ?? "no error output"));
        Stop(worker);
        return null;
    }

    private static void Stop(Worker worker)
    {
        if (ReferenceEquals(_current, worker))
            _current = null;
        try { worker.Input.Dispose(); } catch { }
        try
        {
            if (!worker.Process.HasExited && !worker.Process.WaitForExit(2000))
                worker.Process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Already gone.
        }
        worker.Process.Dispose();
    }

    private sealed class Worker(string workerPath, string modelDirectory, Process process)
    {
        public string WorkerPath { get; } = workerPath;
        public string ModelDirectory { get; } = modelDirectory;
        public Process Process { get; } = process;
        // Made on the raw stream: .NET Framework's StandardInput writer uses the console code
        // page, not UTF-8.
        public StreamWriter Input { get; } = new(process.StandardInput.BaseStream, Utf8NoBom) { NewLine = "\n" };
        public StreamReader Output { get; } = process.StandardOutput;
        public string? LastError { get; private set; }
        public void NoteError(string line) => LastError = line;
    }
}
