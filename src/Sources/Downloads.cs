using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AssetLibrary.Sources;

/// <summary>
/// Active and finished downloads, one per asset, shared between the grid, the
/// preview panel and the settings page. Kept outside the panel so a download
/// carries on, visibly, after the panel is closed.
/// </summary>
public static class Downloads
{
    /// <summary>
    /// One entry per asset key; Task, Progress and Error are written from the download thread and
    /// read by the UI without locking, so readers see whichever value was last stored.
    /// </summary>
    public class State
    {
        public Task<string> Task;
        public double Progress; // 0..1, -1 when the source reports it indeterminately
        public string Error;
    }

    private static readonly ConcurrentDictionary<string, State> _states = new();

    /// <summary>Keys already looked for on disk and not found, so the grid
    /// repaint does not stat the same paths over and over.</summary>
    private static readonly ConcurrentDictionary<string, bool> _notCached = new();

    /// <summary>True while any download is still running, which keeps the unload
    /// prompt honest: an unfinished download is work that would be lost.</summary>
    public static bool AnyActive => _states.Values.Any(s => s.Task is { IsCompleted: false });

    public static string DirFor(Asset a) =>
        Path.Combine(AssetLibraryPlugIn.CacheRoot, Safe(a.Source.Name), Safe(a.Id));

    public static State Get(Asset a)
    {
        // A live or finished entry wins over the disk check, so a running download is never
        // answered from a stale marker.
        if (_states.TryGetValue(a.Key, out var s)) return s;
        // Remembered misses skip the disk; ClearCache empties this set. A model written to disk by
        // other means stays invisible until then.
        if (_notCached.ContainsKey(a.Key)) return null;
        // A download finished in an earlier session, or a previous plugin load:
        // answer from disk.
        var cached = CachedModel(a);
        if (cached == null) { _notCached[a.Key] = true; return null; }
        // GetOrAdd rather than an indexer store, so a download started by Ensure between the check
        // and here is not replaced by the disk answer.
        return _states.GetOrAdd(a.Key, _ => new State { Task = Task.FromResult(cached), Progress = 1 });
    }

    public static bool IsReady(Asset a) => Get(a)?.Task is { IsCompletedSuccessfully: true };

    public static State Ensure(Asset a)
    {
        // A faulted or cancelled entry is retried with a fresh State; any other entry, running or
        // done, is shared so two clicks start one download.
        if (Get(a) is { } cached && !cached.Task.IsFaulted && !cached.Task.IsCanceled) return cached;
        var state = new State();
        var dir = DirFor(a);
        // Progress is written straight from the source's thread, not marshalled as Progress<T>
        // would do, so no UI synchronisation context is needed.
        var ip = new SyncProgress(p => state.Progress = p);
        state.Task = Task.Run(async () =>
        {
            try
            {
                var r = await a.Source.DownloadAsync(a, dir, ip, CancellationToken.None).ConfigureAwait(false);
                // The marker is written only for models inside the asset's folder, since
                // CachedModel resolves it relative to that folder.
                if (r.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                    File.WriteAllText(Path.Combine(dir, ".done"), Path.GetRelativePath(dir, r));
                // Set after the marker is written, so 1 means the model is on disk and recorded.
                state.Progress = 1;
                return r;
            }
            catch (Exception ex) { state.Error = ex is UserMessageException ? ex.Message : ex.GetType().Name + ": " + ex.Message; throw; }
        });
        // Overwrites any faulted entry and the miss is not removed from _notCached; Get finds this
        // entry first anyway.
        _states[a.Key] = state;
        return state;
    }

    /// <summary>The model from an earlier download in this asset's cache folder, out the .done
    /// marker, for Get to answer from. The marker holds the model's relative path rather than a
    /// scan for loose files, since a source may cache its own files beside the model.</summary>
    private static string CachedModel(Asset a)
    {
        var dir = DirFor(a);
        var marker = Path.Combine(dir, ".done");
        if (!File.Exists(marker)) return null;
        // The marker holds a path relative to dir, e.g. "2k/chair.gltf" for a Poly Haven download.
        var model = Path.Combine(dir, File.ReadAllText(marker).Trim());
        return File.Exists(model) ? model : null;
    }

    public static void ClearCache()
    {
        // Only finished entries are dropped; running downloads keep their State and their folders
        // may fail to delete below.
        foreach (var key in _states.Where(kv => kv.Value.Task.IsCompleted).Select(kv => kv.Key).ToList())
            _states.TryRemove(key, out _);
        _notCached.Clear();
        var root = AssetLibraryPlugIn.CacheRoot;
        if (!Directory.Exists(root)) return;
        foreach (var d in Directory.GetDirectories(root))
            try { Directory.Delete(d, true); } catch { }
    }

    public static string Safe(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Windows drops trailing dots from folder names, so "v1." and "v1" would otherwise point
        // at the same folder under different strings.
        return s.Trim().TrimEnd('.');
    }

    private sealed class SyncProgress : IProgress<double>
    {
        private readonly Action<double> _a;
        public SyncProgress(Action<double> a) => _a = a;

        public void Report(double value) => _a(value);
    }
}
