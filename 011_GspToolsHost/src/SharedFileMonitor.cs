using System.Collections.Concurrent;

namespace GspTools.Host;

/// <summary>
/// Watches shared files and calls subscriber callbacks when they change on disk.
/// One <see cref="FileSystemWatcher"/> per directory; the Changed and Renamed events
/// cover both in-place writes and atomic rename-over writes.
/// </summary>
public class SharedFileMonitor(Action<string>? log = null) : ISharedFileMonitor, IDisposable
{
    private readonly Action<string>? _log = log;
    private readonly object _lock = new();
    private readonly Dictionary<string, FileSystemWatcher> _watchers = [];
    private readonly Dictionary<string, PendingWatch> _pending = [];
    private readonly Dictionary<string, List<Action>> _subscribers = [];
    private bool _suppressed;
    private bool _disposed;

    /// <summary>
    /// An in-flight wait for a directory that does not exist yet, with the deepest
    /// existing ancestor being watched to tell us when the directory shows up.
    /// </summary>
    private sealed class PendingWatch(string dir, FileSystemWatcher ancestorWatcher)
    {
        private readonly FileSystemWatcher _ancestor = ancestorWatcher;
        public string Dir { get; } = dir;

        public void Dispose()
        {
            _ancestor.EnableRaisingEvents = false;
            _ancestor.Dispose();
        }
    }

    private sealed class Subscription(
        SharedFileMonitor owner,
        string key,
        Action callback) : IFileSubscription, IDisposable
    {
        private readonly SharedFileMonitor _owner = owner;
        private readonly string _key = key;
        private readonly Action _callback = callback;

        public void Dispose()
        {
            _owner.Unsubscribe(_key, _callback);
        }
    }
    public IFileSubscription Subscribe(string filePath, Action callback)
    {
        string fullPath = Path.GetFullPath(filePath);
        string dir = Path.GetDirectoryName(fullPath)!;
        string key = fullPath.ToLowerInvariant();

        lock (_lock)
        {
            if (!_subscribers.TryGetValue(key, out List<Action>? callbacks))
            {
                callbacks = [];
                _subscribers[key] = callbacks;
            }
            callbacks.Add(callback);

            EnsureWatcher(dir);
        }

        return new Subscription(this, key, callback);
    }

