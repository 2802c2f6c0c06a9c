/*
 * Decides whether a game event produces a tip and delivers it. OnGameEvent applies a 5000-tick
 * cooldown per event type and scales the chance by the displayed audience. On success it calls
 * RollTipTier, which picks a tier def by fixed bands and respects day-based global cooldowns on
 * the two top tiers. On failure, a rare whale draw can still yield a big tier through
 * RollWhaleTipTier. DeliverTip then drops wealth-scaled silver and bonus items, credits a pooled
 * viewer, plays effects, posts a chat line and sends a letter.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using RimWorld;

namespace LanviTro
{
    /// <summary>
    /// 小费管理系统：根据游戏事件概率触发"直播间打赏"
    /// </summary>
    public static class TipManager
    {
        /// <summary>
        /// Tick of the last tip or whale draw per event type. A failed roll with no whale draw
        /// leaves this untouched, so the next event of that type may roll again at once.
        /// </summary>
        private static Dictionary<GameEventType, int> eventCooldowns = new Dictionary<GameEventType, int>();

        // 超火箭和嘉年华的全局冷却时间记录
        private static int lastSuperRocketTick = -999999;
        /// <summary>
        /// Ticks of the last super rocket and carnival picked by RollTipTier. Starting at -999999
        /// means any cooldown shorter than about 16.6 days (999999 / 60000 ticks per day) has
        /// already passed at game start.
        /// </summary>
        private static int lastCarnivalTick = -999999;

        /// <summary>
        /// Saves and loads the two global ticks, falling back to -999999 for saves without them.
        /// Per-type cooldowns are not saved and are cleared after loading, so no event type is on
        /// cooldown in a freshly loaded game.
        /// </summary>
        public static void ExposeData()
        {
            Scribe_Values.Look(ref lastSuperRocketTick, "lastSuperRocketTick", -999999);
            Scribe_Values.Look(ref lastCarnivalTick, "lastCarnivalTick", -999999);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                eventCooldowns.Clear();
            }
        }

        public static void OnGameEvent(GameEventInfo info)
        {
            if (!LanviTroSettings.TipsEnabled) return;
            if (info.map == null) return;

            int now = Find.TickManager.TicksGame;

            // 检查该事件类型的通用冷却（5000 tick）
            if (eventCooldowns.TryGetValue(info.eventType, out int lastEventTick))
            {
                // 5000 ticks is two in-game hours at 2500 ticks per hour.
                int cooldown = 5000;
                if (now - lastEventTick < cooldown) return;
            }

            // ---- 观众量对打赏概率的影响 ----
            float audienceTipMultiplier = 1f;
            // The bands use strict greater-than, so exactly 1000 viewers gives 0.8 while 1001
            // gives 1.3. Without a simulator the multiplier stays 1.
            if (LiveChatGameComponent.Instance?.audienceSimulator != null)
            {
                int audienceForTip = LiveChatGameComponent.Instance.audienceSimulator.GetDisplayAudience();
                if (audienceForTip > 50000)
                {
                    audienceTipMultiplier = 2.5f;
                }
                else if (audienceForTip > 10000)
                {
                    audienceTipMultiplier = 1.8f;
                }
                else if (audienceForTip > 1000)
                {
                    audienceTipMultiplier = 1.3f;
                }
                else
                {
                    audienceTipMultiplier = 0.8f;
                }
            }

            // 用全局 tip chance 做最终概率判定（核心控制旋钮）
            if (!Rand.Chance(Mathf.Clamp01(LanviTroSettings.TipChance * info.impactScore * audienceTipMultiplier)))
            {
                // ---- 鲸鱼观众额外打赏触发 ----
                if (Rand.Chance(0.005f)) // 0.5%
                {
                    // 标记该事件类型冷却，防止重复
                    eventCooldowns[info.eventType] = now;

                    // 鲸鱼观众直接抽一个大额小费
                    LiveChatTipTierDef whaleTier = RollWhaleTipTier();
                    // The whale tier is drawn without the global cooldown check RollTipTier
                    // applies. The event's cooldown is set even when no tier exists.
                    if (whaleTier != null)
                    {
                        DeliverTip(whaleTier, info.map, info.context);
                    }
                }
                // Example of the main chance: TipChance 0.2 × impact 1.5 × multiplier 1.8 = 0.54,
                // clamped to 0–1. When that roll fails, this branch ends without a regular tip
                // whether or not a whale draw happened.
                return;
            }

            // 标记冷却
            eventCooldowns[info.eventType] = now;

            // 按全局概率表判定小费档位
            LiveChatTipTierDef tier = RollTipTier(now);
            // The event's cooldown is already set at this point, so an empty tier database still
            // uses it up.
            if (tier == null) return;

            DeliverTip(tier, info.map, info.context);
        }

        /// <summary>
        /// 鲸鱼观众打赏：直接抽大额小费档位
        /// </summary>
        private static LiveChatTipTierDef RollWhaleTipTier()
        {
            // One roll picks from bands: below 0.1 gives rocket, below 0.4 gives carnival, and
            // anything else gives large. A missing tier passes its band down, so without a rocket
            // def a roll of 0.05 gives carnival. If none of the three exists, a random tier other
            // than small and medium is chosen, or any tier when only those remain.
            List<LiveChatTipTierDef> allTiers = DefDatabase<LiveChatTipTierDef>.AllDefs.ToList();
            if (allTiers.Count == 0)
            {
                return null;
            }

            LiveChatTipTierDef large = allTiers.FirstOrDefault(t => t.defName == "TipTier_Large");
            LiveChatTipTierDef carnival = allTiers.FirstOrDefault(t => t.defName == "TipTier_Carnival");
            LiveChatTipTierDef rocket = allTiers.FirstOrDefault(t => t.defName == "TipTier_SuperRocket");

            // 10% 超火箭, 30% 嘉年华, 60% 大额
            float roll = Rand.Value;
            if (roll < 0.1f && rocket != null) return rocket;
            if (roll < 0.4f && carnival != null) return carnival;
            if (large != null) return large;

            // 如果以上都不匹配，回退到非小额/中额的已知等级
            return allTiers.Where(t => t.defName != "TipTier_Small" && t.defName != "TipTier_Medium").RandomElementWithFallback(allTiers.RandomElement());
        }

        /// <summary>
        /// 按全局概率表判定小费档位（受全局冷却限制）
        /// </summary>
        private static LiveChatTipTierDef RollTipTier(int ticksGame)
        {
            List<LiveChatTipTierDef> allTiers = DefDatabase<LiveChatTipTierDef>.AllDefs.ToList();
            if (allTiers.Count == 0)
            {
                return null;
            }

            // The roll walks cumulative bands by subtracting each band's width: rocket [0,0.01),
            // carnival [0.01,0.04), large [0.04,0.10), medium [0.10,0.35), and small takes the
            // rest. Example: 0.05 becomes 0.04 after rocket and 0.01 after carnival, which is
            // below 0.06, so the result is large.
            float roll = Rand.Value;
            float superRocketChance = 0.01f;  // 1%
            float carnivalChance = 0.03f;     // 3%
            float largeChance = 0.06f;        // 6%
            float mediumChance = 0.25f;       // 25%
            // 剩余 65% 为小额

            LiveChatTipTierDef superRocket = allTiers.FirstOrDefault(t => t.defName == "TipTier_SuperRocket");
            if (superRocket != null)
            {
                // A globalCooldownDays of 0 gives a cd of 0, which never blocks. A blocked tier's
                // width becomes 0, so the later bands shift down and its share ends up with small.
                int cd = (int)(superRocket.globalCooldownDays * GenDate.TicksPerDay);
                if (ticksGame - lastSuperRocketTick < cd)
                {
                    superRocket = null;
                    superRocketChance = 0f;
                }
            }

            LiveChatTipTierDef carnival = allTiers.FirstOrDefault(t => t.defName == "TipTier_Carnival");
            if (carnival != null)
            {
                int cd = (int)(carnival.globalCooldownDays * GenDate.TicksPerDay);
                if (ticksGame - lastCarnivalTick < cd)
                {
                    carnival = null;
                    carnivalChance = 0f;
                }
            }

            if (roll < superRocketChance && superRocket != null)
            {
                // Only a rocket or carnival actually returned here starts its global cooldown.
                lastSuperRocketTick = ticksGame;
                return superRocket;
            }
            roll -= superRocketChance;

            if (roll < carnivalChance && carnival != null)
            {
                lastCarnivalTick = ticksGame;
                return carnival;
            }
            roll -= carnivalChance;

            LiveChatTipTierDef large = allTiers.FirstOrDefault(t => t.defName == "TipTier_Large");
            // If the large def is missing, rolls in its band go negative after the subtraction and
            // land in medium. If the medium def is missing, they reach small.
            if (roll < largeChance && large != null) return large;
            roll -= largeChance;

            LiveChatTipTierDef medium = allTiers.FirstOrDefault(t => t.defName == "TipTier_Medium");
            if (roll < mediumChance && medium != null) return medium;

            LiveChatTipTierDef small = allTiers.FirstOrDefault(t => t.defName == "TipTier_Small");
            // Without a small def, a random tier of any kind is returned.
            return small ?? allTiers.RandomElement();
        }

        private static void DeliverTip(LiveChatTipTierDef tier, Map map, Dictionary<string, string> context)
        {
            // 财富补偿：财富越低，基础白银赏金越高
            float wealthMultiplier = Mathf.Max(1f, 50000f / map.wealthWatcher.WealthTotal);
            int silverCount = Mathf.RoundToInt(tier.silverRange.RandomInRange * wealthMultiplier);
            silverCount = Mathf.Max(1, silverCount);

            List<Thing> thingsToDrop = new List<Thing>();

            // 生成白银
            Thing silver = ThingMaker.MakeThing(ThingDefOf.Silver);
            silver.stackCount = silverCount;
            thingsToDrop.Add(silver);

            // 生成奖励物品
            foreach (var bonus in tier.bonusThings)
            {
                // weight is a percentage, so 25 gives a 25% chance, rolled separately for each
                // bonus entry. The count is scaled by the same wealth multiplier and floored at 1.
                if (bonus.thingDef != null && Rand.Chance(bonus.weight / 100f))
                {
                    int count = bonus.countRange.RandomInRange;
                    count = Mathf.Max(1, Mathf.RoundToInt(count * wealthMultiplier));
                    Thing thing = ThingMaker.MakeThing(bonus.thingDef);
                    thing.stackCount = count;
                    thingsToDrop.Add(thing);
                }
            }

            // 安全投放
            SafeDropHelper.SafeDropThings(map, thingsToDrop);

            // ---- 社会化匿名用户名 ----
            ViewerPoolWorldComponent pool = ViewerPoolWorldComponent.Instance;
            // Without a pool or a picked viewer, a freshly generated name is used and no tip
            // record is kept.
            ViewerIdentity viewer = pool?.PickViewer(false, false);
            string username = viewer?.name ?? UsernameGenerator.GenerateUsername(out _);
            // The amount shown and credited is the silver stack only; bonus items are not counted.
            int tipAmount = silverCount;

            // 累加该用户的打赏记录到 ViewerPool
            if (viewer != null)
            {
                viewer.AddTip(tipAmount);
            }

            // 根据档位决定弹幕文案和特效
            string chatMessage;
            // The tier's defName selects the message, effect, spam duration and bubble colour. The
            // three top tiers also call StreamThoughtHelper.OnBigTip.
            TipTierType tierType = GetTipTierType(tier);

            switch (tierType)
            {
                case TipTierType.SuperRocket:
                    chatMessage = "LanviTro_TipRocketMessage".Translate(username, tipAmount);
                    TipEffectHandler.TriggerSuperRocketEffect(username);
                    LiveChatGameComponent.Instance?.TriggerSpamMode(8);
                    StreamThoughtHelper.OnBigTip();
                    break;
                case TipTierType.Carnival:
                    chatMessage = "LanviTro_TipCarnivalMessage".Translate(username, tipAmount);
                    TipEffectHandler.TriggerCarnivalEffect(username);
                    LiveChatGameComponent.Instance?.TriggerSpamMode(5);
                    StreamThoughtHelper.OnBigTip();
                    break;
                case TipTierType.Large:
                    chatMessage = "LanviTro_TipLargeMessage".Translate(username, tipAmount);
                    TipEffectHandler.TriggerHeartBurst(8);
                    StreamThoughtHelper.OnBigTip();
                    break;
                case TipTierType.Medium:
                    chatMessage = "LanviTro_TipMediumMessage".Translate(username, tipAmount);
                    TipEffectHandler.TriggerHeartBurst(4);
                    break;
                default:
                    chatMessage = "LanviTro_TipSmallMessage".Translate(username, tipAmount);
                    TipEffectHandler.TriggerHeartBurst(2);
                    break;
            }

            // 决定气泡颜色
            Color bubbleColor;
            switch (tierType)
            {
                case TipTierType.SuperRocket:
                    bubbleColor = new Color(1f, 0.3f, 0.2f); // 红色
                    break;
                case TipTierType.Carnival:
                    bubbleColor = new Color(0.8f, 0.4f, 1f); // 紫色
                    break;
                case TipTierType.Large:
                    bubbleColor = new Color(1f, 0.85f, 0.2f); // 金色
                    break;
                case TipTierType.Medium:
                    bubbleColor = new Color(1f, 0.7f, 0.3f); // 橙金
                    break;
                default:
                    bubbleColor = new Color(1f, 0.6f, 0.4f); // 粉橙
                    break;
            }

            string tierString = tierType.ToString();
            LiveChatGameComponent.Instance?.AddMessage(new ChatMessage(username, chatMessage, bubbleColor, false, false, tierString, "Tip", false));

            // 发信件通知，定位到投放中心
            IntVec3 anchor = SafeDropHelper.GetBestDropCell(map);
            // The letter points at the cell GetBestDropCell returns, or at the map centre when
            // that cell is invalid.
            if (!anchor.IsValid)
            {
                anchor = map.Center;
            }

            Find.LetterStack.ReceiveLetter(
                "LanviTro_TipLetterLabel".Translate(),
                "LanviTro_TipLetterText".Translate(username),
                LetterDefOf.PositiveEvent,
                new LookTargets(anchor, map)
            );
        }

        /// <summary>
        /// Maps the fixed defNames used throughout this class to tier types, and treats any other
        /// tier def as Small.
        /// </summary>
        private static TipTierType GetTipTierType(LiveChatTipTierDef tier)
        {
            switch (tier.defName)
            {
                case "TipTier_Small": return TipTierType.Small;
                case "TipTier_Medium": return TipTierType.Medium;
                case "TipTier_Large": return TipTierType.Large;
                case "TipTier_Carnival": return TipTierType.Carnival;
                case "TipTier_SuperRocket": return TipTierType.SuperRocket;
                default: return TipTierType.Small;
            }
        }
    }
}
