/*
 * Tests the AI subtitle pipeline against a runtime folder that MakeRuntime builds. The folder
 * holds symlinks to the machine's ffmpeg and sentencepiece tools and to executables from
 * stubs/ai-runtime, plus placeholder model files. A real sentencepiece model is trained into it
 * wherever a test translates. The tests cover the Pro gate on installing the runtime, chunk
 * transcription with caching, SRT translation, chunk planning and stitching, the locator's report
 * of missing files, the process runner, and the fallback from subtitle downloads to AI subtitles.
 * Each test works in its own temporary folder, removed on Dispose, and relies on Linux paths such
 * as /usr/bin and /proc.
 */
using System.Diagnostics;
using SolriRen.Services;
using SolriRen.Services.AiSubtitles;
using SolriRen.Subtitles;

namespace SolriRen.Tests;

// The runtime is laid in the program's data folder, and the edition is switched for the process.
[Collection("AppSettings")]
public class AiSubtitleTests : IDisposable
{
    /// <summary>
    /// Unique per test instance, so caches, runtimes and pid files from one test never meet
    /// another's.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ai-tests-" + Guid.NewGuid().ToString("N"));

    public AiSubtitleTests()
    {
        // Switches the program's data folder to the test root for every test in the class.
        SettingsAndHistoryTests.UseTestDataRoot();
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        // Failures during cleanup are swallowed, so they cannot turn a passed test into a failed
        // one.
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    [Fact]
    public async Task WithoutProTheEngineIsNotInstalledAndWithItAChunkIsMadeShiftedAndThenServedFromCache()
    {
        // Removes any runtime left under BaseRoot by an earlier run, so the free-edition call
        // starts with nothing installed.
        if (Directory.Exists(AiRuntimeLayout.BaseRoot))
            Directory.Delete(AiRuntimeLayout.BaseRoot, recursive: true);
        var free = new LocalEntitlementProvider();
        free.Set(EntitlementSnapshot.Free("test"));
        // The provider override is scoped by the using block; after it, the free snapshot no
        // longer applies.
        using (EntitlementService.UseProviderForTests(free))
        {
            // In the free edition the provisioner must refuse with InvalidOperationException,
            // whose message contains "not enabled", rather than install anything.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => AiRuntimeProvisioner.EnsureInstalledAsync(AiSubtitleTargetLanguage.German));
            Assert.Contains("not enabled", refused.Message);
        }
        // The window starts a session only in Pro; the provisioner then serves the active runtime.
        var pro = new LocalEntitlementProvider();
        pro.Set(EntitlementSnapshot.Pro());
        // Kept for the rest of the test, unlike the free override in the block above.
        using var _ = EntitlementService.UseProviderForTests(pro);
        var runtime = MakeRuntime(AiRuntimeLayout.PackageRoot("test-1"));
        // The runtime is built as package "test-1" and made active, so EnsureInstalledAsync must
        // return this folder, as the Root assert below checks.
        AiRuntimeLayout.Activate("test-1");
        var spm = Path.Combine(runtime, "models", "translation", "m2m100-418m", "sentencepiece.bpe.model");
        // Replaces the placeholder model that MakeRuntime wrote with a trained one, because the
        // translator encodes and decodes text with it.
        TrainSentencePiece(spm);
        var video = Path.Combine(_dir, "clip.mkv");
        // Makes an 8-second 440 Hz sine tone as 16-bit PCM in an mkv, long enough for the 2–5 s
        // chunk requested below; the lavfi input needs no source file.
        Run("ffmpeg", $"-hide_banner -loglevel error -f lavfi -i sine=frequency=440:duration=8 -c:a pcm_s16le \"{video}\"");
        var paths = await AiRuntimeProvisioner.EnsureInstalledAsync(AiSubtitleTargetLanguage.German);
        Assert.Equal(runtime, paths.Root);
        var translation = AiSubtitleRuntimeLocator.ResolveMultilingualTranslation(paths);
        // The processor gets ffmpeg and whisper-cli for transcription, a cache inside the test
        // folder, and an M2M100 translator built from the runtime's worker, sentencepiece tools
        // and translation model.
        var processor = new AiSubtitleChunkProcessor(
            new AiSubtitleToolchain(paths.FfmpegPath, paths.WhisperCliPath),
            new AiSubtitleChunkCache(Path.Combine(_dir, "cache")),
            new M2M100SubtitleTranslator(paths.CTranslate2TranslatorPath, paths.SentencePieceEncodePath,
                paths.SentencePieceDecodePath, translation.ModelDirectory, translation.SentencePieceModelPath));
        var request = new AiSubtitleRequest(video, paths.WhisperModelPath, TargetLanguage: AiSubtitleTargetLanguage.German);
        // The chunk starts at 2 s and lasts 3 s, so it covers media time 2–5 s.
        var chunk = new AiSubtitleChunk(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), AiSubtitleChunkPriority.PlaybackCritical);

        // The same request and chunk are processed twice: the first call must transcribe, and the
        // second must come from the cache.
        var made = await processor.ProcessAsync(request, chunk, CancellationToken.None);
        var again = await processor.ProcessAsync(request, chunk, CancellationToken.None);

        Assert.False(made.FromCache);
        Assert.Equal("en", made.DetectedLanguage);
        // The cue is shifted by the chunk start, so it runs from 00:00:02,000 to the chunk's end
        // at 00:00:05,000. The text stays English even though the target is German, as in the
        // translator test below. Carriage returns are removed so the check holds for either line
        // ending.
        Assert.Equal("1\n00:00:02,000 --> 00:00:05,000\nSpeech in window 1.\n\n", File.ReadAllText(made.SubtitlePath).Replace("\r", ""));
        Assert.True(again.FromCache);
        // A cache hit must return the same file path that the first call wrote.
        Assert.Equal(made.SubtitlePath, again.SubtitlePath);
    }

