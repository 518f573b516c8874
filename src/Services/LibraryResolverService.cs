/*
 * Resolves a scanned library into titles backed by metadata, working on up to four at a time. Each
 * title either reuses a saved Ready state from the lifecycle store, or goes through
 * LibrarySeriesResolver and then has its poster downloaded. Saved states that already exist are
 * updated with the outcome. onResolved is awaited for each title, and MetadataProgressChanged
 * reports completion counts. A failure other than cancellation drops only that title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using SolriRen.Models;

namespace SolriRen.Services
{
    public sealed class LibraryResolverService
    {
        /// <summary>
        /// The event is static, so every instance reports to the same subscribers; the arguments
        /// are the completed count and the total.
        /// </summary>
        public static event Action<int, int>? MetadataProgressChanged;

        private readonly LibrarySeriesResolver _resolver;

        public LibraryResolverService(
            SeriesMetadataService metadataService,
            MovieMetadataService movieMetadataService)
        {
            _resolver = new LibrarySeriesResolver(metadataService, movieMetadataService);
        }

        public async Task<List<ResolvedLibrarySeries>> ResolveLibraryAsync(
            List<SeriesStructure> seriesList,
            Func<ResolvedLibrarySeries, Task>? onResolved = null,
            string? rootFolder = null,
            CancellationToken cancellationToken = default)
        {
            if (seriesList == null || seriesList.Count == 0) return new List<ResolvedLibrarySeries>();

            int total = seriesList.Count;
            int completed = 0;
            ReportProgress(0, total);
            // Without a root folder, no lifecycle state is read or written.
            LibraryLifecycleStore? stateStore = rootFolder == null ? null : new LibraryLifecycleStore(null);
            using var gate = new SemaphoreSlim(4);
            // Task.WhenAll keeps results in input order even though titles finish in any order.
            var resolvedTitles = await Task.WhenAll(seriesList.Select(async series =>
            {
                await gate.WaitAsync(cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    LibraryTitleState? saved = stateStore?.Find(rootFolder!, series);
                    ResolvedLibrarySeries? resolved;
                    // The saved result is reused only when it is Ready, belongs to the same series
                    // id, and still passes IsReady for its metadata and poster.
                    if (saved?.State == LibraryProcessingState.Ready &&
                        saved.Structure.SeriesId == series.SeriesId &&
                        LibraryLifecycleStore.IsReady(saved.Metadata, saved.Poster))
                    {
                        resolved = new ResolvedLibrarySeries
                        {
                            SeriesId = series.SeriesId,
                            Structure = series,
                            Metadata = saved.Metadata
                        };
                        resolved.Metadata!.PosterPath = saved.Poster;
                        // Saved metadata is bound again to this scan's structure, so episode paths
                        // and availability come from the current files.
                        LibrarySeriesResolver.BindLocalFilesToResolvedMetadata(series, resolved.Metadata);
                        LibrarySeriesResolver.CopyEpisodeMetadataToLocalStructure(series, resolved.Metadata);
                    }
                    else
                    {
                        resolved = await _resolver.ResolveAsync(series, cancellationToken);
                        if (resolved?.Metadata != null)
                        {
                            string posterReference = MediaImageCache.NormalizePosterReference(resolved.Metadata.PosterPath, 342);

                            string? downloaded = await MediaImageCache.EnsureDownloadedAsync(
                                posterReference,
                                new SolriRen.Configuration.BackendOptions().BaseUrl,
                                cancellationToken,
                                ImagePriority.Prefetch);

                            // If the download yields nothing, the poster path stays as the
                            // resolver returned it.
                            if (!string.IsNullOrWhiteSpace(downloaded))
                                resolved.Metadata.PosterPath = downloaded;
                        }
                    }
                    // Only titles that already have a saved state are updated; this code adds no
                    // state for new titles.
                    if (saved != null && resolved != null)
                    {
                        saved.Structure = series;
                        saved.Metadata = resolved.Metadata;
                        saved.Poster = resolved.Metadata?.PosterPath ?? "";
                        // If IsReady fails, null metadata gives RetryPending and anything else
                        // gives ArtworkUnavailable. The Reason below follows that state.
                        saved.State = LibraryLifecycleStore.IsReady(saved.Metadata, saved.Poster)
                            ? LibraryProcessingState.Ready
                            : resolved.Metadata == null ? LibraryProcessingState.RetryPending : LibraryProcessingState.ArtworkUnavailable;
                        saved.Reason = saved.State == LibraryProcessingState.RetryPending
                            ? "Metadata unavailable; retry with Sync."
                            : saved.State == LibraryProcessingState.ArtworkUnavailable
                                ? "Poster unavailable; retry with Sync."
                                : "";
                        // Cancellation is checked before saving, so a cancelled run does not
                        // persist this title's state.
                        cancellationToken.ThrowIfCancellationRequested();
                        stateStore!.Save(rootFolder!, saved);
                    }

                    // Progressive branch observer — if provided, notify as each branch resolves
                    if (resolved != null && onResolved != null)
                    {
                        await onResolved(resolved);
                    }

                    return resolved;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch
                {
                    // A single broken branch must not abort the whole scan.
                    LibraryTitleState? failed = stateStore?.Find(rootFolder!, series);
                    // Any other failure marks an existing saved state as RetryPending and yields
                    // null, which the final filter drops.
                    if (failed != null)
                    {
                        failed.State = LibraryProcessingState.RetryPending;
                        failed.Reason = "Temporary processing failure; retry with Sync.";
                        stateStore!.Save(rootFolder!, failed);
                    }
                    return null;
                }
                finally
                {
                    gate.Release();
                    // This runs for every title that acquired the gate, whether it succeeded,
                    // failed or was cancelled. For 10 titles, subscribers see 0/10 and then 1/10
                    // through 10/10 in completion order. Cancellation while waiting at the gate
                    // skips this step.
                    ReportProgress(Interlocked.Increment(ref completed), total);
                }
            }));

            return resolvedTitles
                .Where(x => x != null)
                .Select(x => x!)
                .ToList();
        }

        private static void ReportProgress(int current, int total)
        {
            // Exceptions thrown by subscribers are swallowed, so a handler cannot fail a title.
            try { MetadataProgressChanged?.Invoke(current, total); } catch { }
        }
    }
}
