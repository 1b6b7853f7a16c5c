/*
 * Extension methods that store a radius and a song name on each sign in its networked ZDO under
 * fixed keys. Getters return the caller's default when the sign or its ZNetView is missing or
 * invalid, and setters then do nothing. Setters claim ownership of the object before writing.
 */
using UnityEngine;

namespace ToriiTracks
{
    public static class SignDataExtensions
    {
        private const string RadiusKey = "ToriiRadius";
        private const string SongKey = "ToriiSong";

        public static float GetStoredRadius(this Sign sign, float defaultRadius)
        {
            if (sign == null) return defaultRadius;
            ZNetView nv = sign.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return defaultRadius;
            // The default also comes back when the key was never written, so a freshly built sign
            // reads defaultRadius.
            return nv.GetZDO().GetFloat(RadiusKey, defaultRadius);
        }

        public static void SetStoredRadius(this Sign sign, float radius)
        {
            if (sign == null) return;
            ZNetView nv = sign.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // Ownership is taken first so the write is made by the owner of the object.
            nv.ClaimOwnership();
            nv.GetZDO().Set(RadiusKey, radius);
        }

        public static string GetStoredSong(this Sign sign, string defaultSong)
        {
            if (sign == null) return defaultSong;
            ZNetView nv = sign.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return defaultSong;
            return nv.GetZDO().GetString(SongKey, defaultSong);
        }

        public static void SetStoredSong(this Sign sign, string song)
        {
            if (sign == null) return;
            ZNetView nv = sign.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            nv.ClaimOwnership();
            nv.GetZDO().Set(SongKey, song);
        }
    }
}
