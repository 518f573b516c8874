/*
 * Checks how MediaImageCache handles image URLs and its download cache, and the order in which
 * ImageDownloadScheduler runs jobs. The URL theories call pure functions with fixed inputs. The
 * download test serves a PNG or an HTML reply from a local HttpListener. The scheduler test keeps
 * its only slot busy so the queued order can be observed.
 */
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;

namespace SolriRen.Tests;

// Shares AppSettingsStore.Current with every test that changes it.
[Collection("AppSettings")]
public class ImageCacheTests
{
    public ImageCacheTests() => SettingsAndHistoryTests.UseTestDataRoot();

    /// <summary>
    /// Relative references join the backend only when it is https or localhost; plain http to any
    /// other host gives null. Absolute URLs resolve only for the https hosts in the accepted cases,
    /// and the backend's own host on another port is refused.
    /// </summary>
    [Theory]
    [InlineData("/t/a.jpg", "https://api.example", "https://api.example/t/a.jpg")]
    [InlineData("/t/a.jpg", "http://localhost:5000", "http://localhost:5000/t/a.jpg")]
    [InlineData("/t/a.jpg", "http://api.example", null)]
    [InlineData("http://cdn.example/a.jpg", "https://api.example", null)]
    [InlineData("https://cdn.example/a.jpg", "https://api.example", null)]
    [InlineData("https://api.example:8443/a.jpg", "https://api.example", null)]
    [InlineData("https://image.tmdb.org/t/p/w342/a.jpg", "https://api.example", "https://image.tmdb.org/t/p/w342/a.jpg")]
    [InlineData("https://bucket.r2.dev/a.jpg", "https://api.example", "https://bucket.r2.dev/a.jpg")]
    [InlineData("https://media.mediaplayer.example/a.jpg", "https://api.example", "https://media.mediaplayer.example/a.jpg")]
    public void MediaReferencesResolveOnlyToAllowedEndpoints(string reference, string backend, string? expected)
    {
        Assert.Equal(expected, MediaImageCache.ResolveMediaUri(reference, backend)?.AbsoluteUri);
    }

    /// <summary>
    /// A bare name becomes a sized TMDB URL, with 5000 mapped to w1280 and 10 to w92. Paths already
    /// under /t/p and names without an image extension pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData("/abc.jpg", 5000, "https://image.tmdb.org/t/p/w1280/abc.jpg")]
    [InlineData("/abc.jpg", 10, "https://image.tmdb.org/t/p/w92/abc.jpg")]
    [InlineData("/t/p/abc.jpg", 342, "/t/p/abc.jpg")]
    [InlineData("/abc.txt", 342, "/abc.txt")]
    public void BarePosterPathsBecomeSizedTmdbUrls(string reference, int width, string expected)
    {
        Assert.Equal(expected, MediaImageCache.NormalizePosterReference(reference, width));
    }

    [Fact]
    public async Task ImagesAreDownloadedOnceIntoTheCacheAndNonImagesRejected()
    {
        // Listening on port 0 yields a free port, which is released again for the HttpListener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        byte[] png;
        using (var bitmap = new Bitmap(4, 4))
        using (var ms = new MemoryStream())
        {
            bitmap.Save(ms, ImageFormat.Png);
            png = ms.ToArray();
        }
        var requests = 0;
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                Interlocked.Increment(ref requests);
                // Only /img/a.png is answered as image/png; every other path gets 64 bytes
                // labelled text/html.
                var isImage = ctx.Request.Url.AbsolutePath == "/img/a.png";
                ctx.Response.ContentType = isImage ? "image/png" : "text/html";
                var body = isImage ? png : new byte[64];
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
        var backend = $"http://127.0.0.1:{port}";

        var local = await MediaImageCache.EnsureDownloadedAsync("/img/a.png", backend);
        // The repeated request returns the same cached path, and the non-image reply yields an
        // empty string.
        var again = await MediaImageCache.EnsureDownloadedAsync("/img/a.png", backend);
        var rejected = await MediaImageCache.EnsureDownloadedAsync("/img/b.png", backend);

        Assert.True(MediaImageCache.IsValidCachedFile(local));
        Assert.Equal(local, again);
        Assert.Equal("", rejected);
        Assert.Equal(3, requests);
        http.Stop();
    }

    [Fact]
    public async Task QueuedDownloadsRunByPriorityWhileInteractiveOnesSkipTheQueue()
    {
        // There is one slot, and the busy job holds it until gate completes, so the next three
        // requests queue.
        using var scheduler = new ImageDownloadScheduler(1);
        var started = new TaskCompletionSource<bool>();
        var gate = new TaskCompletionSource<string>();
        var order = new List<string>();
        Func<CancellationToken, Task<string>> Job(string name) => _ =>
        {
            lock (order) order.Add(name);
            return Task.FromResult(name);
        };
        _ = scheduler.RequestAsync("busy", ImagePriority.Background, _ =>
        {
            started.SetResult(true);
            return gate.Task;
        });
        await started.Task;

        var a = scheduler.RequestAsync("a", ImagePriority.Background, Job("a"));
        var b = scheduler.RequestAsync("b", ImagePriority.Prefetch, Job("b"));
        var c = scheduler.RequestAsync("c", ImagePriority.Background, Job("c"));
        // Same key "a" at a higher priority: the queued job moves up and this call receives its
        // result "a", while the "a again" job never runs.
        var promoted = scheduler.RequestAsync("a", ImagePriority.Prefetch, Job("a again"));
        // The interactive request runs at once even though the only slot is occupied.
        Assert.Equal("i", await scheduler.RequestAsync("i", ImagePriority.Interactive, Job("i")));
        gate.SetResult("busy");
        await Task.WhenAll(a, b, c, promoted);

        // i ran while busy held the slot. After it, Prefetch b and the promoted a ran before
        // Background c.
        Assert.Equal(new[] { "i", "b", "a", "c" }, order);
        Assert.Equal("a", await promoted);
    }
}
