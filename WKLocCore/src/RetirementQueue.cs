using System;
using System.Collections.Generic;

namespace WKLoc.Core
{
    /// <summary>Bounded per-frame consumer for objects retired across a scene transition:
    /// Drain(n) retires at most n items per call and keeps the rest queued, so a large backlog
    /// is spread across frames instead of causing a single hitch. Generic over the item type.</summary>
    public sealed class RetirementQueue<T>
    {
        private readonly Queue<T> _items = new Queue<T>();

        public int Count { get { return _items.Count; } }

        public void Enqueue(T item)
        {
            _items.Enqueue(item);
        }

        /// <summary>Retire up to maxItems queued items through the supplied callback; returns the
        /// number retired. maxItems pins the per-frame spend, so one tick's retirement cost is
        /// bounded no matter how large the backlog.</summary>
        public int Drain(int maxItems, Action<T> retire)
        {
            // A zero or negative limit, or a null callback, retires nothing.
            if (maxItems <= 0 || retire == null) return 0;
            int n = Math.Min(maxItems, _items.Count);
            for (int i = 0; i < n; i++)
            {
                // Items leave in enqueue order. Example: 250 queued with maxItems 100 take three
                // calls, retiring 100, 100, then 50.
                retire(_items.Dequeue());
            }
            return n;
        }
    }
}
