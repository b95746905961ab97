/*
 * Wraps a Dictionary and implements IDictionary by forwarding each call to it; the members that
 * add, replace, clear or remove entries raise CollectionChanged afterwards, while lookups and
 * enumeration do not.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ElmeTro.Utility
{
    /// <summary>
    /// A dictionary that raises CollectionChanged after every change to its contents.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> m_data = new Dictionary<TKey, TValue>();

        public event EventHandler CollectionChanged;

        private void OnChanged()
        {
            // Listeners get this dictionary as the sender and no detail of which key changed or
            // how.
            if (CollectionChanged != null)
                CollectionChanged(this, EventArgs.Empty);
        }

        public TValue this[TKey key]
        {
            get { return m_data[key]; }
            set
            {
                // Raised even when the key already held an equal value, so every set counts as a
                // change.
                m_data[key] = value;
                OnChanged();
            }
        }

        public ICollection<TKey> Keys
        {
            get { return m_data.Keys; }
        }

        public ICollection<TValue> Values
        {
            get { return m_data.Values; }
        }

        public int Count
        {
            get { return m_data.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(TKey key, TValue value)
        {
            // Dictionary.Add throws on a duplicate key, and then no event is raised.
            m_data.Add(key, value);
            OnChanged();
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            // Raised even when the dictionary was already empty.
            m_data.Clear();
            OnChanged();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // The cast reaches Dictionary's pair members, which match on key and value together.
            return ((ICollection<KeyValuePair<TKey, TValue>>)m_data).Contains(item);
        }

        public bool ContainsKey(TKey key)
        {
            return m_data.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)m_data).CopyTo(array, arrayIndex);
        }

        public bool Remove(TKey key)
        {
            bool removed = m_data.Remove(key);
            // Only a key that was present raises the event.
            if (removed)
                OnChanged();
            return removed;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // The pair is removed only if its key is present with an equal value; otherwise
            // nothing is raised.
            bool removed = ((ICollection<KeyValuePair<TKey, TValue>>)m_data).Remove(item);
            if (removed)
                OnChanged();
            return removed;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return m_data.TryGetValue(key, out value);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return m_data.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_data.GetEnumerator();
        }
    }
}
