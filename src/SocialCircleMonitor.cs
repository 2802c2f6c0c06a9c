/*
 * Links the live chat to an external social feed reached through RimChatBridge, in both
 * directions. Tick is called from outside. Every 3000 ticks it polls the feed and turns newly seen
 * posts into a headline message plus two viewer lines in the live chat. At random 8000–30000 tick
 * intervals it also tries to post a colony status summary to the feed. OnMajorStreamEvent posts
 * summaries for a fixed set of event types. Both posting paths share one per-day counter capped at
 * 3 accepted posts, and ExposeData saves the post count, the schedule and that counter with the
 * game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanviTro.Compat;
using RimWorld;
using UnityEngine;
using Verse;

namespace LanviTro
{
    public static class SocialCircleMonitor
    {
        /// <summary>
        /// Number of posts the last successful poll returned; 0 means there is no baseline yet, so
        /// the next poll only records a count.
        /// </summary>
        private static int lastKnownPostCount = 0;
        // Summary of the newest post at the last poll; null until a poll has seen one.
        private static string lastNewestPost;
        /// <summary>
        /// Not saved, so after loading it starts at 0 and the first Tick polls at once.
        /// </summary>
        private static int lastCheckTick = 0;
        /// <summary>
        /// Game tick at or after which the next status post is attempted.
        /// </summary>
        private static int nextStreamPostTick = 0;

        private const int CheckInterval = 3000;
        private const int StreamPostMinInterval = 8000;
        private const int StreamPostMaxInterval = 30000;
        private const int MaxStreamEventsPerDay = 3;

        /// <summary>
        /// Accepted posts on the day stored in lastDayChecked, counted by both posting paths and
        /// reset when the in-game day changes.
        /// </summary>
        private static int streamEventsToday = 0;
        private static int lastDayChecked = 0;

        public static void ExposeData()
        {
            Scribe_Values.Look(ref lastKnownPostCount, "lastKnownPostCount", 0);
            Scribe_Values.Look(ref nextStreamPostTick, "nextStreamPostTick", 0);
            Scribe_Values.Look(ref streamEventsToday, "streamEventsToday", 0);
            Scribe_Values.Look(ref lastDayChecked, "lastDayChecked", 0);

            // A save with no schedule (0) would make the first Tick post immediately, so a fresh
            // random delay is drawn; TickManager may be absent while loading, hence the fallback
            // to 0.
            if (Scribe.mode == LoadSaveMode.LoadingVars && nextStreamPostTick <= 0)
            {
                nextStreamPostTick = (Find.TickManager?.TicksGame ?? 0) + Rand.RangeInclusive(StreamPostMinInterval, StreamPostMaxInterval);
            }
        }

        public static void Reset()
        {
            lastKnownPostCount = 0;
            lastNewestPost = null;
            lastCheckTick = 0;
            // Scheduling from now rather than zeroing keeps a status post from firing on the first
            // Tick after a reset.
            nextStreamPostTick = (Find.TickManager?.TicksGame ?? 0) + Rand.RangeInclusive(StreamPostMinInterval, StreamPostMaxInterval);
            streamEventsToday = 0;
            lastDayChecked = 0;
        }

        public static void Tick()
        {
            if (!LanviTroSettings.RimChatIntegrationEnabled) return;
            if (!RimChatBridge.IsAvailable()) return;

            int currentTick = Find.TickManager.TicksGame;

            if (currentTick - lastCheckTick >= CheckInterval)
            {
                lastCheckTick = currentTick;
                CheckNewSocialPosts();
            }

            if (currentTick >= nextStreamPostTick)
            {
                TryPostStreamEventToSocialCircle();
                // Rescheduled whether or not the post went through, so a failed or capped attempt
                // waits a full new interval.
                nextStreamPostTick = currentTick + Rand.RangeInclusive(StreamPostMinInterval, StreamPostMaxInterval);
            }
        }

        private static void CheckNewSocialPosts()
        {
            // Any exception from the bridge is swallowed; lastKnownPostCount then keeps its old
            // value and the next poll compares against it.
            try
            {
                // Asks for at most 20 posts, newest first. The posts above the one that was newest
                // at the last poll are new; when that one is not among them, growth is judged by
                // the count.
                var posts = RimChatBridge.GetRecentSocialPosts(20);
                int seen = lastNewestPost == null ? -1 : posts.FindIndex(p => p.summary == lastNewestPost);
                int newCount = seen >= 0 ? seen : posts.Count - lastKnownPostCount;
                // The lastKnownPostCount > 0 check skips reactions on the first poll, so posts
                // that already existed are not treated as new. Example: last 12, now 15 gives
                // newCount 3 and reactions to posts[0], posts[1] and posts[2]; going from 12 to 20
                // gives 8, capped to 5.
                if (newCount > 0 && lastKnownPostCount > 0)
                {
                    for (int i = 0; i < Math.Min(newCount, 5); i++)
                    {
                        GenerateViewerReaction(posts[i]);
                    }
                }
                lastKnownPostCount = posts.Count;
                lastNewestPost = posts.Count > 0 ? posts[0].summary : null;
            }
            catch { }
        }

        private static void GenerateViewerReaction(SocialPostInfo post)
        {
            if (LiveChatGameComponent.Instance == null) return;
            // A post without a summary gets no reaction at all, not even the two viewer lines.
            if (string.IsNullOrEmpty(post.summary)) return;

            // Language is chosen by whether the active language's English name contains "Chinese";
            // any other language gets the English texts.
            bool isCN = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");
            string factionName = post.sourceFaction?.Name ?? (isCN ? "某派系" : "a faction");

            string reaction;
            Color messageColor;

            if (isCN)
            {
                string[] hotReactions = new[]
                {
                    $"上热搜了！{factionName}的消息大家都在看",
                    $"{factionName}发了朋友圈，弹幕都炸了",
                    $"热搜爆炸！{factionName}的声明太劲爆了",
                    $"{post.summary}——这消息瞬间传遍了整个社交圈",
                };

                string[] neutralReactions = new[]
                {
                    $"听说{factionName}发了声明",
                    $"社交圈在讨论{factionName}的事",
                    $"{factionName}又上热搜了",
                };

                string[] cynicalReactions = new[]
                {
                    $"{factionName}这声明是在搞笑吗？",
                    $"又来？{factionName}天天发这一套",
                    $"社交圈对{factionName}的言论一片骂声",
                };

                // Thresholds are strict: a sentiment of exactly 30 or -30 picks a neutral line.
                if (post.sentiment > 30) reaction = hotReactions.RandomElement();
                else if (post.sentiment < -30) reaction = cynicalReactions.RandomElement();
                else reaction = neutralReactions.RandomElement();
            }
            else
            {
                string[] hotReactions = new[]
                {
                    $"Trending! Everyone's reading {factionName}'s news",
                    $"{factionName} posted and chat went wild",
                    $"Breaking: {factionName}'s statement is blowing up",
                    $"{post.summary} — spreading across social media",
                };

                string[] neutralReactions = new[]
                {
                    $"Heard {factionName} made a statement",
                    $"Social media is discussing {factionName}",
                    $"{factionName} trending again",
                };

                string[] cynicalReactions = new[]
                {
                    $"Is {factionName} joking with this statement?",
                    $"Here we go again, {factionName}'s same old stuff",
                    $"Social media is roasting {factionName}'s take",
                };

                if (post.sentiment > 30) reaction = hotReactions.RandomElement();
                else if (post.sentiment < -30) reaction = cynicalReactions.RandomElement();
                else reaction = neutralReactions.RandomElement();
            }

            // Color depends only on the sign, so text and color can disagree: sentiment 20 picks a
            // neutral line but the positive blue.
            messageColor = post.sentiment > 0
                ? new Color(0.4f, 0.8f, 1f)
                : post.sentiment < 0
                    ? new Color(1f, 0.6f, 0.4f)
                    : new Color(0.7f, 0.7f, 0.8f);

            LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                "📰热搜", reaction, messageColor, false, false, null, "Event"));

            // Each reacted post adds 0.1 heat, so a poll with five new posts adds 0.5.
            LiveChatGameComponent.Instance?.audienceSimulator?.AddHeat(0.1f);

            // Two short crowd lines follow the headline, each from a freshly generated username,
            // with the color that generator returns discarded.
            for (int i = 0; i < 2; i++)
            {
                string viewerReaction = isCN
                    ? Rand.Element("吃瓜", "精彩", "又搞事", "说啥了？", "前排", "速报")
                    : Rand.Element("popcorn", "interesting", "drama!", "what happened?", "front row", "breaking");

                string viewerName = UsernameGenerator.GenerateUsername(out _);

                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    viewerName, viewerReaction,
                    new Color(0.6f, 0.6f, 0.6f), false, false));
            }
        }

        public static void OnMajorStreamEvent(GameEventType eventType, Dictionary<string, string> context)
        {
            if (!LanviTroSettings.RimChatIntegrationEnabled) return;
            if (!RimChatBridge.IsAvailable()) return;
            if (!IsMajorEvent(eventType)) return;

            // At 60000 ticks per day, tick 185000 gives day 3. The same reset runs in
            // TryPostStreamEventToSocialCircle because either path can be the first to post on a
            // new day.
            int currentDay = Find.TickManager.TicksGame / GenDate.TicksPerDay;
            if (currentDay != lastDayChecked)
            {
                streamEventsToday = 0;
                lastDayChecked = currentDay;
            }

            // The cap is checked before anything is built; the counter rises only for posts the
            // bridge reports as accepted.
            if (streamEventsToday >= MaxStreamEventsPerDay) return;

            bool isCN = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");

            string summary = BuildStreamEventSummary(eventType, context, isCN);
            if (string.IsNullOrEmpty(summary)) return;

            // Matches the context's faction value against faction names or def labels; a missing
            // key or no match leaves the post without a faction.
            Faction sourceFaction = context.ContainsKey("faction")
                ? Find.FactionManager.AllFactions.FirstOrDefault(f => f.Name == context["faction"] || f.def?.label == context["faction"])
                : null;

            // Marriage and ColonyFamine fall to the default positive 10, the same value used for
            // status posts.
            int sentiment = eventType switch
            {
                GameEventType.RaidStarted => -50,
                GameEventType.PawnDied => -40,
                GameEventType.MentalBreak => -20,
                _ => 10
            };

            bool posted = RimChatBridge.TryPostToSocialCircle(sourceFaction, summary, sentiment);

            if (posted)
            {
                streamEventsToday++;
                string postLabel = isCN ? "📰 直播间大事上了社交圈热搜！" : "📰 Stream event hit the social circle trending!";
                // Instance may be null here, because this method does not check it before posting
                // to the bridge.
                LiveChatGameComponent.Instance?.AddMessage(new ChatMessage("📰热搜", postLabel, new Color(0.4f, 0.8f, 1f), false, false, null, "Event"));
            }
        }

        private static void TryPostStreamEventToSocialCircle()
        {
            if (!LanviTroSettings.RimChatIntegrationEnabled) return;
            if (!RimChatBridge.IsAvailable()) return;

            Map map = Find.CurrentMap;
            // Without a current map there is no wealth or colonist count to report, so nothing is
            // posted and the counter is left untouched.
            if (map == null) return;

            int currentDay = Find.TickManager.TicksGame / GenDate.TicksPerDay;
            if (currentDay != lastDayChecked)
            {
                streamEventsToday = 0;
                lastDayChecked = currentDay;
            }

            if (streamEventsToday >= MaxStreamEventsPerDay) return;

            bool isCN = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");

            float wealth = map.wealthWatcher.WealthTotal;
            // Counts only free colonists spawned on this map.
            int colonists = map.mapPawns.FreeColonistsSpawnedCount;

            string[] templates;
            if (isCN)
            {
                templates = new[]
                {
                    $"直播间的殖民地财富已达{wealth:F0}银，{colonists}名殖民者正在奋斗",
                    $"主播的殖民地今日运营正常，{colonists}人在线，欢迎关注",
                    $"直播间独家——探索边缘世界的{colonists}名殖民者，财富{wealth:F0}银",
                };
            }
            else
            {
                templates = new[]
                {
                    $"Stream colony wealth reached {wealth:F0} silver, {colonists} colonists working hard",
                    $"The streamer's colony is running smoothly today, {colonists} active colonists",
                    $"Exclusive from the stream — {colonists} colonists on the rim, wealth {wealth:F0} silver",
                };
            }

            string content = templates.RandomElement();
            // Status posts carry no faction and a fixed sentiment of 10; unlike
            // OnMajorStreamEvent, an accepted post adds nothing to the live chat.
            bool posted = RimChatBridge.TryPostToSocialCircle(null, content, 10);

            if (posted)
            {
                streamEventsToday++;
            }
        }

        /// <summary>
        /// Gates OnMajorStreamEvent: only these five types can reach the feed.
        /// </summary>
        private static bool IsMajorEvent(GameEventType eventType)
        {
            switch (eventType)
            {
                case GameEventType.RaidStarted:
                case GameEventType.PawnDied:
                case GameEventType.MentalBreak:
                case GameEventType.Marriage:
                case GameEventType.ColonyFamine:
                    return true;
                default:
                    return false;
            }
        }

        private static string BuildStreamEventSummary(GameEventType eventType, Dictionary<string, string> context, bool isCN)
        {
            // A missing pawn key falls back to a generic colonist word; a missing event key leaves
            // an empty slot in the raid and default texts.
            string pawnName = context.ContainsKey("pawn") ? context["pawn"] : (isCN ? "殖民者" : "colonist");
            string eventLabel = context.ContainsKey("event") ? context["event"] : "";

            switch (eventType)
            {
                case GameEventType.RaidStarted:
                    return isCN
                        ? $"直播间突发袭击！{eventLabel}来袭，殖民者奋起抵抗"
                        : $"Raid on stream! {eventLabel} attacking, colonists fighting back";

                case GameEventType.PawnDied:
                    return isCN
                        ? $"直播间悲剧！{pawnName}不幸身亡，观众一片哀悼"
                        : $"Tragedy on stream! {pawnName} has fallen, viewers mourning";

                case GameEventType.MentalBreak:
                    return isCN
                        ? $"{pawnName}精神崩溃了！直播间的观众都看呆了"
                        : $"{pawnName} had a mental break! Viewers are shocked";

                case GameEventType.Marriage:
                    return isCN
                        ? "喜讯！直播间有人结婚了！祝福这对新人"
                        : "Wedding on stream! Congratulations to the happy couple";

                case GameEventType.ColonyFamine:
                    return isCN
                        ? "殖民地饥荒！直播间紧急呼吁救援物资"
                        : "Colony famine on stream! Emergency supplies needed";

                default:
                    return isCN ? $"直播间发生了{eventLabel}事件" : $"Stream event: {eventLabel}";
            }
        }
    }
}
