/*
 * Stand-in of the RimChat mod, not the mod itself: only the social feed that
 * Compat/RimChatBridge looks up by reflection. Posts are kept in memory, newest first, and the
 * faction whose leader talks to the colony is the one set by the host.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace RimChat.Social
{
    public class SocialPost
    {
        public string summary;
        public Faction sourceFaction;
        public int sentiment;
    }

    public static class SocialCircleService
    {
        public static List<SocialPost> posts = new List<SocialPost>();
        public static Faction leaderFaction;

        public static List<SocialPost> GetRecentPosts(int max) => posts.Take(max).ToList();

        /// <summary>Adds a post at the top of the feed; an empty summary is refused.</summary>
        public static bool TryPost(Faction sourceFaction, string summary, int sentiment)
        {
            if (string.IsNullOrWhiteSpace(summary)) return false;
            posts.Insert(0, new SocialPost { summary = summary, sourceFaction = sourceFaction, sentiment = sentiment });
            return true;
        }

        public static Faction GetLeaderFaction() => leaderFaction;
    }
}
