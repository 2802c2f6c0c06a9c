/*
 * Decides which non-player factions the simulated viewers support, and now and then stages a visit
 * by a faction leader in the live chat. GetFactionFanProfiles builds and caches a list of visible
 * humanlike factions weighted by goodwill, and PickFactionForViewer samples from it. The badge and
 * personality helpers turn a faction into chat text. Tick watches a scheduled game tick; when it
 * is reached and RimChat integration is on, Tick calls TryLeaderParachute and schedules the next
 * visit 15000 to 60000 ticks later. ExposeData saves the schedule, and Reset reschedules it and
 * drops the profile cache.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using LanviTro.Compat;
using UnityEngine;
using Verse;

namespace LanviTro;

public static class FactionFanSystem
{
    private static int lastLeaderParachuteTick = 0;
    /// <summary>
    /// Game tick at or after which the next leader visit is tried.
    /// </summary>
    private static int nextLeaderParachuteTick = 0;
    /// <summary>
    /// Tick of the last profile rebuild; -1 together with a null list means there is no cache.
    /// </summary>
    private static int profileCacheTick = -1;
    private static List<FactionFanProfile> cachedProfiles;

    private const int ProfileCacheInterval = 60000;
    private const int LeaderParachuteMinInterval = 15000;
    private const int LeaderParachuteMaxInterval = 60000;

    public static void ExposeData()
    {
        Scribe_Values.Look(ref lastLeaderParachuteTick, "lastLeaderParachuteTick", 0);
        Scribe_Values.Look(ref nextLeaderParachuteTick, "nextLeaderParachuteTick", 0);
        // A loaded value of 0 or less gets a fresh random schedule from the current tick, so the
        // visit does not fire right after loading.
        if (Scribe.mode == Verse.LoadSaveMode.LoadingVars && nextLeaderParachuteTick <= 0)
        {
            int now = Find.TickManager?.TicksGame ?? 0;
            nextLeaderParachuteTick = now + Rand.RangeInclusive(LeaderParachuteMinInterval, LeaderParachuteMaxInterval);
        }
    }

    public static void Reset()
    {
        lastLeaderParachuteTick = 0;
        nextLeaderParachuteTick = (Find.TickManager?.TicksGame ?? 0) + Rand.RangeInclusive(LeaderParachuteMinInterval, LeaderParachuteMaxInterval);
        cachedProfiles = null;
        profileCacheTick = -1;
    }

    public static void Tick()
    {
        int currentTick = Find.TickManager.TicksGame;
        // While integration is off, the schedule does not advance, so a visit is tried on the
        // first tick after integration is turned on.
        if (currentTick >= nextLeaderParachuteTick && LanviTroSettings.RimChatIntegrationEnabled)
        {
            TryLeaderParachute();
            // Rescheduled whether or not TryLeaderParachute posted anything.
            nextLeaderParachuteTick = currentTick + Rand.RangeInclusive(LeaderParachuteMinInterval, LeaderParachuteMaxInterval);
        }
    }

    public static Faction PickFactionForViewer()
    {
        List<FactionFanProfile> profiles = GetFactionFanProfiles();
        if (profiles.Count == 0) return null;

        // Roulette selection: each faction owns a share of the total equal to its own weight. With
        // weights 100, 50 and 25 the total is 175; a roll of 120 passes the first running sum of
        // 100, reaches 150, and picks the second faction.
        float totalWeight = profiles.Sum(p => p.viewerWeight);
        if (totalWeight <= 0f) return null;

        float roll = Rand.Value * totalWeight;
        float accum = 0f;
        foreach (FactionFanProfile profile in profiles)
        {
            accum += profile.viewerWeight;
            if (roll <= accum)
                return profile.faction;
        }

        // Reached only if float rounding leaves the roll above the final running sum.
        return profiles.Last().faction;
    }

    public static string GetFactionFanBadge(Faction faction)
    {
        if (faction == null) return "";
        const int badgeMaxLen = 6;
        string name;
        // Chinese is detected when the active language's English name contains Chinese. In Chinese
        // the faction type label is preferred; otherwise the faction's own name is preferred.
        bool isChinese = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");
        if (!isChinese)
        {
            name = faction.Name ?? faction.def?.label;
        }
        else
        {
            name = faction.def?.label ?? faction.Name;
        }
        string fanWord = isChinese ? "粉" : "Fan";
        string trimmed;
        if (isChinese)
        {
            // Chinese badges keep only the first two characters.
            trimmed = name.Length > 2 ? name.Substring(0, 2) : name;
            return $"[{trimmed}{fanWord}]";
        }
        // Names longer than six characters keep five plus a dot, so Empire of Gold becomes
        // [Empir.Fan].
        trimmed = name.Length > badgeMaxLen ? name.Substring(0, badgeMaxLen - 1) + "." : name;
        return $"[{trimmed}{fanWord}]";
    }

    public static string GetFactionPersonalityInfluence(Faction faction)
    {
        if (faction == null) return null;

        string defName = faction.def?.defName ?? "";
        bool isChinese = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");
        string label = faction.def?.label ?? "";

        // Keyword checks run in this order and the first match wins. Each check tests the
        // definition name for English keywords and the label for Chinese ones.
        if (defName.Contains("Tribe") || defName.Contains("Tribal") || label.Contains("部落"))
            return isChinese ? "原始部落粉丝，说话喜欢用古风或者方言，崇拜自然力量" : "tribal fan who speaks in archaic or dialect style, worships nature";
        if (defName.Contains("Pirate") || label.Contains("海盗"))
            return isChinese ? "海盗粉丝，说话粗暴直接，崇尚暴力美学" : "pirate fan who speaks roughly and directly, glorifies violence";
        if (defName.Contains("Empire") || label.Contains("帝国"))
            return isChinese ? "帝国粉丝，说话文绉绉的，自视甚高，看不起其他派系" : "empire fan who speaks formally, looks down on other factions";
        if (defName.Contains("Outlander") || label.Contains("外地"))
            return isChinese ? "外地人粉丝，说话务实低调，关心贸易和经济" : "outlander fan who speaks pragmatically, cares about trade and economy";
        if (defName.Contains("Mech") || label.Contains("机械"))
            return isChinese ? "机械族共情者，用技术术语说话，觉得有机体低效" : "mech sympathizer who uses tech jargon, thinks organics are inefficient";
        if (defName.Contains("Pig") || defName.Contains(" pig") || label.Contains("猪"))
            return isChinese ? "猪猱族粉丝，说话总提到食物和装修，嗓门大" : "pigskin fan who always mentions food and decoration, loud personality";
        if (defName.Contains("Neanderthal") || label.Contains("尼安德特"))
            return isChinese ? "尼安德特人粉丝，说话特别简短有力，不废话" : "neanderthal fan who speaks in very short bursts, no nonsense";
        if (defName.Contains("Insect") || label.Contains("虫"))
            return isChinese ? "虫族崇拜者，说话像被感染的，总说集群意识好" : "insect cultist who sounds slightly brainwashed, praises hive mind";

        // Factions with no keyword match get a tone from their goodwill with the player: 75 and
        // up, 25 and up, -25 and up, or below that. Goodwill 30 gives the friendly line.
        int goodwill = faction.GoodwillWith(Faction.OfPlayer);
        if (goodwill >= 75)
            return isChinese ? "死忠粉，对主播的一切赞不绝口，视为偶像" : "die-hard fan who praises everything the streamer does";
        if (goodwill >= 25)
            return isChinese ? "友善观众，偶尔夸奖，说话客气" : "friendly viewer who compliments occasionally, speaks politely";
        if (goodwill >= -25)
            return isChinese ? "中立观众，语气平淡，有时候阴阳怪气" : "neutral viewer with flat tone, sometimes sarcastic";
        return isChinese ? "黑粉头子，各种挑刺，什么都看不顺眼" : "anti-fan leader who finds fault in everything";
    }

    public static List<FactionFanProfile> GetFactionFanProfiles()
    {
        int now = Find.TickManager.TicksGame;
        // The cache is reused until 60000 ticks have passed since it was built; Reset nulls it to
        // force a rebuild on the next call.
        if (cachedProfiles != null && (now - profileCacheTick) < ProfileCacheInterval)
            return cachedProfiles;

        cachedProfiles = new List<FactionFanProfile>();
        profileCacheTick = now;

        // If an exception occurs, the profiles added before it are kept and cached under the new
        // tick.
        try
        {
            foreach (Faction faction in Find.FactionManager.AllFactionsVisible)
            {
                // Hidden, player, defeated and non-humanlike factions are skipped.
                if (faction == null || faction.def.hidden) continue;
                if (faction == Faction.OfPlayer) continue;
                if (faction.defeated) continue;
                if (!faction.def.humanlikeFaction) continue;

                int goodwill = faction.GoodwillWith(Faction.OfPlayer);
                // Weight is half of goodwill plus 100, with a floor of 1. Goodwill 0 gives 50 and
                // 100 gives 100, while -100 gives 0 and is raised to 1, so hostile factions can
                // still be picked.
                float weight = Mathf.Max(1f, (goodwill + 100f) * 0.5f);
                cachedProfiles.Add(new FactionFanProfile
                {
                    faction = faction,
                    goodwill = goodwill,
                    viewerWeight = weight,
                    label = faction.def?.label ?? faction.Name ?? "???"
                });
            }

            // Sorted from heaviest to lightest, which also sets the order of
            // PickFactionForViewer's scan.
            cachedProfiles.SortBy(p => -p.viewerWeight);
        }
        catch
        {
        }

        return cachedProfiles;
    }

    private static void TryLeaderParachute()
    {
        // Needs a live chat component, integration turned on and a faction from RimChatBridge. If
        // any of these is missing, nothing is posted.
        if (LiveChatGameComponent.Instance == null) return;

        if (!LanviTroSettings.RimChatIntegrationEnabled) return;

        Faction leaderFaction = RimChatBridge.GetFactionLeaderFaction();
        if (leaderFaction == null) return;

        Pawn fanLeader = leaderFaction.leader;
        bool isChinese = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");
        // Falls back to the faction name when there is no leader pawn or the pawn has no name.
        string leaderName = fanLeader?.Name?.ToStringFull ?? leaderFaction.Name;
        string factionName = leaderFaction.def?.label ?? leaderFaction.Name;

        Color color;
        int goodwill = leaderFaction.GoodwillWith(Faction.OfPlayer);
        // Goodwill picks one of three tiers: 50 and up, 0 to 49, or negative. The tier sets both
        // the name color and the message pool below.
        if (goodwill >= 50) color = new Color(0.4f, 0.9f, 0.6f);
        else if (goodwill >= 0) color = new Color(0.9f, 0.9f, 0.4f);
        else color = new Color(1f, 0.5f, 0.4f);

        string badge = GetFactionFanBadge(leaderFaction);
        string leaderMsg;
        if (isChinese)
        {
            var goodwillMessages = goodwill >= 50
                ? new[] { factionName + "的首领" + leaderName + "空降直播间！感谢贵派系的支持！",
                           leaderName + "大人驾到！" + factionName + "与主播的情谊地久天长",
                           "贵宾" + leaderName + "莅临！" + factionName + "永远是你坚实的后盾" }
                : goodwill >= 0
                    ? new[] { factionName + "的" + leaderName + "来了，看看主播在搞什么",
                              leaderName + "路过直播间，顺便看一眼",
                              "据说" + factionName + "的" + leaderName + "也在看直播" }
                    : new[] { factionName + "的" + leaderName + "空降直播间！放狠话来了？",
                              "哟，" + leaderName + "来了，这次又要威胁主播？",
                              factionName + "首领" + leaderName + "光临！来者不善啊" };
            leaderMsg = goodwillMessages.RandomElement();
        }
        else
        {
            var goodwillMessages = goodwill >= 50
                ? new[] { leaderName + " from " + factionName + " has landed in chat! Thanks for the alliance!",
                           "Leader " + leaderName + " drops by! " + factionName + " stands with the streamer!",
                           "VIP " + leaderName + " arrives! " + factionName + " is your loyal ally" }
                : goodwill >= 0
                    ? new[] { leaderName + " from " + factionName + " stops by to check the stream",
                              "Looks like " + leaderName + " is watching too",
                              "Leader " + leaderName + " drops in for a peek" }
                    : new[] { leaderName + " from " + factionName + " invades the chat! Here to trash talk?",
                              "Oh great, " + leaderName + " is here. More threats incoming?",
                              "Hostile leader " + leaderName + " parachutes in! Not friendly!" };
            leaderMsg = goodwillMessages.RandomElement();
        }
        // The leader's line is posted under the faction badge followed by the leader name, and
        // then 0.1 heat is added to the audience simulator.
        LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
            badge + leaderName, leaderMsg, color, false, false, null, "Event"));
        LiveChatGameComponent.Instance?.audienceSimulator?.AddHeat(0.1f);

        // Three reactions follow in gray under generated usernames. Each is drawn independently
        // from the same goodwill tier, so a line can repeat.
        for (int i = 0; i < 3; i++)
        {
            string fanMsg;
            if (isChinese)
            {
                var fanGoodwillMessages = goodwill >= 50
                    ? new[] { "大佬来了！", "欢迎欢迎！", "排面！", "这关系硬！" }
                    : goodwill >= 0
                        ? new[] { "来了来了", "又来看直播了", "常客啊" }
                        : new[] { "来了！快跑！", "嘲讽来了", "这是来砸场子的" };
                fanMsg = fanGoodwillMessages.RandomElement();
            }
            else
            {
                var fanGoodwillMessages = goodwill >= 50
                    ? new[] { "Big shot incoming!", "Welcome!", "So prestigous!", "Powerful friends!" }
                    : goodwill >= 0
                        ? new[] { "Here they come", "Watching again huh", "Regular viewer" }
                        : new[] { "Run! Enemy here!", "Trash talk incoming", "Here to troll" };
                fanMsg = fanGoodwillMessages.RandomElement();
            }
            string viewerName = UsernameGenerator.GenerateUsername(out var _);
            LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                viewerName, fanMsg, new Color(0.7f, 0.7f, 0.7f), false, false, null, null));
        }
    }
}

/// <summary>
/// Snapshot of one faction, taken when the profile cache is built. Goodwill and weight stay as they
/// were until the cache is rebuilt.
/// </summary>
public class FactionFanProfile
{
    public Faction faction;
    public int goodwill;
    public float viewerWeight;
    public string label;
}