    [Fact]
    public async Task QuickDownloadTriesTheSecondLanguageAndThenAsksForAiSubtitlesOnlyInPro()
    {
        // Fallback is on, so a miss in German goes on to English.
        var settings = new AppSettings { PrimarySubtitleLanguage = "de", SecondarySubtitleLanguage = "en", SubtitleSecondaryFallback = true };
        var asked = new List<string>();
        // The delegate records each language it is asked for and always answers NoResults, so both
        // languages are tried and the result stays empty.
        var preferred = await SubtitleQuickDownload.FindPreferredAsync(settings, language =>
        {
            asked.Add(language.Iso6391);
            return Task.FromResult(new SubtitleOperationResult(SubtitleOperationStatus.NoResults, []));
        });
        // German is tried first, then English, in exactly that order.
        Assert.Equal(["de", "en"], asked);

        var free = new LocalEntitlementProvider();
        free.Set(EntitlementSnapshot.Free("test"));
        using (EntitlementService.UseProviderForTests(free))
            Assert.False(SubtitleQuickDownload.RequestProAiFallbackIfEligible(preferred).AiFallbackRequested);
        Assert.Null(AiSubtitleUiCommandHub.ActiveTarget);
        var pro = new LocalEntitlementProvider();
        pro.Set(EntitlementSnapshot.Pro());
        using (EntitlementService.UseProviderForTests(pro))
            Assert.True(SubtitleQuickDownload.RequestProAiFallbackIfEligible(preferred).AiFallbackRequested);
        Assert.Equal(AiSubtitleTargetLanguage.German, AiSubtitleUiCommandHub.ActiveTarget);
        // The hub's selection is static, so it is cleared here for the tests that run after this
        // one.
        AiSubtitleUiCommandHub.ClearSelection();
    }

