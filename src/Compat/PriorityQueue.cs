/*
 * Entries sit in one list as a heap: index i has children 2i+1 and 2i+2, neither with a priority
 * below its parent's. Enqueue appends and swaps upward; Dequeue moves the last entry to the root
 * and swaps downward. Equal priorities leave in no set order: a, b, c all at 1 come out a, c, b.
 */
namespace System.Collections.Generic;

/// <summary>
/// net48 has no PriorityQueue&lt;TElement, TPriority&gt;: a binary min-heap with the members the
/// program calls. The element with the smallest priority is dequeued first.
/// </summary>
internal sealed class PriorityQueue<TElement, TPriority>
{
    private readonly List<(TElement Element, TPriority Priority)> _heap = new();
    private readonly IComparer<TPriority> _comparer = Comparer<TPriority>.Default;

    public int Count => _heap.Count;

    public void Enqueue(TElement element, TPriority priority)
    {
        _heap.Add((element, priority));
        var i = _heap.Count - 1;
        while (i > 0)
        {
            var parent = (i - 1) / 2;
            // Stopping on an equal priority keeps the new entry below a parent that ties with it.
            if (_comparer.Compare(_heap[i].Priority, _heap[parent].Priority) >= 0) break;
            (_heap[i], _heap[parent]) = (_heap[parent], _heap[i]);
            i = parent;
        }
    }

    public TElement Dequeue()
    {
        if (_heap.Count == 0) throw new InvalidOperationException("The queue is empty.");
        var top = _heap[0].Element;
        var last = _heap.Count - 1;
        // With one entry left, last is 0: the root is copied onto itself and then removed, so the
        // loop finds no children.
        _heap[0] = _heap[last];
        _heap.RemoveAt(last);
        var i = 0;
        while (true)
        {
            int left = 2 * i + 1, right = left + 1, smallest = i;
            if (left < _heap.Count && _comparer.Compare(_heap[left].Priority, _heap[smallest].Priority) < 0) smallest = left;
            if (right < _heap.Count && _comparer.Compare(_heap[right].Priority, _heap[smallest].Priority) < 0) smallest = right;
            if (smallest == i) break;
            (_heap[i], _heap[smallest]) = (_heap[smallest], _heap[i]);
            i = smallest;
        }
        return top;
    }
}
