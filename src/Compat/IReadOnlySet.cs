namespace System.Collections.Generic;

/// <summary>
/// net48 has no IReadOnlySet&lt;T&gt;. This read-only view over a HashSet&lt;T&gt; stands in for it with
/// the members the program calls; it is a class because HashSet&lt;T&gt; cannot be made to implement
/// a new interface, and a HashSet&lt;T&gt; converts to it implicitly.
/// </summary>
public sealed class IReadOnlySet<T> : IReadOnlyCollection<T>
{
    private readonly HashSet<T> _set;

    private IReadOnlySet(HashSet<T> set) => _set = set;

    public static implicit operator IReadOnlySet<T>(HashSet<T> set) => set is null ? null! : new IReadOnlySet<T>(set);

    public int Count => _set.Count;
    public bool Contains(T item) => _set.Contains(item);
    public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
