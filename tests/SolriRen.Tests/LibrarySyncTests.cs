using SolriRen;

namespace SolriRen.Tests;

[Collection("AppSettings")]
public class LibrarySyncTests : IDisposable
{
    private readonly string _library = Path.Combine(Path.GetTempPath(), "solriren-library-" + Guid.NewGuid().ToString("N"));

    public LibrarySyncTests()
    {
        SettingsAndHistoryTests.UseTestDataRoot();
        Directory.CreateDirectory(Path.Combine(_library, "Show", "Season 1"));
    }

    public void Dispose() => Directory.Delete(_library, recursive: true);

    private string MediaFile(string name) => Path.Combine(_library, "Show", "Season 1", name);

    private static UnifiedChangeDetectionService.UnifiedChangeResult WaitFor(TaskCompletionSource<UnifiedChangeDetectionService.UnifiedChangeResult> handedOver)
    {
        Assert.True(handedOver.Task.Wait(TimeSpan.FromSeconds(20)), "no change was handed over");
        return handedOver.Task.Result;
    }

    [Fact]
    public void AddedRemovedAndRenamedFilesAreHandedOverAsOneDebouncedChange()
    {
        System.IO.File.WriteAllText(MediaFile("Show S01E01.mkv"), "");
        System.IO.File.WriteAllText(MediaFile("Show S01E02.mkv"), "");
        var handedOver = new TaskCompletionSource<UnifiedChangeDetectionService.UnifiedChangeResult>();
        var count = 0;
        using var service = new UnifiedChangeDetectionService(_library, r => { Interlocked.Increment(ref count); handedOver.TrySetResult(r); }, TimeSpan.FromMilliseconds(800));
        service.Start();

        System.IO.File.WriteAllText(MediaFile("Show S01E03.mkv"), "");
        System.IO.File.Delete(MediaFile("Show S01E01.mkv"));
        System.IO.File.Move(MediaFile("Show S01E02.mkv"), MediaFile("Show S01E02 renamed.mkv"));
        System.IO.File.WriteAllText(MediaFile("Show S01E03.en.srt"), "");

        var result = WaitFor(handedOver);
        foreach (var name in new[] { "Show S01E03.mkv", "Show S01E01.mkv", "Show S01E02.mkv", "Show S01E02 renamed.mkv" })
            Assert.Contains(MediaFile(name), result.AffectedMediaPaths);
        Assert.DoesNotContain(Path.Combine(_library, "Show", "Season 1"), result.AffectedMediaPaths);
        Assert.DoesNotContain(MediaFile("Show S01E03.en.srt"), result.AffectedMediaPaths);
        Assert.Equal(result.AffectedMediaPaths.Count, result.QueueState!.QueuedPaths.Count);
        Assert.Equal(result.FsEventPaths.Count, result.DebounceState!.Pending.Count);
        Thread.Sleep(1500);
        Assert.Equal(1, count);
    }

    [Fact]
    public void UnprocessedChangesAreHandedOverAgainAfterARestartUntilMarkedProcessed()
    {
        using (var before = new UnifiedChangeDetectionService(_library, _ => { }, TimeSpan.FromHours(1)))
        {
            before.Start();
            System.IO.File.WriteAllText(MediaFile("Show S01E04.mkv"), "");
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (LibraryDebounceState.Load(_library).Pending.Count == 0 && DateTime.UtcNow < deadline)
                Thread.Sleep(100);
        }

        var handedOver = new TaskCompletionSource<UnifiedChangeDetectionService.UnifiedChangeResult>();
        using var after = new UnifiedChangeDetectionService(_library, r => handedOver.TrySetResult(r), TimeSpan.FromMilliseconds(200));
        after.Start();
        var result = WaitFor(handedOver);
        Assert.Contains(MediaFile("Show S01E04.mkv"), result.AffectedMediaPaths);

        // A path that changes again after the hand-over stays pending when the older batch is done.
        var live = result.DebounceState!.Copy();
        live.Record(MediaFile("Show S01E04.mkv"), DateTime.UtcNow.AddSeconds(1));
        live.RemoveProcessed(result.DebounceState, DateTime.UtcNow);
        Assert.Single(live.Pending);

        after.MarkProcessed(result.DebounceState);
        Assert.Empty(LibraryDebounceState.Load(_library).Pending);
    }
}