    [Fact]
    public async Task TranslatorSendsTaggedPiecesThroughTheWorkerAndKeepsCueTiming()
    {
        // This test needs no active runtime: the locator reads MakeRuntime's folder in the
        // temporary directory directly.
        var paths = AiSubtitleRuntimeLocator.Resolve(MakeRuntime());
        var translation = AiSubtitleRuntimeLocator.ResolveMultilingualTranslation(paths);
        TrainSentencePiece(translation.SentencePieceModelPath);
        var source = Path.Combine(_dir, "en.srt");
        // Cue 1 spans two lines and cue 2 contains a non-ASCII character, which checks both the
        // line join and UTF-8 handling.
        File.WriteAllText(source, "1\n00:00:01,000 --> 00:00:02,500\nThe quiet river\nruns east.\n\n2\n00:00:03,000 --> 00:00:04,000\nHello café world again.\n");
        var translator = new M2M100SubtitleTranslator(paths.CTranslate2TranslatorPath, paths.SentencePieceEncodePath,
            paths.SentencePieceDecodePath, translation.ModelDirectory, translation.SentencePieceModelPath);

        var written = await translator.TranslateEnglishSrtAsync(source, Path.Combine(_dir, "de.srt"),
            AiSubtitleTargetLanguage.German, AiProcessingProfile.Automatic, CancellationToken.None);

        // The stand-in worker copies pieces, so decoding gives back the English text (UTF-8 kept), one line per cue.
        Assert.Equal("1\n00:00:01,000 --> 00:00:02,500\nThe quiet river runs east.\n\n2\n00:00:03,000 --> 00:00:04,000\nHello café world again.\n\n",
            File.ReadAllText(written).Replace("\r", ""));
        // English is the source language, so asking for English as the target is refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => translator.TranslateEnglishSrtAsync(source, written,
            AiSubtitleTargetLanguage.English, AiProcessingProfile.Automatic, CancellationToken.None));
    }

    [Fact]
    public void PlanStartsWithAShortChunkAtThePlayheadAndSkipsReadyChunks()
    {
        // One chunk is marked ready, given in milliseconds: 48–66 s.
        HashSet<AiSubtitleChunkKey> ready = [new(48_000, 18_000)];

        // The playhead is at 30 s in a 10-minute video. Chunk lengths grow from 6 to 12 to 18 s:
        // 30–36 and 36–48 are planned, 48–66 is skipped as ready, and planning resumes at 66. The
        // first four planned chunks are PlaybackCritical and the last three Background, so the
        // plan ends at 156 s rather than at the video's end.
        var plan = AiSubtitleChunkPlanner.Plan(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10), ready);
        // Here the playhead is at 50 s, inside the ready 48–66 chunk, so the plan starts where
        // that chunk ends.
        var insideReady = AiSubtitleChunkPlanner.Plan(TimeSpan.FromSeconds(50), TimeSpan.FromMinutes(10), ready);

        Assert.Equal(
            ["30-6 PlaybackCritical", "36-12 PlaybackCritical", "66-18 PlaybackCritical", "84-18 PlaybackCritical",
             "102-18 Background", "120-18 Background", "138-18 Background"],
            plan.Select(c => $"{c.Start.TotalSeconds}-{c.Duration.TotalSeconds} {c.Priority}"));
        Assert.Equal(TimeSpan.FromSeconds(66), insideReady[0].Start);
        // A playhead past the end (11 minutes into a 10-minute video) gives an empty plan; the
        // ready set is omitted in this call.
        Assert.Empty(AiSubtitleChunkPlanner.Plan(TimeSpan.FromMinutes(11), TimeSpan.FromMinutes(10)));
    }

    [Fact]
    public void StitchShiftsChunksToTheirStartAndDropsTheOverlapDuplicate()
    {
        var first = Path.Combine(_dir, "a.srt");
        var second = Path.Combine(_dir, "b.srt");
        File.WriteAllText(Path.Combine(_dir, "a0.srt"), "1\n00:00:00,000 --> 00:00:02,000\none\n\n2\n00:00:02,500 --> 00:00:04,000\ntwo\n");
        // These chunk files use chunk-relative times. b0's first cue uses dots before the
        // milliseconds, so the parser must accept both separators; once shifted, that cue repeats
        // a's "two" at the same media time.
        File.WriteAllText(Path.Combine(_dir, "b0.srt"), "1\n00:00:00.500 --> 00:00:02.000\ntwo\n\n2\n00:00:03,000 --> 00:00:04,000\nthree\n");
        SrtChunkStitcher.OffsetChunkToMediaTimeline(Path.Combine(_dir, "a0.srt"), first, TimeSpan.FromSeconds(10));
        // Shifting a by 10 s gives 10–12 and 12.5–14; shifting b by 12 s gives 12.5–14 for "two"
        // and 15–16 for "three".
        SrtChunkStitcher.OffsetChunkToMediaTimeline(Path.Combine(_dir, "b0.srt"), second, TimeSpan.FromSeconds(12));
        var output = Path.Combine(_dir, "all.srt");

        // The inputs are passed in reverse start order, yet the output must still run by start
        // time.
        SrtChunkStitcher.Stitch(
            [
                new AiSubtitleStitchInput(new(TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(4), AiSubtitleChunkPriority.Background), second),
                new AiSubtitleStitchInput(new(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(4), AiSubtitleChunkPriority.Background), first)
            ],
            output);

        // b's shifted "two" has the same times and text as a's, so it is dropped; the remaining
        // cues are renumbered 1 to 3 and written with commas.
        Assert.Equal(
            "1\n00:00:10,000 --> 00:00:12,000\none\n\n2\n00:00:12,500 --> 00:00:14,000\ntwo\n\n3\n00:00:15,000 --> 00:00:16,000\nthree\n\n",
            File.ReadAllText(output).Replace("\r", ""));
    }

    [Fact]
    public void LocatorNamesWhatIsMissingForTranscriptionAndTranslation()
    {
        var runtime = MakeRuntime();
        // Removes only the sentencepiece decoder, which transcription and English output don't
        // need but translation to German does.
        File.Delete(Path.Combine(runtime, "tools", "sentencepiece", "spm_decode"));

        var paths = AiSubtitleRuntimeLocator.Resolve(runtime);

        Assert.True(paths.TranscriptionReady);
        // Original and English need nothing beyond the transcription files.
        Assert.Empty(paths.MissingFor(AiSubtitleTargetLanguage.Original));
        Assert.Empty(paths.MissingFor(AiSubtitleTargetLanguage.English));
        // MissingFor names each missing file by its path relative to the runtime root.
        Assert.Equal([Path.Combine("tools", "sentencepiece", "spm_decode")], paths.MissingFor(AiSubtitleTargetLanguage.German));
        Assert.False(paths.HungarianTranslationReady);
        // Ready is given the tool paths, one of which no longer exists, and must answer false.
        Assert.False(AiSubtitleRuntimeLocator.ResolveMultilingualTranslation(paths)
            .Ready(paths.CTranslate2TranslatorPath, paths.SentencePieceEncodePath, paths.SentencePieceDecodePath));
        File.Delete(paths.WhisperModelPath);
        // Once the whisper model is deleted, even plain transcription reports it as missing.
        Assert.Equal([Path.Combine("models", "whisper", "default.bin")], paths.MissingFor(AiSubtitleTargetLanguage.Original));
    }

    [Fact]
    public async Task ProcessRunnerPassesArgumentsUnchangedAndKillsTheTreeOnCancel()
    {
        var runner = new AiProcessRunner();
        var pidFile = Path.Combine(_dir, "child.pid");

        // printf repeats "%s|" for each argument, so the output shows every argument exactly as
        // the child received it. The apostrophe, backslash, space and double quote must survive,
        // and the empty last argument must still produce its own "|".
        var echoed = await runner.RunAsync("/usr/bin/printf", ["%s|", "it's", @"a\b c", "q\"x", ""], _dir, CancellationToken.None);
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // The shell starts a background sleep, writes its pid to a file and then waits. Cancelling
        // after 1 s must end the call with an OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            runner.RunAsync("/bin/sh", ["-c", $"sleep 60 & echo $! > '{pidFile}'; wait"], _dir, cancel.Token));

        Assert.Equal("it's|a\\b c|q\"x||", echoed.StandardOutput);
        var stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat";
        await Task.Delay(300);
        // After 300 ms the sleep must be gone from /proc or show state Z (a zombie), meaning it
        // was killed along with its parent rather than left running for 60 s.
        Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), "the child sleep still runs");
    }

    [Fact]
    public void ACueTranslatedToNothingKeepsItsEnglishText()
    {
        var source = Path.Combine(_dir, "en.srt");
        File.WriteAllText(source, "1\n00:00:01,000 --> 00:00:02,000\nOne\n\n2\n00:00:03,000 --> 00:00:04,000\nTwo\n\n3\n00:00:05,000 --> 00:00:06,000\nThree\n");
        var output = Path.Combine(_dir, "de.srt");

        // The middle translated line is empty, so WriteTranslated must keep cue 2's English "Two"
        // along with its timing.
        SrtTranslationDocument.Load(source).WriteTranslated(output, SrtTranslationDocument.SplitTranslatedLines("Eins\n\nDrei\n"));

        Assert.Equal("1\n00:00:01,000 --> 00:00:02,000\nEins\n\n2\n00:00:03,000 --> 00:00:04,000\nTwo\n\n3\n00:00:05,000 --> 00:00:06,000\nDrei\n\n",
            File.ReadAllText(output).Replace("\r", ""));
    }

    /// <summary>
    /// The runtime folder as laid out on this machine: Debian's ffmpeg and sentencepiece, the
    /// stand-ins of stubs/ai-runtime for whisper.cpp and the CTranslate2 worker.
    /// </summary>
    private string MakeRuntime(string? root = null)
    {
        // Each relative path must be new, because ln -s without -f fails on an existing link, so a
        // given root can be built only once. The same worker executable is linked under two names,
        // and the model files are text placeholders until TrainSentencePiece replaces the
        // sentencepiece model.
        root ??= Path.Combine(_dir, "runtime");
        var stubs = FindStubs();
        Link("/usr/bin/ffmpeg", root, "tools/ffmpeg/ffmpeg");
        Link(Path.Combine(stubs, "whisper-cli"), root, "tools/whisper/whisper-cli");
        Link(Path.Combine(stubs, "talvelio-ct2-worker"), root, "tools/ctranslate2/ct2-translator");
        Link(Path.Combine(stubs, "talvelio-ct2-worker"), root, "tools/ctranslate2/talvelio-ct2-worker");
        Link("/usr/bin/spm_encode", root, "tools/sentencepiece/spm_encode");
        Link("/usr/bin/spm_decode", root, "tools/sentencepiece/spm_decode");
        Write(root, "models/whisper/default.bin");
        Write(root, "models/translation/m2m100-418m/sentencepiece.bpe.model");
        Write(root, "models/translation/m2m100-418m/ct2-int8/model.bin");
        return root;
    }

    private void TrainSentencePiece(string modelPath)
    {
        var text = Path.Combine(_dir, "train.txt");
        // The 40 training lines contain the sentences the tests translate and the "Speech in
        // window" text the transcription test expects, so the tokenizer covers every word and the
        // é.
        File.WriteAllLines(text, Enumerable.Range(0, 40).Select(i =>
            $"Speech in window {i % 10}. The quiet river runs east. Hello café world again, said the {i}th speaker."));
        var prefix = Path.Combine(_dir, "spm");
        // The vocabulary size of 80 is small for this corpus. --hard_vocab_limit=false lets
        // spm_train finish with fewer pieces, and --character_coverage=1.0 keeps every character,
        // including é.
        Run("spm_train", $"--input={text} --model_prefix={prefix} --vocab_size=80 --model_type=bpe --character_coverage=1.0 --hard_vocab_limit=false --minloglevel=2");
        // The trained model overwrites whatever file already sits at modelPath.
        File.Copy(prefix + ".model", modelPath, overwrite: true);
    }

    private static string FindStubs()
    {
        // Walks up from the folder of the test binaries until a stubs/ai-runtime directory
        // appears; if the filesystem root is reached first, it throws.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var stubs = Path.Combine(dir.FullName, "stubs", "ai-runtime");
            if (Directory.Exists(stubs))
                return stubs;
        }
        throw new DirectoryNotFoundException("stubs/ai-runtime");
    }

    private static void Link(string target, string root, string relative)
    {
        var link = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        // Both paths are quoted inside the argument string so that paths containing spaces stay
        // whole.
        Run("ln", $"-s \"{target}\" \"{link}\"");
    }

    private static void Write(string root, string relative)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Plain text rather than a real model; the locator test relies only on the file existing.
        File.WriteAllText(path, "made for the test");
    }

    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true })!;
        // Standard error is read to the end before WaitForExit, so a tool that fills the pipe
        // cannot block the wait. A non-zero exit code fails the test and includes that error text
        // in the message.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, file + " failed: " + error);
    }
}
