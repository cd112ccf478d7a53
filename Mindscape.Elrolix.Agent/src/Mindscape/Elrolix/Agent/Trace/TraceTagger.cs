/*
 * Attaches "key:value" tags to traces, building each process's tag list from the registered
 * sources and caching it per process ID with the time it was built. TagTrace asks GetTagsFromCache
 * first. On a miss or an expired entry, it queries the sources in the order they were added, skips
 * null values, and stores the new list with the current time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Model.Binary;
using Mindscape.Elrolix.APM.Messages.Binary;
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Agent.Trace
{
    public class TraceTagger : ITraceTagger
    {
        private readonly IDateProvider _dateProvider;
        /// <summary>
        /// Cache lifetime in seconds. It defaults to 1800, which is 30 minutes.
        /// </summary>
        private readonly int _cacheSeconds;
        private readonly ILogger _logger;

        private readonly List<ITagPairSource> _tagSources = new List<ITagPairSource>();
        /// <summary>
        /// Keyed by process ID. Each entry holds the built tag list and its build time.
        /// </summary>
        private readonly ConcurrentDictionary<int, ProcessTags> _processTagCache = new ConcurrentDictionary<int, ProcessTags>();

        public TraceTagger(IDateProvider dateProvider, ILogger logger, int cacheSeconds = 1800)
        {
            _dateProvider = dateProvider;
            _cacheSeconds = cacheSeconds;
            _logger = logger;
        }

        public void AddTagPairSource(ITagPairSource source)
        {
            if (source != null)
            {
                _tagSources.Add(source);
            }
        }

        public void TagTrace(ITraceDetails trace)
        {
            var tags = GetTagsFromCache(trace.ProcessId);
            if (tags == null)
            {
                tags = new List<string>();

                for (var i = 0; i < _tagSources.Count; i++)
                {
                    foreach (var kvp in _tagSources[i].GetTagPairs(trace.ProcessId))
                    {
                        if (kvp.Value != null)
                        {
                            // For example, key "env" with value "prod" gives the tag "env:prod".
                            var tag = kvp.Key + ":" + kvp.Value;
                            tags.Add(tag);
                        }
                    }
                }

                // An empty list is cached too, so a process with no tags is not requeried until
                // its entry expires.
                _processTagCache[trace.ProcessId] = new ProcessTags(tags, _dateProvider.UtcNow);
            }            

            // With no tags, trace.Tags is left as it was rather than set to an empty collection.
            if (tags.Count > 0)
            {
                trace.Tags = new TagCollection();
                foreach (var tag in tags)
                {
                    trace.Tags.Add(tag);
                }
            }
        }

        private List<string> GetTagsFromCache(int processId)
        {
            if (_processTagCache.TryGetValue(processId, out var processTags))
            {
                // The age check uses >=, so with 1800 seconds an entry exactly 1800 seconds old is
                // dropped and rebuilt.
                if ((_dateProvider.UtcNow - processTags.Timestamp).TotalSeconds >= _cacheSeconds)
                {
                    _processTagCache.TryRemove(processId, out processTags);
                    return null;
                }

                return processTags.TagList;
            }
            
            return null;
        }

        private class ProcessTags
        {
            public readonly List<string> TagList;
            public readonly DateTime Timestamp;

            public ProcessTags(List<string> tagList, DateTime timestamp)
            {
                TagList = tagList;
                Timestamp = timestamp;
            }
        }
    }
}
