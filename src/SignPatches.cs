/*
 * Three Harmony postfixes. Sign Awake registers each sign once in the plugin's shared AllSigns
 * collection and attaches a SignRadiusMarker if none exists. Sign hover text gains a configure
 * hint only on pieces built by the local player. After each music update, the vanilla music volume
 * is scaled by the plugin's multiplier whenever it is below 1.
 */
using HarmonyLib;
using UnityEngine;

namespace ToriiTracks
{
    [HarmonyPatch(typeof(Sign), "Awake")]
    public static class SignAwakePatch
    {
        public static void Postfix(Sign __instance)
        {
            // The Contains check keeps a sign from being registered twice, and it also skips the
            // marker step for a sign that is already listed.
            if (!ToriiTracksPlugin.AllSigns.Contains(__instance))
            {
                ToriiTracksPlugin.AllSigns.Add(__instance);
                if (__instance.gameObject.GetComponent<SignRadiusMarker>() == null)
                {
                    __instance.gameObject.AddComponent<SignRadiusMarker>();
                }
            }
        }
    }

    [HarmonyPatch(typeof(Sign), "GetHoverText")]
    public static class SignHoverTextPatch
    {
        public static void Postfix(Sign __instance, ref string __result)
        {
            if (__instance == null || Player.m_localPlayer == null) return;
            Piece piece = __instance.GetComponent<Piece>();
            // The creator ID is compared with the local player's ID, so other players' signs show
            // no hint.
            if (piece != null && piece.GetCreator() == Player.m_localPlayer.GetPlayerID())
            {
                __result += "\n[<color=yellow>LeftAlt + E</color>] Configure Torii Track";
            }
        }
    }

    [HarmonyPatch(typeof(MusicMan), "Update")]
    public static class MusicManUpdatePatch
    {
        public static void Postfix(MusicMan __instance)
        {
            if (ToriiTracksPlugin.Instance != null && ToriiTracksPlugin.Instance.vanillaMusicMultiplier < 1.0f)
            {
                // m_musicSource is private, so it is read through Traverse reflection. Scaling
                // applies to whatever volume the original Update left: for example, 0.8 with a
                // multiplier of 0.5 gives 0.4.
                var musicSource = Traverse.Create(__instance).Field("m_musicSource").GetValue<AudioSource>();
                if (musicSource != null)
                {
                    musicSource.volume *= ToriiTracksPlugin.Instance.vanillaMusicMultiplier;
                }
            }
        }
    }
}
