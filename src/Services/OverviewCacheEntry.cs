/*
 * Record pairing a title id and media type with overview text, the requested and source languages,
 * and its saved timestamp.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

using SolriRen.Configuration;
using SolriRen.Models;

namespace SolriRen.Services
{
    internal sealed record OverviewCacheEntry(
        int TmdbId,
        string MediaType,
        string RequestedLanguage,
        string SourceLanguage,
        string Overview,
        DateTimeOffset SavedUtc);
}
