using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WKLoc.Apply
{
    /// <summary>
    /// Every text component the hooks have seen, held weakly, so a scene load, toggle or reload can
    /// refresh just those. Tracking never keeps a component alive.
    /// </summary>
    public static class TouchedComponents
    {
        private static readonly ConditionalWeakTable<Component, object> _seen = new ConditionalWeakTable<Component, object>();
        private static readonly List<WeakReference<Component>> _all = new List<WeakReference<Component>>();

        public static void Track(Component c)
        {
            if (c == null || _seen.TryGetValue(c, out _)) return;
            _seen.Add(c, null);
            _all.Add(new WeakReference<Component>(c));
        }

        /// <summary>
        /// The live components, each once; collected and destroyed ones (Unity's == null) are
        /// dropped.
        /// </summary>
        public static List<Component> Snapshot()
        {
            var live = new List<Component>();
            _all.RemoveAll(w => !w.TryGetTarget(out Component c) || c == null);
            foreach (WeakReference<Component> w in _all)
                if (w.TryGetTarget(out Component c)) live.Add(c);
            return live;
        }
    }
}
