namespace System.Collections.Concurrent;

/// <summary>
/// net48 has no ConcurrentDictionary.TryRemove(KeyValuePair). Its ICollection&lt;KeyValuePair&gt;.Remove
/// does the same atomic remove: only when the key is still mapped to that value.
/// </summary>
internal static class ConcurrentDictionaryCompat
{
    public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> item) =>
        ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
}
