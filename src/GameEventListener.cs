/*
 * Hooks vanilla game code with Harmony postfixes and turns incidents, humanlike deaths, letters,
 * social interactions, mood-caused breaks and on-screen messages into GameEventInfo records. Each
 * record carries an event type, an impact weight, a map and a string context, and is handed to
 * LiveChatGameComponent.Instance.OnGameEvent. Every hook returns early when chat is disabled, and
 * most also return when no chat component exists. Deaths and mental breaks also report a player
 * failure to the audience simulator, while raids and urgent messages start spam mode. Weather and
 * season changes are found by polling CheckWeatherAndSeason, which keeps its last-seen values in
 * static fields shared across calls.
 */
using System;
using System.Collections.Generic;
using Verse;
using RimWorld;
using HarmonyLib;
using LanviTro.Compat;

namespace LanviTro
{
    /// <summary>
    /// The attribute makes RimWorld run the static constructor once at startup, after defs are
    /// loaded, so the patches are in place before any game is played.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class GameEventListener
    {
        /// <summary>
        /// Weather seen on the previous poll. It is null until the first poll, so that poll records
        /// a baseline instead of reporting a change.
        /// </summary>
        private static WeatherDef lastWeather;
        /// <summary>
        /// Season seen on the previous poll. It starts at its default, Season.Undefined, which
        /// likewise suppresses a report on the first poll.
        /// </summary>
        private static Season lastSeason;
        /// <summary>
        /// Game tick of the last poll that ran. A poll within 600 ticks of it returns at once.
        /// </summary>
        private static int lastSeasonCheckTick;

        // 消息去重
        private static HashSet<string> recentMessages = new HashSet<string>();
        /// <summary>
        /// Tick at which recentMessages was last emptied. The whole set is cleared in fixed windows
        /// rather than entry by entry, so a repeated text is muted only until the next clear.
        /// </summary>
        private static int lastMessageCleanupTick;

        static GameEventListener()
        {
            ModCompatHelper.Init();
            Init();
        }

        public static void Init()
        {
            // Each Patch call finds its target by name, and for LetterStack.ReceiveLetter and
            // Messages.Message also by parameter types to pick one overload. Each postfix runs
            // after the original and receives its arguments by matching parameter names, plus
            // __instance and __result.
            var harmony = new Harmony("com.zalsano.lanvitro.events");
            harmony.Patch(AccessTools.Method(typeof(IncidentWorker), "TryExecute"),
                postfix: new HarmonyMethod(typeof(GameEventListener), nameof(IncidentWorker_TryExecute_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Thing), "Kill"), postfix: new HarmonyMethod(typeof(GameEventListener), nameof(Thing_Kill_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(LetterStack), "ReceiveLetter", new Type[] { typeof(Letter), typeof(string), typeof(int), typeof(bool) }), postfix: new HarmonyMethod(typeof(GameEventListener), nameof(LetterStack_ReceiveLetter_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(InteractionWorker), "Interacted"), postfix: new HarmonyMethod(typeof(GameEventListener), nameof(InteractionWorker_Interacted_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Verse.AI.MentalStateHandler), "TryStartMentalState"), postfix: new HarmonyMethod(typeof(GameEventListener), nameof(MentalStateHandler_TryStartMentalState_Postfix)));
            
            // Native messages hook
            harmony.Patch(AccessTools.Method(typeof(Messages), "Message", new Type[] { typeof(string), typeof(LookTargets), typeof(MessageTypeDef), typeof(bool) }), postfix: new HarmonyMethod(typeof(GameEventListener), nameof(Messages_Message_Postfix)));

            // PK duel progress: finished bills, harvests and mined rock of the colony's pawns
            harmony.Patch(AccessTools.Method(typeof(RecordsUtility), "Notify_BillDone"), postfix: new HarmonyMethod(typeof(GameEventListener), nameof(RecordsUtility_Notify_BillDone_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Plant), "PlantCollected"), postfix: new HarmonyMethod(typeof(GameEventListener), nameof(Plant_PlantCollected_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Mineable), "DestroyMined"), postfix: new HarmonyMethod(typeof(GameEventListener), nameof(Mineable_DestroyMined_Postfix)));
        }

        public static void RecordsUtility_Notify_BillDone_Postfix(Pawn billDoer, List<Thing> products)
        {
            if (billDoer?.Faction != Faction.OfPlayer || products == null) return;
            foreach (var product in products)
            {
                StreamPKSystem.Notify_CraftItem(product.def, product.stackCount);
                StreamPKSystem.Notify_CookMeal(product.def, product.stackCount);
            }
        }

        public static void Plant_PlantCollected_Postfix(Plant __instance, Pawn by)
        {
            if (by?.Faction == Faction.OfPlayer) StreamPKSystem.Notify_HarvestCrop(__instance.def, 1);
        }

        public static void Mineable_DestroyMined_Postfix(Mineable __instance, Pawn pawn)
        {
            if (pawn?.Faction != Faction.OfPlayer) return;
            var resource = __instance.def.building?.mineableThing;
            StreamPKSystem.Notify_MineOre(resource ?? __instance.def, resource != null ? __instance.def.building.mineableYield : 1);
        }

        // ---- 原版事件触发 ----
        public static void IncidentWorker_TryExecute_Postfix(IncidentWorker __instance, IncidentParms parms, bool __result)
        {
            // __result is false when the incident failed to fire, so nothing is reported.
            if (!__result)
            {
                return;
            }

            if (!LanviTroSettings.ChatEnabled) return;
            if (LiveChatGameComponent.Instance == null) return;

            var def = __instance.def;
            // parms.target is a Map only for map incidents. For other targets map stays null and
            // no pawn name is added.
            var map = parms.target as Map;
            
            // 决定事件类型
            GameEventType eventType;
            float impact;
            var context = new Dictionary<string, string>();
            
            context["event"] = def?.label ?? "???";

            // RaidEnemy is tested before the category checks so it keeps weight 1.5 and a spam
            // duration of 10, even if its category is ThreatBig.
            if (def == IncidentDefOf.RaidEnemy)
            {
                eventType = GameEventType.RaidStarted;
                impact = 1.5f;
                LiveChatGameComponent.Instance?.TriggerSpamMode(10);
            }
            else if (def?.category == IncidentCategoryDefOf.ThreatBig)
            {
                eventType = GameEventType.RaidStarted;
                impact = 1.2f;
                LiveChatGameComponent.Instance?.TriggerSpamMode(8);
            }
            else if (def?.category == IncidentCategoryDefOf.ThreatSmall)
            {
                // Small threats still report as a raid but start no spam mode.
                eventType = GameEventType.RaidStarted;
                impact = 0.8f;
            }
            else
            {
                eventType = GameEventType.LetterReceived;
                impact = 0.3f; // 其他事件降低触发小费概率
            }

            if (map != null)
            {
                // A random spawned free colonist is named in the context.
                // RandomElementWithFallback yields null when there are none, which leaves "pawn"
                // unset.
                Pawn pawn = map.mapPawns.FreeColonistsSpawned.RandomElementWithFallback();
                if (pawn != null)
                {
                    context["pawn"] = pawn.Name?.ToStringShort ?? "???";
                }
            }

            LiveChatGameComponent.Instance?.OnGameEvent(new GameEventInfo(eventType, impact, map, context));
        }

        // ---- Pawn 死亡 ----
        public static void Thing_Kill_Postfix(Thing __instance, DamageInfo? dinfo, Hediff exactCulprit)
        {
            if (!LanviTroSettings.ChatEnabled) return;
            if (LiveChatGameComponent.Instance == null) return;

            Pawn pawn = __instance as Pawn;
            if (pawn == null)
            {
                return;
            }

            // Only humanlike deaths reach chat, so animals and other non-humanlike pawns are
            // skipped.
            if (!pawn.RaceProps.Humanlike)
            {
                return;
            }

            Map map = pawn.Map;
            if (map == null) return;

            var context = new Dictionary<string, string>
            {
                {"pawn", pawn.Name?.ToStringShort ?? "???"}
            };

            // A player colonist's death weighs 1 and any other humanlike death weighs 0.5.
            float impact = pawn.Faction == Faction.OfPlayer ? 1f : 0.5f;
            LiveChatGameComponent.Instance?.OnGameEvent(new GameEventInfo(GameEventType.PawnDied, impact, map, context));
            
            // 玩家殖民者死亡：观众流失
            if (pawn.Faction == Faction.OfPlayer)
            {
                LiveChatGameComponent.Instance?.audienceSimulator.OnPlayerFailure(0.6f);
            }
        }

        // ---- 信件 ----
        public static void LetterStack_ReceiveLetter_Postfix(Letter let)
        {
            if (!LanviTroSettings.ChatEnabled) return;
            if (LiveChatGameComponent.Instance == null) return;

            // The letter's own targets are not read. The event is tied to whatever map is being
            // viewed, which can be null, and that value is passed on as is.
            Map map = Find.CurrentMap;
            var context = new Dictionary<string, string>
            {
                {"event", !string.IsNullOrEmpty(let.Label) ? let.Label.RawText : "???"}
            };

            LiveChatGameComponent.Instance?.OnGameEvent(new GameEventInfo(GameEventType.LetterReceived, 0.3f, map, context));
        }

        // ---- 社交互动 ----
        public static void InteractionWorker_Interacted_Postfix(Pawn initiator, Pawn recipient)
        {
            if (!LanviTroSettings.ChatEnabled) return;
            if (LiveChatGameComponent.Instance == null) return;

            // Only the initiator's map is checked, and the context names only the initiator.
            Map map = initiator.Map;
            if (map == null) return;

            var context = new Dictionary<string, string>
            {
                {"pawn", initiator.Name?.ToStringShort ?? "???"}
            };

            // 情侣间的互动概率更高
            float impact = 0.3f;
            // The relation is checked from initiator to recipient. A lover or fiancé pairing
            // raises the weight from 0.3 to 0.8.
            if (initiator.relations.DirectRelationExists(PawnRelationDefOf.Lover, recipient) ||
                initiator.relations.DirectRelationExists(PawnRelationDefOf.Fiance, recipient))
            {
                impact = 0.8f;
            }

            LiveChatGameComponent.Instance?.OnGameEvent(new GameEventInfo(GameEventType.SocialInteract, impact, map, context));
        }

        // ---- 精神病 ----
        public static void MentalStateHandler_TryStartMentalState_Postfix(Verse.AI.MentalStateHandler __instance, bool __result, bool causedByMood)
        {
            if (!LanviTroSettings.ChatEnabled) return;
            if (LiveChatGameComponent.Instance == null) return;
            // Only breaks that actually started and were caused by mood are reported, and all
            // others are ignored.
            if (!__result) return;
            if (!causedByMood) return;

            // After a successful start, CurState holds the new state, so its pawn is the one
            // breaking.
            Pawn pawn = __instance.CurState?.pawn;
            if (pawn == null || pawn.Faction != Faction.OfPlayer)
            {
                return;
            }

            Map map = pawn.Map;
            if (map == null) return;

            var context = new Dictionary<string, string>
            {
                {"pawn", pawn.Name?.ToStringShort ?? "???"}
            };

            LiveChatGameComponent.Instance?.OnGameEvent(new GameEventInfo(GameEventType.MentalBreak, 0.8f, map, context));
            
            // 精神崩溃：玩家失误
            LiveChatGameComponent.Instance?.audienceSimulator.OnPlayerFailure(0.3f);
        }

        // ---- 原版游戏消息 ----
        public static void Messages_Message_Postfix(string text, LookTargets lookTargets, MessageTypeDef def, bool historical)
        {
            if (!LanviTroSettings.ChatEnabled) return;
            if (string.IsNullOrEmpty(text)) return;
            if (Find.TickManager == null) return;

            // 消息去重
            int currentTick = Find.TickManager.TicksGame;
            // Example: after a clear at tick 1000, a text at 1200 is recorded and the same text at
            // 1500 is dropped. At 1700 the gap exceeds 600, so the set is emptied and the text
            // passes again.
            // A tick below the last clear (a new or loaded game) clears the set too.
            if (currentTick - lastMessageCleanupTick > 600 || currentTick < lastMessageCleanupTick)
            {
                recentMessages.Clear();
                lastMessageCleanupTick = currentTick;
            }

            // Texts are keyed by their string hash. The key is stored before the type filter
            // below, so silent and rejected inputs also enter the set.
            string messageHash = text.GetHashCode().ToString();
            if (recentMessages.Contains(messageHash)) return;
            recentMessages.Add(messageHash);

            // 过滤无意义消息
            if (def == MessageTypeDefOf.SilentInput || def == MessageTypeDefOf.RejectInput) return;

            Map map = Find.CurrentMap;
            if (map == null) return;

            // Keywords are matched against the raw text and against a lowercased copy for the
            // Latin words. The first branch that matches decides, so a text naming both a fire and
            // a bed counts as fire.
            string lower = text.ToLower();
            bool isUrgent = false;
            float textImpact = 0.4f;
            string notice = "notice";

            if (text.Contains("饿") || lower.Contains("starv") || lower.Contains("hungry") || lower.Contains("饥饿"))
            {
                notice = "hungry";
                textImpact = 0.7f;
                isUrgent = true;
            }
            else if (text.Contains("疲劳") || text.Contains("筋疲力竭") || lower.Contains("exhausted") || lower.Contains("tired"))
            {
                notice = "exhausted";
                textImpact = 0.6f;
                isUrgent = true;
            }
            else if (text.Contains("火") || lower.Contains("fire") || lower.Contains("burning") || lower.Contains("燃烧"))
            {
                notice = "fire";
                textImpact = 1.0f;
                isUrgent = true;
            }
            else if (text.Contains("倒") || text.Contains("昏") || text.Contains("昏迷") || lower.Contains("down") || lower.Contains("collapsed"))
            {
                notice = "collapsed";
                textImpact = 0.8f;
                isUrgent = true;
            }
            else if (text.Contains("床位") || text.Contains("床") || lower.Contains("bed"))
            {
                notice = "noBed";
                textImpact = 0.5f;
            }
            else if (text.Contains("生病") || text.Contains("疾病") || lower.Contains("disease") || lower.Contains("sick") || System.Text.RegularExpressions.Regex.IsMatch(lower, @"\bill\b"))
            {
                notice = "sick";
                textImpact = 0.6f;
            }
            else if (def == MessageTypeDefOf.ThreatBig)
            {
                // The message type is consulted only when no keyword matched. Big threats count as
                // urgent, while neutral and positive events pass with weight 0.3 and the default
                // "notice" tag.
                notice = "threat";
                textImpact = 1.0f;
                isUrgent = true;
            }
            else if (def == MessageTypeDefOf.NeutralEvent || def == MessageTypeDefOf.PositiveEvent)
            {
                textImpact = 0.3f;
            }
            else
            {
                return; // 其他类型消息不触发
            }

            // The full message text goes in as "notice" and the keyword category as "eventType".
            // Every message that gets this far reports as LetterReceived.
            var context = new Dictionary<string, string>
            {
                {"notice", text},
                {"eventType", notice}
            };

            LiveChatGameComponent.Instance?.OnGameEvent(new GameEventInfo(GameEventType.LetterReceived, textImpact, map, context));

            if (isUrgent)
            {
                LiveChatGameComponent.Instance?.TriggerSpamMode(5);
            }
        }

        // ---- 天气/季节轮询（每600 tick检查，约10秒） ----
        public static void CheckWeatherAndSeason()
        {
            if (!LanviTroSettings.ChatEnabled) return;

            Map map = Find.CurrentMap;
            if (map == null) return;

            // The method limits its own rate, so it can be called on every tick. Only one call per
            // 600 ticks reads the weather and season.
            int currentTick = Find.TickManager.TicksGame;
            if (currentTick - lastSeasonCheckTick < 600 && currentTick >= lastSeasonCheckTick)
            {
                return;
            }

            lastSeasonCheckTick = currentTick;

            // Only the currently viewed map is read, so switching to a map with different weather
            // also counts as a change.
            WeatherDef weather = map.weatherManager.CurWeatherPerceived;
            if (lastWeather != null && weather != lastWeather)
            {
                var context = new Dictionary<string, string>{{"weather", weather.label ?? "???"}};
                LiveChatGameComponent.Instance?.OnGameEvent(new GameEventInfo(GameEventType.WeatherChanged, 0.2f, map, context));
            }
            lastWeather = weather;

            Season season = GenLocalDate.Season(map);
            if (lastSeason != Season.Undefined && season != lastSeason)
            {
                var context = new Dictionary<string, string>{{"season", season.ToString() ?? "???"}};
                LiveChatGameComponent.Instance?.OnGameEvent(new GameEventInfo(GameEventType.SeasonChanged, 0.3f, map, context));
            }
            lastSeason = season;
        }
    }
}
