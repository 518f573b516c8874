// stubs/backend — stand-in for the program's backend: the HttpListener on 127.0.0.1 and its routes
// (metadata, library matching, artwork, analytics, client update; subtitles in SubtitleRoutes, Pro in
// ProStandIn), all answered from the catalogue folder.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolriRen.Backend;

public sealed class BackendServer : IDisposable
{
    private static readonly HashSet<string> EventTypes = new()
        { "playback_started", "playback_completed", "playback_stopped", "watch_state_reset" };

    private readonly HttpListener _listener = new();
    private readonly Catalogue _catalogue;
    private readonly ProStandIn _pro = new();
    private readonly SubtitleRoutes _subtitles;
    private readonly object _analyticsLock = new();

    public BackendServer(string catalogueRoot, int port)
    {
        _catalogue = new Catalogue(catalogueRoot);
        _subtitles = new SubtitleRoutes(_catalogue);
        Port = port > 0 ? port : FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    public void Start()
    {
        _listener.Start();
        Task.Run(AcceptAsync);
    }

    public void Dispose() => _listener.Close();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        Reply reply;
        try
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var segments = context.Request.Url!.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            reply = Route(context.Request.HttpMethod.ToUpperInvariant(), segments, context.Request.QueryString, body);
        }
        catch (JsonException ex) { reply = Reply.Text(400, "Invalid JSON: " + ex.Message); }
        catch (Exception ex) { reply = Reply.Text(500, ex.GetType().Name + ": " + ex.Message); }

