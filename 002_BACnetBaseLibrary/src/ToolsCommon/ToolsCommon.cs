/*
 * Provides a marker attribute for members to be logged with their owner, and a dictionary that
 * serializes access to an inner Dictionary through one private lock object. Each member that
 * touches the inner dictionary locks it, either directly or by calling another member. The key,
 * value and entry enumerations hand out copied lists, so callers never hold a live view. Sequences
 * such as check-then-add need the caller to lock SyncRoot around them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SolreZo.BACnet.ToolsCommon
{
    /// <summary>
    /// Marks a property whose value is written to the log together with its owner.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class LogParamAttribute : Attribute
    {
        public LogParamAttribute()
        {
        }
    }

    /// <summary>
    /// Dictionary that may be used from several threads; lock SyncRoot to combine several calls.
    /// Enumerations work on a snapshot.
    /// </summary>
    public class DictionaryMt<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _dict = new Dictionary<TKey, TValue>();
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Exposes the same object the members lock on; since Monitor locks are reentrant, a thread
        /// holding SyncRoot can still call each member without deadlock.
        /// </summary>
        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        public TValue this[TKey key]
        {
            // A missing key throws KeyNotFoundException from inside the lock; use TryGetValue to
            // test and read in one locked step.
            get { lock (_syncRoot) { return _dict[key]; } }
            set { lock (_syncRoot) { _dict[key] = value; } }
        }

        public ICollection<TKey> Keys
        {
            // ToList copies the keys while locked, so later changes to the dictionary do not show
            // in the returned collection, and editing that collection does not change the
            // dictionary.
            get { lock (_syncRoot) { return _dict.Keys.ToList(); } }
        }

        public ICollection<TValue> Values
        {
            get { lock (_syncRoot) { return _dict.Values.ToList(); } }
        }

        public int Count
        {
            get { lock (_syncRoot) { return _dict.Count; } }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(TKey key, TValue value)
        {
            lock (_syncRoot) { _dict.Add(key, value); }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            lock (_syncRoot) { _dict.Clear(); }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // The cast reaches Dictionary's explicit ICollection implementation, which matches
            // only when the key exists and its value is equal as well.
            lock (_syncRoot) { return ((ICollection<KeyValuePair<TKey, TValue>>)_dict).Contains(item); }
        }

        public bool ContainsKey(TKey key)
        {
            lock (_syncRoot) { return _dict.ContainsKey(key); }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            lock (_syncRoot) { ((ICollection<KeyValuePair<TKey, TValue>>)_dict).CopyTo(array, arrayIndex); }
        }

        public bool Remove(TKey key)
        {
            lock (_syncRoot) { return _dict.Remove(key); }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (_syncRoot) { return ((ICollection<KeyValuePair<TKey, TValue>>)_dict).Remove(item); }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_syncRoot) { return _dict.TryGetValue(key, out value); }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            List<KeyValuePair<TKey, TValue>> snapshot;
            // Only the copy is made under the lock; enumeration runs on the snapshot, so writes
            // from other threads during a foreach neither throw nor appear.
            lock (_syncRoot) { snapshot = _dict.ToList(); }
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
