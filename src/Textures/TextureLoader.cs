using Skins.Config;
using System.Collections.Concurrent;
using System.Diagnostics;
using UnityEngine;

namespace Skins.Textures;

// Loads textures off the main thread; only the upload in Finish runs on the main thread.
// In-flight loads of the same texture coalesce into one job and cached textures are returned
// immediately. Missing files and failed loads call back with null.
public static class TextureLoader
{
    /// <summary>
    /// Leaves one core free for the main thread when it can, never below one worker or above eight;
    /// on a 4-core machine this gives 3.
    /// </summary>
    public static readonly int MaxWorkers = Math.Clamp(Environment.ProcessorCount - 1, 1, 8);

    // Limits how many jobs read and prepare textures at the same time.
    private static readonly SemaphoreSlim WorkerSlots = new(MaxWorkers);
    /// <summary>
    /// Touched only on the main thread, from Request, CancelAll and Finish, so it takes no lock.
    /// </summary>
    private static readonly Dictionary<string, Job> InFlight = new();
    /// <summary>
    /// Workers enqueue here from pool threads and Pump drains it on the main thread, which is why
    /// this one is concurrent.
    /// </summary>
    private static readonly ConcurrentQueue<Job> Completed = new();

    /// <summary>
    /// A job keeps the generation it started in; Finish drops any job whose generation no longer
    /// matches.
    /// </summary>
    private static int _generation;
    /// <summary>
    /// Counts every started job until Finish runs, including cancelled ones, so DrainBlocking also
    /// waits for results it will throw away.
    /// </summary>
    private static int _pending;

    public static int Pending => _pending;

    public static void Request(string path, TextureOptions options, Action<Texture2D> onReady)
    {
        var key = TextureLibrary.CacheKey(path, options);
        if (TextureLibrary.TryGetCached(key, out var cached))
        {
            // A cache hit calls back synchronously, before Request returns, unlike every other
            // success path.
            onReady(cached);
            return;
        }
        if (InFlight.TryGetValue(key, out var running))
        {
            // A repeat request for a key already loading only adds its callback, so one read and
            // one upload serve every caller.
            running.Callbacks.Add(onReady);
            return;
        }

        var normalized = Path.GetFullPath(path);
        if (!File.Exists(normalized))
        {
            Logger.Warn($"[TextureLoader] Texture not found: {path}");
            // A missing file is reported through the callback at once and starts no job.
            onReady(null);
            return;
        }

        TexturePipeline.Warmup();

        var job = new Job
        {
            Key = key,
            Path = normalized,
            Name = Path.GetFileNameWithoutExtension(normalized),
            Options = options,
            Compress = !ConfigMgr.DevEnables(eDevOpts.NoCompress),
            Generation = _generation,
        };
        job.Callbacks.Add(onReady);
        // Registered before Task.Run so a second Request for this key arriving before the worker
        // starts will still find it.
        InFlight[key] = job;
        _pending++;
        Task.Run(() => RunJob(job));
    }

    private static async Task RunJob(Job job)
    {
        await WorkerSlots.WaitAsync();
        try
        {
            var bytes = File.ReadAllBytes(job.Path);
            // An exception here is stored rather than thrown, so the job always reaches the
            // completed queue.
            job.Result = TexturePipeline.Prepare(bytes, job.Options, job.Compress);
        }
        catch (Exception ex)
        {
            job.Error = ex.ToString();
        }
        finally
        {
            WorkerSlots.Release();
            // Enqueued in finally so that every job, failed or not, reaches Finish and brings the
            // pending count back down.
            Completed.Enqueue(job);
        }
    }

    // Finish decoded textures on the main thread; budgetMs caps wall time per call (0 = drain all).
    public static int Pump(double budgetMs = 0)
    {
        if (Completed.IsEmpty) return 0;
        var sw = Stopwatch.StartNew();
        var finished = 0;
        while (Completed.TryDequeue(out var job))
        {
            Finish(job);
            finished++;
            // The budget is checked after each finish, so at least one job is handled per call
            // even with a tiny budget.
            if (budgetMs > 0 && sw.Elapsed.TotalMilliseconds >= budgetMs) break;
        }
        return finished;
    }

    public static void DrainBlocking()
    {
        // Busy-waits with a 1 ms sleep; it only returns once every started job, including
        // cancelled ones, has been finished.
        while (_pending > 0)
            if (Pump() == 0) Thread.Sleep(1);
    }

    // Invalidates queued completions; currently-running workers finish but their results are dropped.
    public static void CancelAll()
    {
        _generation++;
        // Clearing this lets a new request for the same key start a fresh job rather than join a
        // job that will be dropped.
        InFlight.Clear();
    }

    private static void Finish(Job job)
    {
        _pending--;
        // Stale jobs return before InFlight.Remove so they cannot remove a newer job registered
        // under the same key; their callbacks never run.
        if (job.Generation != _generation) return;
        InFlight.Remove(job.Key);

        Texture2D texture = null;
        if (job.Error != null)
        {
            Logger.Error($"[TextureLoader] Failed to load '{job.Path}': {job.Error}");
        }
        else
        {
            texture = TextureLibrary.Upload(job.Result, job.Options, job.Name, job.Key);
        }
        foreach (var callback in job.Callbacks) callback(texture);
    }

    private sealed class Job
    {
        public string Key = "", Path = "", Name = "";
        public TextureOptions Options;
        public bool Compress;
        public int Generation;
        public PreparedTexture Result;
        public string Error;
        public readonly List<Action<Texture2D>> Callbacks = new();
    }
}
