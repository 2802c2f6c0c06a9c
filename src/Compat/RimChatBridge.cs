/*
 * Probes the installed faction-dialogue mod (RimChat) by reflection for its social feed: recent
 * posts, posting a new one and the faction whose leader talks to the colony. The probe runs once;
 * when the mod or one of its members is missing, every path returns false, an empty list or null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace LanviTro.Compat
{
    /// <summary>
    /// The probe state lives in static fields; Host.ForgetBridgeProbes sets _initAttempted and
    /// _isAvailable back to false, so the next IsAvailable call probes again.
    /// </summary>
    internal static class RimChatBridge
    {
        private static bool _initAttempted = false;
        private static bool _isAvailable = false;
        private static MethodInfo _getRecentPostsMethod;
        private static MethodInfo _tryPostMethod;
        private static MethodInfo _getLeaderFactionMethod;

        public static bool IsRimChatInstalled()
        {
            try
            {
                foreach (var mod in LoadedModManager.RunningModsListForReading)
                {
                    if (mod.PackageIdPlayerFacing != null &&
                        mod.PackageIdPlayerFacing.IndexOf("RimChat", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }
            return false;
        }

        public static bool IsAvailable()
        {
            if (_initAttempted) return _isAvailable;
            // Set before probing, so a probe that fails or throws is not repeated and later calls
            // return the cached false.
            _initAttempted = true;
            try
            {
                var socialType = AccessTools.TypeByName("RimChat.Social.SocialCircleService");
                if (socialType == null) return false;
                _getRecentPostsMethod = AccessTools.Method(socialType, "GetRecentPosts", new[] { typeof(int) });
                _tryPostMethod = AccessTools.Method(socialType, "TryPost", new[] { typeof(Faction), typeof(string), typeof(int) });
                // Optional: availability needs only the two post methods, and
                // GetFactionLeaderFaction checks this one itself.
                _getLeaderFactionMethod = AccessTools.Method(socialType, "GetLeaderFaction");
                _isAvailable = _getRecentPostsMethod != null && _tryPostMethod != null;
            }
            catch (Exception ex)
            {
                Log.Warning($"[LanviTro] RimChat integration init failed: {ex.Message}");
            }
            return _isAvailable;
        }

        /// <summary>Newest first; each post's summary, faction and sentiment are read by member name.</summary>
        public static List<SocialPostInfo> GetRecentSocialPosts(int max)
        {
            var result = new List<SocialPostInfo>();
            if (!IsAvailable()) return result;
            // A null result, or one that cannot be enumerated, gives the empty list; null entries
            // are skipped below.
            if (!(_getRecentPostsMethod.Invoke(null, new object[] { max }) is IEnumerable posts)) return result;
            foreach (var post in posts)
            {
                if (post == null) continue;
                // A member that is not found reads as null, so summary falls back from the field
                // to a Summary property, and a sentiment that is not an int becomes 0.
                var trav = Traverse.Create(post);
                result.Add(new SocialPostInfo
                {
                    summary = trav.Field("summary").GetValue() as string ?? trav.Property("Summary").GetValue() as string,
                    sourceFaction = trav.Field("sourceFaction").GetValue() as Faction,
                    sentiment = trav.Field("sentiment").GetValue() is int s ? s : 0
                });
            }
            return result;
        }

        public static bool TryPostToSocialCircle(Faction sourceFaction, string summary, int sentiment)
        {
            if (!IsAvailable()) return false;
            try
            {
                // True only when the call returns the boolean true; any other result or an
                // exception gives false.
                return _tryPostMethod.Invoke(null, new object[] { sourceFaction, summary, sentiment }) is bool b && b;
            }
            catch { return false; }
        }

        public static Faction GetFactionLeaderFaction()
        {
            // Null when RimChat was not found, lacks GetLeaderFaction, or the call throws or
            // returns something other than a Faction.
            if (!IsAvailable() || _getLeaderFactionMethod == null) return null;
            try { return _getLeaderFactionMethod.Invoke(null, null) as Faction; }
            catch { return null; }
        }
    }
}
