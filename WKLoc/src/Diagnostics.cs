using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace WKLoc
{
    /// <summary>
    /// Lightweight, dedup-able diagnostics.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// Keys are never removed, so each key warns at most once for the whole process, across
        /// scene loads too.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>Log a warning at most once per key (avoids per-frame spam).</summary>
        public static void WarnOnce(string key, string message)
        {
            if (Warned.Add(key)) Debug.LogWarning("[WKLoc] " + message);
        }
    }
}