        try
        {
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            if (reply.FileName is not null)
                context.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{reply.FileName}\"");
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            context.Response.Close();
        }
        catch (Exception) { context.Response.Abort(); }
    }

    private Reply Route(string method, string[] s, NameValueCollection query, string body)
    {
        var path = string.Join("/", s);
        if (_pro.Handle(method, path, body) is { } pro) return pro;
        if (method == "GET" && s.Length >= 3 && s[0] == "metadata") return Metadata(s, query);
        if (method == "POST" && path == "library/match")
            return Reply.Json(LibraryMatcher.Match(_catalogue, JsonSerializer.Deserialize<MatchRequest>(body, Catalogue.ReadOptions) ?? new()));
        if (method == "GET" && s.Length == 4 && s[0] == "artwork") return Artwork(s[1], s[2], s[3]);
        if (method == "POST" && path == "analytics/events/batch") return Analytics(body);
        if (method == "GET" && path == "update/latest") return LatestUpdate() is { } latest ? Reply.Json(latest) : Reply.NotFound("No release.");
        if (method == "GET" && s.Length == 3 && s[0] == "update" && s[1] == "files") return UpdateFile(s[2]);
        if (method == "GET" && path == "subtitles/search") return _subtitles.Search(query);
        if (method == "GET" && s.Length == 3 && s[0] == "subtitles" && s[1] == "download") return _subtitles.Download(s[2]);
        return Reply.NotFound();
    }

    private static int? Number(string text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

    private Reply Metadata(string[] s, NameValueCollection query)
    {
        // metadata/overview/{type}/{id}?language=
        if (s.Length == 4 && s[1] == "overview" && s[2] is "tv" or "movie" && Number(s[3]) is int oid &&
            _catalogue.Find(s[2], oid) is { } titled)
        {
            var language = (query["language"] ?? "en").Trim().ToLowerInvariant();
            var translated = titled.Overviews.FirstOrDefault(o => string.Equals(o.Key, language, StringComparison.OrdinalIgnoreCase)).Value;
            return Reply.Json(new
            {
                tmdbId = oid,
                mediaType = s[2],
                requestedLanguage = language,
                sourceLanguage = translated is null ? "en" : language,
                overview = translated ?? titled.Overview ?? "",
                savedUtc = DateTimeOffset.UtcNow
            });
        }

        var type = s[1] == "series" ? "tv" : s[1] == "movie" ? "movie" : null;
        if (type is null || Number(s[2]) is not int id || _catalogue.Find(type, id) is not { } t)
            return Reply.NotFound("The catalogue has no such title.");

        if (type == "movie" && s.Length == 3)
            return Reply.Json(new
            {
                tmdbId = id, title = t.DisplayName, originalTitle = t.Original, overview = t.Overview,
                releaseDate = t.Date, runtime = t.Runtime,
                posterPath = _catalogue.ArtPath(type, id, "poster"), backdropPath = _catalogue.ArtPath(type, id, "backdrop"),
                genres = t.Genres, cast = t.Cast
            });
        if (type == "movie") return Reply.NotFound();

        // Season 0 holds specials; the counts cover the regular seasons.
        var regular = t.Seasons.Where(x => x.SeasonNumber > 0).ToList();
        if (s.Length == 3)
            return Reply.Json(new
            {
                tmdbId = id, name = t.DisplayName, originalName = t.Original, overview = t.Overview,
                firstAirDate = t.Date, numberOfSeasons = regular.Count, numberOfEpisodes = regular.Sum(x => x.Episodes.Count),
                posterPath = _catalogue.ArtPath(type, id, "poster"), backdropPath = _catalogue.ArtPath(type, id, "backdrop"),
                genres = t.Genres, cast = t.Cast
            });
        if (s.Length == 4 && s[3] == "episodes")
            return Reply.Json(new
            {
                seasons = t.Seasons.Select(season => new
                {
                    seasonNumber = season.SeasonNumber,
                    name = season.Name ?? (season.SeasonNumber == 0 ? "Specials" : $"Season {season.SeasonNumber}"),
                    episodeCount = season.Episodes.Count,
                    episodes = season.Episodes.Select(e => new
                    {
                        episodeId = e.EpisodeId ?? id * 10000 + season.SeasonNumber * 1000 + e.EpisodeNumber,
                        seasonNumber = season.SeasonNumber,
                        episodeNumber = e.EpisodeNumber,
                        title = e.Title,
                        overview = e.Overview,
                        runtime = e.Runtime,
                        stillPath = _catalogue.ArtPath(type, id, Catalogue.StillName(season.SeasonNumber, e.EpisodeNumber))
                    })
                })
            });
        // metadata/series/{id}/season/{s}/episode/{e}/still
        if (s.Length == 8 && s[3] == "season" && s[5] == "episode" && s[7] == "still" &&
            Number(s[4]) is int sn && Number(s[6]) is int en && t.Episode(sn, en) is not null)
            return Reply.Json(new { stillPath = _catalogue.ArtPath(type, id, Catalogue.StillName(sn, en)) });
        return Reply.NotFound("The catalogue has no such episode.");
    }

    private Reply Artwork(string type, string idText, string file)
    {
        var ext = Path.GetExtension(file).ToLowerInvariant();
        var contentType = ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".webp" => "image/webp",
            ".gif" => "image/gif", ".bmp" => "image/bmp", _ => null
        };
        if (type is not ("tv" or "movie") || Number(idText) is null || contentType is null ||
            file.Any(c => !(char.IsLetterOrDigit(c) || c is '-' or '_' or '.')) || file.StartsWith("."))
            return Reply.NotFound();
        var path = Path.Combine(_catalogue.Root, "artwork", type, idText, file);
        return File.Exists(path)
            ? Reply.Bytes(File.ReadAllBytes(path), contentType)
            : Reply.Bytes(PlaceholderImage.For(file), "image/png");
    }

    /// <summary>Stores each event that names an id, a known type, a title and a media type, once per
    /// event id, as one line of analytics/events.jsonl.</summary>
    private Reply Analytics(string body)
    {
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
            return Reply.Text(400, "Expected {\"events\":[...]}.");

        int accepted = 0, duplicates = 0, rejected = 0;
        lock (_analyticsLock)
        {
            var file = Path.Combine(_catalogue.Root, "analytics", "events.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var seen = new HashSet<string>(File.Exists(file)
                ? File.ReadAllLines(file).Where(l => l.Length > 0).Select(l => Text(JsonDocument.Parse(l).RootElement, "eventId") ?? "")
                : Enumerable.Empty<string>());
            var lines = new List<string>();
            foreach (var e in events.EnumerateArray())
            {
                var eventId = Text(e, "eventId");
                var valid = Guid.TryParse(eventId, out var g) && g != Guid.Empty &&
                            EventTypes.Contains(Text(e, "eventType") ?? "") &&
                            Text(e, "mediaType") is "tv" or "movie" &&
                            e.TryGetProperty("tmdbId", out var tmdb) && tmdb.ValueKind == JsonValueKind.Number && tmdb.GetInt32() > 0;
                if (!valid) rejected++;
                else if (!seen.Add(eventId!)) duplicates++;
                else { accepted++; lines.Add(e.GetRawText()); }
            }
            File.AppendAllLines(file, lines);
        }
        return Reply.Json(new { accepted, duplicates, rejected });
    }

    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private sealed class UpdateManifest
    {
        public string Version { get; set; } = "";
        public string Installer { get; set; } = "";
        public DateTimeOffset? PublishedUtc { get; set; }
        public string[] Notes { get; set; } = Array.Empty<string>();
    }

    /// <summary>The manifest with the highest version whose installer file is present; its SHA-256
    /// is taken from the file.</summary>
    private object? LatestUpdate()
    {
        var dir = Path.Combine(_catalogue.Root, "updates");
        if (!Directory.Exists(dir)) return null;
        var latest = Directory.GetFiles(dir, "*.json")
            .Select(f => JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(f), Catalogue.ReadOptions))
            .Where(m => m is not null && System.Version.TryParse(m.Version, out _) &&
                        m.Installer == Path.GetFileName(m.Installer) && File.Exists(Path.Combine(dir, m.Installer)))
            .OrderByDescending(m => System.Version.Parse(m!.Version))
            .FirstOrDefault();
        if (latest is null) return null;
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(File.ReadAllBytes(Path.Combine(dir, latest.Installer)));
        return new
        {
            version = latest.Version,
            installerUrl = "update/files/" + Uri.EscapeDataString(latest.Installer),
            sha256 = string.Concat(hash.Select(b => b.ToString("x2"))),
            publishedUtc = latest.PublishedUtc,
            notes = latest.Notes
        };
    }

    private Reply UpdateFile(string name)
    {
        var dir = Path.Combine(_catalogue.Root, "updates");
        var named = Directory.Exists(dir) && Directory.GetFiles(dir, "*.json")
            .Select(f => JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(f), Catalogue.ReadOptions))
            .Any(m => m?.Installer == name && name == Path.GetFileName(name));
        var path = Path.Combine(dir, name);
        return named && File.Exists(path) ? Reply.Bytes(File.ReadAllBytes(path), "application/octet-stream") : Reply.NotFound();
    }
}
