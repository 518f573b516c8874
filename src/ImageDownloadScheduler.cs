/*
 * Runs keyed downloads on a fixed set of worker tasks, merging repeat requests for one key into
 * one job whose string result every caller shares. Requests create or promote jobs under one lock;
 * workers wake on semaphore permits, claim a job by marking it Running, download with a timeout,
 * then publish the result and drop the key, so a later request for that key starts afresh.
 */
namespace SolriRen;

/// <summary>
/// Priority download queue for artwork. Requests for one key share one
/// in-flight download. A request with a higher priority promotes an identical
/// queued request without starting a second download.
///
/// Background workers drain the unified priority queue, while a dedicated
/// worker takes only interactive requests, so an interactive request never
/// waits behind a full queue of prefetches.
/// </summary>
internal sealed class ImageDownloadScheduler : IDisposable
{
    /// <summary>
    /// Running and the job's presence in _jobs change only under _sync. Completion runs
    /// continuations asynchronously, so a waiter's continuation never runs inside the worker's
    /// lock.
    /// </summary>
    private sealed class Job
    {
        public required string Key;
        public required Func<CancellationToken, Task<string>> Download;
        public ImagePriority Priority;
        public bool Running;
        public TaskCompletionSource<string> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly object _sync = new();
    private readonly Dictionary<string, Job> _jobs =
        new(StringComparer.Ordinal);
    private readonly PriorityQueue<Job, (int rank, long order)> _queue = new();
    private readonly Queue<Job> _interactive = new();
    private readonly SemaphoreSlim _available = new(0);
    private readonly SemaphoreSlim _interactiveAvailable = new(0);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly TimeSpan _timeout;
    private readonly Task[] _workers;
    private long _order;

    public ImageDownloadScheduler(
        int backgroundWorkers = 3,
        TimeSpan? timeout = null)
    {
        _timeout = timeout ?? TimeSpan.FromSeconds(25);
        // At least one background worker starts, plus one interactive-only worker; the default of
        // 3 gives four tasks.
        _workers = Enumerable.Range(0, Math.Max(1, backgroundWorkers))
            .Select(_ => Task.Run(() => RunAsync(false)))
            .Append(Task.Run(() => RunAsync(true)))
            .ToArray();
    }

    public Task<string> RequestAsync(
        string key,
        ImagePriority priority,
        Func<CancellationToken, Task<string>> download,
        CancellationToken waiterToken = default)
    {
        waiterToken.ThrowIfCancellationRequested();

        Task<string> task;

        lock (_sync)
        {
            if (_shutdown.IsCancellationRequested)
                throw new ObjectDisposedException(nameof(ImageDownloadScheduler));

            if (!_jobs.TryGetValue(key, out var job))
            {
                job = new Job { Key = key, Priority = priority, Download = download };
                _jobs.Add(key, job);
                Enqueue(job);
            }
            else if (priority < job.Priority)
            {
                // A lower numeric priority ranks higher, because the heap dequeues the smallest
                // (rank, order) first. An equal or lower-ranked request leaves the job unchanged.
                job.Priority = priority;

                // A running job needs no second queue entry.
                if (!job.Running)
                    Enqueue(job);
            }

            task = job.Completion.Task;
        }

        // Cancelling this token ends only this caller's wait; the shared download and other
        // waiters continue.
        return waiterToken.CanBeCanceled
            ? task.WaitAsync(waiterToken)
            : task;
    }

    private void Enqueue(Job job)
    {
        // The order counter breaks ties first-in, first-out. A promoted job gets a second heap
        // entry; the older one is skipped when dequeued because the job is by then Running or
        // completed.
        _queue.Enqueue(job, ((int)job.Priority, _order++));
        _available.Release();

        // One consumer wakes for each available semaphore permit; queued
        // interactive items also get one reserved direct wakeup.
        if (job.Priority == ImagePriority.Interactive)
        {
            _interactive.Enqueue(job);
            _interactiveAvailable.Release();
        }
    }

    private async Task RunAsync(bool interactiveOnly)
    {
        try
        {
            while (true)
            {
                await (interactiveOnly ? _interactiveAvailable : _available)
                    .WaitAsync(_shutdown.Token)
                    .ConfigureAwait(false);

                Job job = null;

                lock (_sync)
                {
                    // Stale entries are discarded here until a claimable job appears. If none
                    // remains, the permit is spent and the worker waits again.
                    while (interactiveOnly
                        ? _interactive.Count > 0
                        : _queue.Count > 0)
                    {
                        var candidate = interactiveOnly
                            ? _interactive.Dequeue()
                            : _queue.Dequeue();

                        // Already running or already completed: nothing to do.
                        if (!candidate.Running && !candidate.Completion.Task.IsCompleted)
                        {
                            candidate.Running = true;
                            job = candidate;
                            break;
                        }
                    }
                }

                if (job is null)
                    continue;

                string result = "";

                try
                {
                    using var budget = CancellationTokenSource.CreateLinkedTokenSource(
                        _shutdown.Token);
                    // The token fires on shutdown or after the timeout (25 seconds by default),
                    // and WaitAsync stops waiting then even if the download ignores its token.
                    budget.CancelAfter(_timeout);

                    result = await job
                        .Download(budget.Token)
                        .WaitAsync(budget.Token)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Failure, timeout and cancellation all give waiters an empty string, never an
                    // exception.
                    result = "";
                }
                finally
                {
                    lock (_sync)
                    {
                        job.Completion.TrySetResult(result);
                        _jobs.Remove(job.Key);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Cancelling wakes every worker out of WaitAsync and cancels running downloads through
            // their linked tokens. Later RequestAsync calls throw ObjectDisposedException.
            _shutdown.Cancel();

            // Waiters get an empty string now; a worker's later TrySetResult on the same job has
            // no effect.
            foreach (var job in _jobs.Values)
                job.Completion.TrySetResult("");

            _jobs.Clear();
        }
    }
}
