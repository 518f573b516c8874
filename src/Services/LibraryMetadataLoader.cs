/*
 * Fetches series metadata for each id in turn, awaiting each load before starting the next. It
 * returns the non-null results in input order and drops ids that yield null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolriRen.Models;

namespace SolriRen.Services;

public sealed class LibraryMetadataLoader
{
    private readonly SeriesMetadataService _metadataService;

    public LibraryMetadataLoader(SeriesMetadataService metadataService)
    {
        _metadataService = metadataService;
    }

    public async Task<List<ResolvedSeries>> LoadSeriesBatchAsync(List<int> tmdbIds)
    {
        var result = new List<ResolvedSeries>();

        foreach (int tmdbId in tmdbIds)
        {
            ResolvedSeries? metadata = await _metadataService.LoadSeriesAsync(tmdbId);
            if (metadata != null) result.Add(metadata);
        }

        return result;
    }
}
