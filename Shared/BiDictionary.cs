/*
 * A one-to-one map built from two dictionaries kept in step, one for each direction. Enumeration
 * walks the first-to-second side.
 */
using System.Collections;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>A one-to-one map that can be read from either side.</summary>
    public class BiDictionary<TFirst, TSecond> : IEnumerable<KeyValuePair<TFirst, TSecond>>
        where TFirst : notnull
        where TSecond : notnull
    {
        private readonly Dictionary<TFirst, TSecond> _firstToSecond = new Dictionary<TFirst, TSecond>();
        private readonly Dictionary<TSecond, TFirst> _secondToFirst = new Dictionary<TSecond, TFirst>();

        public void Add(TFirst first, TSecond second)
        {
            // The reverse map is filled first, so a duplicate second value throws before either
            // map has changed.
            _secondToFirst.Add(second, first);
            _firstToSecond.Add(first, second);
        }

        /// <summary>
        /// Returns default when the value is missing: null for reference types, zero for numbers.
        /// </summary>
        public TFirst? GetBySecondOrDefault(TSecond second) => _secondToFirst.GetValueOrDefault(second);

        public IEnumerator<KeyValuePair<TFirst, TSecond>> GetEnumerator() => _firstToSecond.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
