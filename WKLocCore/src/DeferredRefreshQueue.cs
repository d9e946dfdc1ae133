using System;
using System.Collections.Generic;

namespace WKLoc.Core
{
    /// <summary>Per-item countdowns for deferred re-runs a few frames later.
    /// Reference-equality based, so the queue works with plain objects.</summary>
    public sealed class DeferredRefreshQueue<T> where T : class
    {
        private readonly List<Entry> _entries = new List<Entry>();

        /// <summary>Enqueue (or re-arm) an item to run `frames` ticks from now.</summary>
        public void Enqueue(T item, int frames)
        {
            if (item == null) return;
            // Zero or negative frames become 1, which fires on the very next Tick.
            frames = Math.Max(1, frames);
            for (int i = 0; i < _entries.Count; i++)
            {
                if (ReferenceEquals(_entries[i].Item, item))
                {
                    _entries[i] = new Entry(item, frames); // re-arm — a fresher notification wins
                    return;
                }
            }
            _entries.Add(new Entry(item, frames));
        }

        /// <summary>Advance every countdown one tick; fire `action` for the ones that expired
        /// (including immediately-expired 1-frame entries). No-op on an empty queue — the steady
        /// state costs nothing here.</summary>
        public void Tick(Action<T> action)
        {
            if (action == null) return;
            // Walking backwards lets RemoveAt run without skipping entries. New items an action
            // enqueues are appended past this index and wait for the next Tick.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry e = _entries[i];
                e.Frames--;
                // Entry is a struct, so the decremented copy has to be written back.
                if (e.Frames > 0) { _entries[i] = e; continue; }
                // The entry is removed before the action runs, so the action may re-enqueue the
                // same item.
                _entries.RemoveAt(i);
                action(e.Item);
            }
        }

        private struct Entry
        {
            public readonly T Item;
            public int Frames;
            public Entry(T item, int frames) { Item = item; Frames = frames; }
        }
    }
}
