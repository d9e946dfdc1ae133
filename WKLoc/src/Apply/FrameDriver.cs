using System;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace WKLoc.Apply
{
    /// <summary>
    /// Per-frame work hooked into the player loop as a dedicated system appended to the <see cref="Update"/> phase.
    /// </summary>
    public static class FrameDriver
    {
        /// <summary>
        /// The marker type identifies the system, so installing twice with the same marker adds
        /// nothing.
        /// </summary>
        public static void Install(Type marker, Action tick)
        {
            // PlayerLoopSystem is a struct. Every change must be written back into the parent
            // array and then applied with SetPlayerLoop.
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            int updateIdx = FindPhase(root.subSystemList, typeof(Update));
            if (updateIdx < 0)
                return; // phase not found; nothing to attach to

            PlayerLoopSystem update = root.subSystemList[updateIdx];
            // A missing subsystem list is treated as empty.
            PlayerLoopSystem[] subs = update.subSystemList ?? Array.Empty<PlayerLoopSystem>();
            if (FindPhase(subs, marker) >= 0)
                return; // already installed: never stack duplicates

            var newSubs = new PlayerLoopSystem[subs.Length + 1];
            Array.Copy(subs, newSubs, subs.Length);
            // Appended last, so the tick runs after the phase's existing systems. Exceptions from
            // tick are swallowed so they never propagate into the player loop.
            newSubs[newSubs.Length - 1] = new PlayerLoopSystem
            {
                type = marker,
                updateDelegate = () => { try { tick(); } catch { } },
            };
            // update is a copy, so it is stored back into root before applying.
            update.subSystemList = newSubs;
            root.subSystemList[updateIdx] = update;
            PlayerLoop.SetPlayerLoop(root);
        }

        private static int FindPhase(PlayerLoopSystem[] phases, Type type)
        {
            if (phases == null)
                return -1;
            for (int i = 0; i < phases.Length; i++)
                if (phases[i].type == type)
                    return i;
            return -1;
        }
    }
}
