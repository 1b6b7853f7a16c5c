/*
 * Hooks three game methods with Harmony and forwards each call to the plugin singleton. The raid
 * prefix takes over SetRandomEventByName: unless the skip flag is set, warnings are disabled, no
 * plugin instance exists, or a horn raid is being handled, it passes the event name and position
 * to HandleDelayedRaid and returns false so the game's method does not run. The sleep postfixes
 * report sleep start and stop after the game has handled them.
 */
using HarmonyLib;
using UnityEngine;
using System;

namespace ToriiTracks
{
    // Patching RandEventSystem to intercept sudden spawns immediately
    [HarmonyPatch(typeof(RandEventSystem), "SetRandomEventByName", new Type[] { typeof(string), typeof(Vector3) })]
    public static class RandEventSystemRaidPatch
    {
        // One-shot bypass: the next call runs the original method and clears the flag in the same
        // step, so later calls are intercepted again.
        public static bool SkipNextPatch = false;

        public static bool Prefix(RandEventSystem __instance, string name, Vector3 pos)
        {
            if (SkipNextPatch) { SkipNextPatch = false; return true; }
            // A missing config entry counts as enabled, so interception goes on.
            if (ToriiTracksPlugin.EnableRaidWarningsConfig != null && !ToriiTracksPlugin.EnableRaidWarningsConfig.Value) return true;
            if (ToriiTracksPlugin.Instance == null) return true;
            
            if (ToriiTracksPlugin.Instance.isHandlingHornRaid) return true;

            ToriiTracksPlugin.Instance.HandleDelayedRaid(__instance, name, pos);
            return false;
        }
    }

    [HarmonyPatch(typeof(Game), "SleepStart")]
    public static class GameSleepStartPatch
    {
        public static void Postfix()
        {
            if (ToriiTracksPlugin.Instance != null)
            {
                ToriiTracksPlugin.Instance.OnSleepStart();
            }
        }
    }

    [HarmonyPatch(typeof(Game), "SleepStop")]
    public static class GameSleepStopPatch
    {
        public static void Postfix()
        {
            if (ToriiTracksPlugin.Instance != null)
            {
                ToriiTracksPlugin.Instance.OnSleepStop();
            }
        }
    }
}
