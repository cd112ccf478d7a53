/*
 * Stores named values per bundle key. Each key gets its own name-to-object map, created on the
 * first Get or Set and dropped by Clear. Every access runs under one lock; EnsureBundleInitialized
 * takes the same lock again on the same thread, which the Monitor-based lock statement allows.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess;

public class PostProcessingStateMediator : IPostProcessingStateMediator
{
    internal class PostProcessingStateMediatorEntry
    {
        private readonly Dictionary<string, object> _dictionary;

        public PostProcessingStateMediatorEntry(string bundleKey)
        {
            BundleKey = bundleKey;
            _dictionary = new Dictionary<string, object>();
        }

        public string BundleKey { get; }

        /// <summary>
        /// A missing name gives default(T); a stored value of another type throws
        /// InvalidCastException to the caller.
        /// </summary>
        public T Get<T>(string name)
        {
            if (!_dictionary.ContainsKey(name))
            {
                return default;
            }

            return (T)_dictionary[name];
        }

        public void Set<T>(string name, T value)
        {
            _dictionary[name] = value;
        }
    }

    private readonly Dictionary<string, PostProcessingStateMediatorEntry> _entries;
    private readonly object _lock = new object();

    public PostProcessingStateMediator()
    {
        _entries = new Dictionary<string, PostProcessingStateMediatorEntry>();
    }

    /// <summary>
    /// Reading an unknown bundle key still creates an empty entry for it, and that entry stays
    /// until Clear. A stored null read as a non-nullable value type throws NullReferenceException
    /// on the cast, which is caught here so the method returns default.
    /// </summary>
    public T Get<T>(string bundleKey, string name)
    {
        try
        {
            lock (_lock)
            {
                EnsureBundleInitialized(bundleKey);
                return _entries[bundleKey].Get<T>(name);
            }
        }
        catch (System.NullReferenceException)
        {
            return default;
        }
    }

    public void Set<T>(string bundleKey, string name, T value)
    {
        lock (_lock)
        {
            EnsureBundleInitialized(bundleKey);
            _entries[bundleKey].Set(name, value);
        }
    }

    public void Clear(string bundleKey)
    {
        // The check and the removal are both made under the lock.
        lock (_lock)
        {
            if (_entries.ContainsKey(bundleKey))
            {
                _entries.Remove(bundleKey);
            }
        }
    }

    private void EnsureBundleInitialized(string bundleKey)
    {
        // The check and the add are both done under the lock so two callers do not both add the
        // same key.
        lock (_lock)
        {
            if (!_entries.ContainsKey(bundleKey))
            {
                _entries.Add(bundleKey, new PostProcessingStateMediatorEntry(bundleKey));
            }
        }
    }
}
