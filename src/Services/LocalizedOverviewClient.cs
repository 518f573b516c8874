/*
 * Fetches an overview text for a title in a requested language from the backend, and keeps one
 * JSON cache file per type, id and language. GetAsync reads the cache first and returns a fresh
 * entry as is. If English is requested and an English text is supplied, it skips the request.
 * Otherwise it calls the backend, and on HTTP, timeout or JSON failure it returns the cached or
 * English text. Save writes to a temp file and then moves it over the cache path. Valid checks
 * both cache entries and backend replies.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SolriRen.Configuration;

namespace SolriRen.Services;

internal sealed class LocalizedOverviewClient
{
    /// <summary>
    /// Used only when no client is injected; its 10-second timeout surfaces as
    /// OperationCanceledException, which GetAsync treats as a failed request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _cacheDir;

    internal LocalizedOverviewClient(HttpClient? http = null, string? cacheDir = null, string? baseUrl = null)
    {
        _http = http ?? Http;
        _baseUrl = (baseUrl ?? new BackendOptions().BaseUrl).TrimEnd('/');
        _cacheDir = cacheDir ?? Path.Combine(TalvelioPaths.CacheDir, "localized-overviews");
    }

    /// <summary>
    /// Example: type "movie", id 603 and language "de" give "movie-603-de.json" inside the cache
    /// directory.
    /// </summary>
    private string CachePath(int id, string type, string language) => Path.Combine(_cacheDir, $"{type}-{id}-{language}.json");

    /// <summary>
    /// The entry must echo the requested id, type and language, and its source language must be the
    /// requested one, "en" or empty, so a "de" entry sourced from "fr" is rejected.
    /// </summary>
    private static bool Valid(OverviewCacheEntry entry, int id, string type, string language) => 
        entry.TmdbId == id && entry.MediaType == type && entry.RequestedLanguage == language &&
        (entry.SourceLanguage == language || entry.SourceLanguage == "en" || entry.SourceLanguage == "");

    internal OverviewCacheEntry? Read(int id, string type, string language)
    {
        try
        {
            var entry = JsonSerializer.Deserialize<OverviewCacheEntry>(File.ReadAllText(CachePath(id, type, language)), Json);
            return entry is not null && Valid(entry, id, type, language) ? entry : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private void Save(OverviewCacheEntry entry)
    {
        string? temp = null;
        try
        {
            Directory.CreateDirectory(_cacheDir);
            var path = CachePath(entry.TmdbId, entry.MediaType, entry.RequestedLanguage);
            // The random suffix keeps concurrent saves of the same key from writing the same temp
            // file; errors are swallowed and any leftover temp file is deleted.
            temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(entry));
            File.Move(temp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { if (temp is not null) try { File.Delete(temp); } catch (IOException) { } }
    }

    internal async Task<string?> GetAsync(int id, string type, string language, string? english, CancellationToken ct)
    {
        var cached = Read(id, type, language);
        var fallback = !string.IsNullOrWhiteSpace(cached?.Overview) ? cached!.Overview : english;
        // Blank cached overviews stay fresh for one day and non-blank ones for seven. Example: an
        // entry with text saved three days ago is returned without a request, while a blank one of
        // the same age is fetched again.
        if (cached is not null && DateTimeOffset.UtcNow - cached.SavedUtc < (string.IsNullOrWhiteSpace(cached.Overview) ? TimeSpan.FromDays(1) : TimeSpan.FromDays(7)))
            return string.IsNullOrWhiteSpace(cached.Overview) ? english : cached.Overview;
        // English needs no request when the caller already has the text; it is cached with source
        // "en" so Valid accepts it later.
        if (language == "en" && !string.IsNullOrWhiteSpace(english))
        {
            Save(new(id, type, language, "en", english.Trim(), DateTimeOffset.UtcNow));
            return english.Trim();
        }
        // Cancellation by the caller's token is rethrown; client timeouts, HTTP and JSON errors
        // return the cached text or the English one.
        try
        {
            var entry = await _http.GetFromJsonAsync<OverviewCacheEntry>($"{_baseUrl}/metadata/overview/{type}/{id}?language={Uri.EscapeDataString(language)}", Json, ct);
            ct.ThrowIfCancellationRequested();
            if (entry is null || !Valid(entry, id, type, language))
                return fallback;
            var overview = entry.Overview?.Trim() ?? "";
            var sourceLanguage = entry.SourceLanguage;
            // A blank backend overview is replaced by the English text and marked "en", so the
            // saved entry still passes Valid.
            if (string.IsNullOrWhiteSpace(overview) && !string.IsNullOrWhiteSpace(english))
            {
                overview = english.Trim();
                sourceLanguage = "en";
            }
            Save(entry with { Overview = overview, SourceLanguage = sourceLanguage, SavedUtc = DateTimeOffset.UtcNow });
            return overview;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException) { return fallback; }
    }
}
