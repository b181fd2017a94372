using System.Collections.Generic;
using System.ComponentModel;

namespace Jalrobex
{
    /// <summary>
    /// A binding list of key/value pairs in which a key holds one value: adding a pair whose key is
    /// already there replaces that key's value.
    /// </summary>
    public class ExtendedBindingList<TKey, TValue> : BindingList<KeyValuePair<TKey, TValue>>
    {
        public TValue TryGetValue(TKey key)
        {
            int index = IndexOfKey(key);
            return index < 0 ? default(TValue) : this[index].Value;
        }

        protected override void InsertItem(int index, KeyValuePair<TKey, TValue> item)
        {
            int existing = IndexOfKey(item.Key);
            if (existing < 0)
                base.InsertItem(index, item);
            else
                SetItem(existing, item);
        }

        private int IndexOfKey(TKey key)
        {
            for (int i = 0; i < Count; i++)
                if (EqualityComparer<TKey>.Default.Equals(this[i].Key, key))
                    return i;
            return -1;
        }
    }
}
