using System;
using System.Collections.Generic;
using System.Linq;
using CyveTor.Storage;

namespace Shared.Storage.Caching
{
    /// <summary>One change of a cached value; a null new value means it was removed.</summary>
    public class CachedValueUpdated<TKey, TValue>
    {
        public TKey Key { get; }
        public TValue? OldValue { get; }
        public TValue? NewValue { get; }

        public CachedValueUpdated(TKey key, TValue? oldValue, TValue? newValue)
        {
            Key = key;
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    /// <summary>
    /// Cached values by key, each with a timestamp: a value never replaces one with a newer timestamp.
    /// The list is stale until it is first read, and again when its last read is older than asked.
    /// Not thread safe: the caller locks.
    /// </summary>
    public class TimestampedValueCacheManager<TKey, TValue>
        where TKey : notnull
        where TValue : class
    {
        private readonly Func<TValue?, RandomSequence?> _getTimestamp;
        private readonly Func<TValue, TKey> _getKey;
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        private DateTime? _listUpdatedUtc;

        public TimestampedValueCacheManager(Func<TValue?, RandomSequence?> getTimestamp, Func<TValue, TKey> getKey)
        {
            _getTimestamp = getTimestamp;
            _getKey = getKey;
        }

        public TValue[] Values => _values.Values.ToArray();

        public bool IsListStale(TimeSpan maxAge) => _listUpdatedUtc == null || DateTime.UtcNow - _listUpdatedUtc.Value > maxAge;

        /// <summary>
        /// Takes the list read from the store. A value cached before the read and missing from it was
        /// removed; one cached since the read is kept.
        /// </summary>
        public IEnumerable<CachedValueUpdated<TKey, TValue>> UpdateList(TValue[] cachedBefore, TValue[] listAfter)
        {
            var updates = listAfter.Select(v => Update(_getKey(v), v)).ToList();
            var keysAfter = listAfter.Select(_getKey).ToHashSet();
            updates.AddRange(cachedBefore.Select(_getKey).Where(k => !keysAfter.Contains(k) && _values.ContainsKey(k)).ToList().Select(k => Update(k, null)));
            _listUpdatedUtc = DateTime.UtcNow;
            return updates.Where(u => u != null).ToArray()!;
        }

        /// <summary>Caches the value (null removes it); null when nothing changed.</summary>
        public CachedValueUpdated<TKey, TValue>? Update(TKey key, TValue? value)
        {
            _values.TryGetValue(key, out var cached);
            var cachedTimestamp = _getTimestamp(cached);
            var timestamp = _getTimestamp(value);
            if (ReferenceEquals(cached, value)
                || (value != null && cachedTimestamp != null && (timestamp == null || timestamp.Sequence < cachedTimestamp.Sequence || timestamp.Equals(cachedTimestamp))))
            {
                return null;
            }

            if (value == null)
            {
                if (!_values.Remove(key))
                {
                    return null;
                }
            }
            else
            {
                _values[key] = value;
            }

            return new CachedValueUpdated<TKey, TValue>(key, cached, value);
        }
    }
}
