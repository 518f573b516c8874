// stubs/backend — stand-in for the program's backend: the subtitle routes (README, "Backend routes:
// subtitles"). GET subtitles/search finds the catalogue's subtitle files by movie hash or by
// type/tmdbId/imdbId/title/year/season/episode in one language; GET subtitles/download/{fileId}
// answers with the file. Files lie in subtitles/<tv|movie>/<tmdbId>/<language>/<name>.<srt|ass|ssa|vtt|sub>,
// season and episode taken from "S01E02" in the name; an optional <name>.<ext>.json beside a file
// gives {"movieHash","fileSize","fps","hearingImpaired"} of the video it was made for.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolriRen.Backend;

internal sealed class SubtitleRoutes
{
    private static readonly string[] Formats = { ".srt", ".ass", ".ssa", ".vtt", ".sub" };
    private readonly Catalogue _catalogue;
    private readonly ConcurrentDictionary<string, int> _downloads = new();

    public SubtitleRoutes(Catalogue catalogue) => _catalogue = catalogue;

    private sealed class Sidecar
    {
        public string? MovieHash { get; set; }
        public long? FileSize { get; set; }
        public double? Fps { get; set; }
        public bool HearingImpaired { get; set; }
    }

    private sealed class SubtitleFile
    {
        public SubtitleFile(string path, string fileId, string type, int tmdbId, string language, int? season, int? episode, Sidecar meta) =>
            (Path, FileId, Type, TmdbId, Language, Season, Episode, Meta) = (path, fileId, type, tmdbId, language, season, episode, meta);

        public string Path { get; }
        public string FileId { get; }
        public string Type { get; }
        public int TmdbId { get; }
        public string Language { get; }
        public int? Season { get; }
        public int? Episode { get; }
        public Sidecar Meta { get; }
    }

    private List<SubtitleFile> All()
    {
        var root = System.IO.Path.Combine(_catalogue.Root, "subtitles");
        if (!Directory.Exists(root)) return new();
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => Formats.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()))
            .Select(f =>
            {
                var parts = f.Substring(root.Length).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 4 || parts[0] is not ("tv" or "movie") || !int.TryParse(parts[1], out var id)) return null;
                var se = Regex.Match(parts[3], @"(?i)S(\d{1,2})E(\d{1,3})");
                var meta = File.Exists(f + ".json")
                    ? JsonSerializer.Deserialize<Sidecar>(File.ReadAllText(f + ".json"), Catalogue.ReadOptions) ?? new()
                    : new Sidecar();
                using var sha = SHA256.Create();
                var fileId = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("/", parts))).Take(8).Select(b => b.ToString("x2")));
                return new SubtitleFile(f, fileId, parts[0], id, parts[2].ToLowerInvariant(),
                    se.Success ? int.Parse(se.Groups[1].Value) : null, se.Success ? int.Parse(se.Groups[2].Value) : null, meta);
            })
            .Where(s => s is not null)
            .ToList()!;
    }

    public Reply Search(NameValueCollection q)
    {
        var language = (q["language"] ?? "").Trim().ToLowerInvariant();
        if (language.Length == 0) return Reply.Text(400, "language is required.");
        var files = All().Where(s => s.Language == language);

        if (!string.IsNullOrWhiteSpace(q["moviehash"]))
        {
            long? size = long.TryParse(q["filesize"], out var n) ? n : null;
            files = files.Where(s => string.Equals(s.Meta.MovieHash, q["moviehash"], StringComparison.OrdinalIgnoreCase) &&
                                     (size is null || s.Meta.FileSize is null || s.Meta.FileSize == size));
        }
        else
        {
            var types = q["type"] is "tv" or "movie" ? new[] { q["type"]! } : new[] { "tv", "movie" };
            var titles = types.SelectMany(_catalogue.All).ToList();
            // Every given identifier narrows the titles: tmdbId, imdbId, then title (and year).
            if (int.TryParse(q["tmdbId"], out var tmdbId)) titles = titles.Where(t => t.TmdbId == tmdbId).ToList();
            if (!string.IsNullOrWhiteSpace(q["imdbId"])) titles = titles.Where(t => string.Equals(t.ImdbId, q["imdbId"], StringComparison.OrdinalIgnoreCase)).ToList();
            if (!string.IsNullOrWhiteSpace(q["title"])) titles = titles.Where(t => t.Keys().Contains(Catalogue.Key(q["title"]))).ToList();
            if (int.TryParse(q["year"], out var year) && titles.Any(t => t.Year == year)) titles = titles.Where(t => t.Year == year).ToList();
            int? season = int.TryParse(q["season"], out var sn) ? sn : null, episode = int.TryParse(q["episode"], out var en) ? en : null;
            files = files.Where(s => titles.Any(t => t.MediaType == s.Type && t.TmdbId == s.TmdbId) &&
                                     (season is null || s.Season is null || s.Season == season) &&
                                     (episode is null || s.Episode is null || s.Episode == episode));
        }

        return Reply.Json(files.Select(s =>
        {
            var name = System.IO.Path.GetFileName(s.Path);
            var item = new Dictionary<string, object?>
            {
                ["id"] = s.FileId, ["fileId"] = s.FileId, ["sourceProvider"] = "backend", ["language"] = s.Language,
                ["fileName"] = name, ["releaseName"] = System.IO.Path.GetFileNameWithoutExtension(name),
                ["format"] = System.IO.Path.GetExtension(name).TrimStart('.').ToLowerInvariant(),
                ["downloadCount"] = _downloads.TryGetValue(s.FileId, out var c) ? c : 0,
                ["hearingImpaired"] = s.Meta.HearingImpaired, ["fps"] = s.Meta.Fps, ["movieHash"] = s.Meta.MovieHash,
                ["tmdbId"] = s.TmdbId, ["imdbId"] = _catalogue.Find(s.Type, s.TmdbId)?.ImdbId,
                ["season"] = s.Season, ["episode"] = s.Episode
            };
            return item.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value);
        }).ToList());
    }

    public Reply Download(string fileId)
    {
        var file = All().FirstOrDefault(s => s.FileId == fileId);
        if (file is null) return Reply.NotFound("No such subtitle file.");
        _downloads.AddOrUpdate(fileId, 1, (_, c) => c + 1);
        var ext = System.IO.Path.GetExtension(file.Path).ToLowerInvariant();
        return Reply.Bytes(File.ReadAllBytes(file.Path), ext switch
        {
            ".srt" => "application/x-subrip", ".vtt" => "text/vtt", _ => "text/plain"
        }, System.IO.Path.GetFileName(file.Path));
    }
}
