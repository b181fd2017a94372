using System;
using System.Collections.Generic;

namespace ASCOM.PyxisUniversal
{
    /// <summary>
    /// A list of key/value pairs with linear-time lookup. Duplicate keys are allowed, and lookup
    /// and removal act on the first match. Keys are compared with Equals, so a null key throws.
    /// </summary>
    class KeyedList<TKey, TValue> : List<KeyValuePair<TKey, TValue>>
    {
        internal TValue GetValue(TKey Key)
        {
            foreach (KeyValuePair<TKey, TValue> keyValue in this)
            {
                if (keyValue.Key.Equals(Key))
                {
                    return keyValue.Value;
                }
            }
            // A missing key throws instead of returning a default, so callers check ContainsKey
            // first.
            throw new Exception("Key not found");
        }
        internal void RemoveValue(TKey Key)
        {
            foreach (KeyValuePair<TKey, TValue> keyValue in this)
            {

                if (keyValue.Key.Equals(Key))
                {
                    // Return right after Remove, because continuing the foreach over a changed
                    // list would throw.
                    this.Remove(keyValue);
                    return;
                }
            }
            throw new Exception("Key not found");
        }

        internal bool ContainsKey(TKey Key)
        {

            foreach (KeyValuePair<TKey, TValue> keyvalue in this)
            {
                if (keyvalue.Key.Equals(Key))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