    public void Suppress() => _suppressed = true;
    public void Resume() => _suppressed = false;

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            foreach (FileSystemWatcher watcher in _watchers.Values)
            {
                watcher.Changed -= OnChanged;
                watcher.Renamed -= OnRenamed;
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            _watchers.Clear();
            foreach (PendingWatch pending in _pending.Values)
            {
                pending.Dispose();
            }
            _pending.Clear();

            _subscribers.Clear();
        }
        GC.SuppressFinalize(this);
    }

    private void EnsureWatcher(string dir)
    {
        string dirKey = dir.ToLowerInvariant();
        if (_watchers.ContainsKey(dirKey) || _pending.ContainsKey(dirKey))
        {
            return;
        }

        try
        {
            if (Directory.Exists(dir))
            {
                _watchers[dirKey] = CreateWatcher(dir);
                return;
            }

            // Watching a path that doesn't exist throws ArgumentException, so wait on
            // the deepest ancestor that really exists and let PromoteIfReadyCore
            // promote the watch once the directory appears.
            string? ancestor = NearestExistingAncestor(dir);
            if (ancestor is null)
            {
                _log?.Invoke($"'{dir}' is unreachable — not watching it");
                return;
            }

            var ancestorWatcher = new FileSystemWatcher(ancestor)
            {
                NotifyFilter = NotifyFilters.DirectoryName,
                IncludeSubdirectories = true,
                EnableRaisingEvents = true,
            };
            _pending[dirKey] = new PendingWatch(dir, ancestorWatcher);
            ancestorWatcher.Created += (_, __) => PromoteIfReady(dirKey);
            ancestorWatcher.Renamed += (_, __) => PromoteIfReady(dirKey);
            _log?.Invoke($"'{dir}' does not exist — watch deferred, waiting on '{ancestor}'");
        }
        catch (Exception ex)
        {
            // Best-effort; a directory that can't be watched is skipped.
            _pending.Remove(dirKey);
            _log?.Invoke($"could not watch '{dir}': {ex.Message}");
            return;
        }

        // The directory could already exist by the time _pending is written above
        // (a Created event could have been missed). Re-check now.
        PromoteIfReadyCore(dirKey, out List<string>? notify);
    }

    private FileSystemWatcher CreateWatcher(string dir)
    {
        var watcher = new FileSystemWatcher(dir)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        watcher.Changed += OnChanged;
        watcher.Renamed += OnRenamed;
        return watcher;
    }

    private static string? NearestExistingAncestor(string dir)
    {
        for (string? ancestor = Path.GetDirectoryName(dir);
             !string.IsNullOrEmpty(ancestor);
             ancestor = Path.GetDirectoryName(ancestor))
        {
            if (Directory.Exists(ancestor))
            {
                return ancestor;
            }
        }
        return null;
    }

    /// <summary>
    /// Check whether a pending directory has appeared since we started watching its
    /// ancestor, and if so promote it to a real watcher and notify subscribers of
    /// any files already waiting inside, unless notifications are suppressed.
    /// </summary>
    private void PromoteIfReady(string dirKey)
    {
        List<string>? notify;
        lock (_lock)
        {
            PromoteIfReadyCore(dirKey, out notify);
        }
        // Call back outside the lock, so the callback can safely subscribe or
        // unsubscribe without risking a deadlock.
        NotifyAll(notify);
    }

    private void PromoteIfReadyCore(string dirKey, out List<string>? notify)
    {
        notify = null;

        if (_disposed)
        {
            return;
        }
        if (!_pending.TryGetValue(dirKey, out PendingWatch? pending))
        {
            return;
        }
        if (!Directory.Exists(pending.Dir))
        {
            return;
        }

        _pending.Remove(dirKey);
        pending.Dispose();
        try
        {
            _watchers[dirKey] = CreateWatcher(pending.Dir);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"could not watch '{pending.Dir}' after it appeared: {ex.Message}");
            return;
        }
        _log?.Invoke($"'{pending.Dir}' appeared — now watching it");

        if (_suppressed)
        {
            return;
        }
        foreach (string fileKey in _subscribers.Keys)
        {
            if (string.Equals(
                    Path.GetDirectoryName(fileKey),
                    dirKey,
                    StringComparison.Ordinal)
                && File.Exists(fileKey))
            {
                (notify ??= []).Add(fileKey);
            }
        }
    }

    private void NotifyAll(List<string>? paths)
    {
        if (paths is null)
        {
            return;
        }
        foreach (string path in paths)
        {
            Notify(path);
        }
    }
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        if (_suppressed)
        {
            return;
        }
        Notify(e.FullPath);
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        if (_suppressed)
        {
            return;
        }
        Notify(e.FullPath);
        if (!string.Equals(e.OldFullPath, e.FullPath, StringComparison.OrdinalIgnoreCase))
        {
            Notify(e.OldFullPath);
        }
    }

    private void Notify(string fullPath)
    {
        string key = fullPath.ToLowerInvariant();

        List<Action>? callbacks;
        lock (_lock)
        {
            if (!_subscribers.TryGetValue(key, out callbacks))
            {
                return;
            }
            callbacks = [.. callbacks];
        }

        foreach (Action callback in callbacks)
        {
            try
            {
                callback();
            }
            catch
            {
                // Isolate subscriber exceptions — one failing callback shouldn't break others
            }
        }
    }

    private void Unsubscribe(string key, Action callback)
    {
        lock (_lock)
        {
            if (!_subscribers.TryGetValue(key, out List<Action>? callbacks))
            {
                return;
            }

            callbacks.Remove(callback);
            if (callbacks.Count == 0)
            {
                _subscribers.Remove(key);
                CleanupWatcherIfUnused(key);
            }
        }
    }

    private void CleanupWatcherIfUnused(string fileKey)
    {
        string? fileDir = Path.GetDirectoryName(fileKey);
        foreach (string subscriberFile in _subscribers.Keys)
        {
            if (Path.GetDirectoryName(subscriberFile) == fileDir)
            {
                return;
            }
        }

        // Directory no longer watched — clean up
        if (_watchers.Remove(fileDir!, out FileSystemWatcher? watcher))
        {
            watcher.Changed -= OnChanged;
            watcher.Renamed -= OnRenamed;
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }

        if (_pending.Remove(fileDir!, out PendingWatch? pending))
        {
            pending.Dispose();
        }
    }
}
