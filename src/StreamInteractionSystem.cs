/*
 * Drives the simulated stream's audience effects from one shared static state: a timer for random
 * events and a single chat lottery at a time. Tick must run every game tick; when no lottery is
 * open and the event timer has passed, one roll dispatches to a friendly event, a hostile event or
 * nothing, and the next roll is scheduled. StartLottery opens a lottery, ParticipateLottery
 * collects unique viewer names, and Tick closes it through CompleteLottery, which draws winners,
 * raises their favor and drops one prize unit per winner on the current map. ExposeData saves the
 * timers and lottery fields and repairs them on load, while Reset restarts the event timer and
 * cancels any lottery. Most events write to the live chat component and the viewer pool, and do
 * nothing when either is missing.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace LanviTro
{
    /// <summary>
    /// 直播间效果系统 - 管理随机事件和弹幕抽奖
    /// </summary>
    public static class StreamInteractionSystem
    {
        /// <summary>
        /// Game tick at or after which Tick rolls a random event; a zero or negative value is
        /// replaced with a fresh delay on load.
        /// </summary>
        private static int nextEventTick = 0;
        /// <summary>
        /// Game tick at which the open lottery is drawn; it is only read while lotteryActive is
        /// true.
        /// </summary>
        private static int nextLotteryEndTick = 0;
        /// <summary>
        /// While true, Tick skips random events entirely, so at most one lottery runs and no event
        /// fires during it.
        /// </summary>
        private static bool lotteryActive;
        /// <summary>
        /// Display label of the prize, shown in chat announcements; it falls back to a fixed text
        /// when no def is given.
        /// </summary>
        private static string lotteryItem;
        /// <summary>
        /// Prize def delivered to winners; null makes DeliverLotteryItem pick a random cheap item
        /// instead.
        /// </summary>
        private static ThingDef lotteryItemDef;
        /// <summary>
        /// Number of winners to draw; each winner receives a single unit of the prize, not this
        /// many units.
        /// </summary>
        private static int lotteryItemCount;
        /// <summary>
        /// Names entered in the open lottery, kept unique by ParticipateLottery; winners are
        /// removed from it as they are drawn.
        /// </summary>
        private static List<string> lotteryParticipants = new List<string>();

        /// <summary>
        /// Saves and loads all lottery and timer fields, then repairs the loaded state so Tick
        /// neither fires instantly nor waits on an expired lottery.
        /// </summary>
        public static void ExposeData()
        {
            Scribe_Values.Look(ref nextEventTick, "nextEventTick", 0);
            Scribe_Values.Look(ref nextLotteryEndTick, "nextLotteryEndTick", 0);
            Scribe_Values.Look(ref lotteryActive, "lotteryActive", false);
            Scribe_Values.Look(ref lotteryItem, "lotteryItem");
            Scribe_Defs.Look(ref lotteryItemDef, "lotteryItemDef");
            Scribe_Values.Look(ref lotteryItemCount, "lotteryItemCount", 0);
            Scribe_Collections.Look(ref lotteryParticipants, "lotteryParticipants", LookMode.Value);

            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // An old save or an empty saved list can load as null; later Clear and Add calls
                // need a real list.
                lotteryParticipants = lotteryParticipants ?? new List<string>();
                if (nextEventTick <= 0)
                {
                    // 120000 to 300000 ticks is about two to five in-game days at 60000 ticks per
                    // day; without this a zero tick would make Tick fire an event on the first
                    // tick after loading.
                    nextEventTick = (Find.TickManager?.TicksGame ?? 0) + Rand.RangeInclusive(120000, 300000);
                }

                // A lottery whose end tick already passed is dropped without drawing winners,
                // since no chat entries could arrive for it any more.
                if (lotteryActive && nextLotteryEndTick <= Find.TickManager.TicksGame)
                {
                    lotteryActive = false;
                    lotteryParticipants.Clear();
                }
            }
        }

        /// <summary>
        /// Restarts the event timer with the same two-to-five-day delay used on load and cancels
        /// any open lottery without awarding prizes; the prize fields are left as they are and
        /// overwritten by the next StartLottery.
        /// </summary>
        public static void Reset()
        {
            nextEventTick = (Find.TickManager?.TicksGame ?? 0) + Rand.RangeInclusive(120000, 300000);
            lotteryActive = false;
            lotteryParticipants.Clear();
        }

        /// <summary>
        /// Called every game tick: checks the event timer first, then the lottery end, so a tick
        /// that passes both only rolls an event when no lottery is open.
        /// </summary>
        public static void Tick()
        {
            int now = Find.TickManager.TicksGame;

            // The timer is not advanced while a lottery runs, so an overdue event fires on the
            // first tick after the lottery closes.
            if (!lotteryActive && now >= nextEventTick)
            {
                TryTriggerRandomEvent();
                // Later gaps are longer than the first one: 180000 to 480000 ticks, about three to
                // eight in-game days, counted from the tick the roll happened.
                nextEventTick = now + Rand.RangeInclusive(180000, 480000);
            }

            if (lotteryActive && now >= nextLotteryEndTick)
            {
                CompleteLottery();
            }
        }

        /// <summary>
        /// Makes one roll in [0,1) and walks cumulative thresholds, so each branch's share is the
        /// gap between its bound and the previous one; for example a roll of 0.45 passes the 0.44
        /// check and lands in fan desertion (0.44 to 0.47), and any roll of 0.50 or above does
        /// nothing.
        /// </summary>
        private static void TryTriggerRandomEvent()
        {
            if (LiveChatGameComponent.Instance == null) return;

            // A single roll is shared by all branches; taking a new one per branch would change
            // the stated percentages.
            float roll = Rand.Value;

            // ===== 新事件 (0.0 - 0.40) =====

            // 10%: 连线观众（被选中指点）
            if (roll < 0.10f)
            {
                // Only the three hostile events below post their own top-bar message; the first
                // four branches post a generic one here after the call returns.
                TriggerOnCallEvent();
                Messages.Message("[LanviTro] Random event: On-Call", RimWorld.MessageTypeDefOf.NeutralEvent);
                return;
            }

            // 12%: 粉丝事件
            if (roll < 0.22f)
            {
                TryTriggerFanEvent();
                Messages.Message("[LanviTro] Random event: Fan Event", RimWorld.MessageTypeDefOf.NeutralEvent);
                return;
            }

            // 10%: 礼物事件
            if (roll < 0.32f)
            {
                TryTriggerGiftEvent();
                Messages.Message("[LanviTro] Random event: Gift Event", RimWorld.MessageTypeDefOf.PositiveEvent);
                return;
            }

            // 8%: 特殊观众发言
            if (roll < 0.40f)
            {
                TryTriggerSpecialViewerEvent();
                Messages.Message("[LanviTro] Random event: Special Viewer", RimWorld.MessageTypeDefOf.NeutralEvent);
                return;
            }

            // ===== 反派事件 (0.40 - 0.50) =====

            // 4%: 观众举报直播间
            if (roll < 0.44f)
            {
                TriggerViewerReport();
                return;
            }

            // 3%: 粉丝脱粉退货
            if (roll < 0.47f)
            {
                TriggerFanDesertion();
                return;
            }

            // 3%: 反派粉丝骚扰（多种随机方式）
            if (roll < 0.50f)
            {
                TriggerAntiFanDisrupt();
                return;
            }

            // 其余 50%：无事件
        }

        // ==================== 新事件 ====================

        /// <summary>
        /// 连线观众 — 随机观众被选中
        /// </summary>
        private static void TriggerOnCallEvent()
        {
            // Picks a viewer that is neither a member-preferred pick nor a regular and hands it to
            // the on-call handler; any missing component or viewer ends the event silently.
            if (LiveChatGameComponent.Instance == null) return;
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return;

            var viewer = pool.PickViewer(false, false);
            if (viewer == null) return;

            DevActions.TriggerOnCallEvent(viewer.name, viewer);
        }

        /// <summary>
        /// 粉丝事件 — 粉丝加入或黑粉袭击，概率随殖民者数量调整
        /// </summary>
        private static void TryTriggerFanEvent()
        {
            var map = Find.CurrentMap;
            if (map == null) return;
            if (ViewerPoolWorldComponent.Instance == null) return;

            // The count of free spawned colonists sets antiScale: 0 below 12, 0.5 from 12 to 19,
            // 0.75 at 20 or more.
            int colonists = map.mapPawns?.FreeColonistsSpawnedCount ?? 0;
            float antiScale = 0f;
            if (colonists >= 20) antiScale = 0.75f;
            else if (colonists >= 12) antiScale = 0.5f;

            float roll = Rand.Value;
            // Both thresholds shrink with antiScale, the joining one faster. With 0 colonists
            // scaling: 35% a fan joins, 20% a hater raid, 45% nothing. At 12 to 19: 17.5% join,
            // 23.75% raid (0.175 to 0.4125). At 20 or more: 8.75% join, 25.625% raid (0.0875 to
            // 0.34375).
            float trueThreshold = 0.35f * (1f - antiScale);
            float antiThreshold = 0.55f * (1f - antiScale * 0.5f);

            if (roll < trueThreshold)
            {
                // Of the joins, 40% use the true-fan worker and 60% the stalker-fan worker; both
                // borrow the wanderer-join incident def so the workers have a def to read.
                bool escaped = Rand.Chance(0.4f);
                var parms = new IncidentParms { target = map, faction = Faction.OfPlayer };
                if (escaped)
                {
                    var incident = new IncidentWorker_TrueFanJoin { def = IncidentDefOf.WandererJoin };
                    incident.TryExecute(parms);
                }
                else
                {
                    var incident = new IncidentWorker_ForceStalkerFanJoin { def = IncidentDefOf.WandererJoin };
                    incident.TryExecute(parms);
                }
            }
            else if (roll < antiThreshold)
            {
                // The hater raid is sized at half the threat points the storyteller would use
                // right now, and reuses the stock enemy raid def.
                var parms = new IncidentParms { target = map, points = StorytellerUtility.DefaultThreatPointsNow(map) * 0.5f };
                var incident = new IncidentWorker_HaterRaid { def = DefDatabase<IncidentDef>.GetNamed("RaidEnemy") };
                incident.TryExecute(parms);
                // Raid mood effects are applied whether or not TryExecute actually spawned the
                // raid, since its result is not checked.
                StreamThoughtHelper.OnHaterRaid();
            }
        }

        /// <summary>
        /// 礼物事件 — 最高好感观众送礼并赏银
        /// </summary>
        private static void TryTriggerGiftEvent()
        {
            if (LiveChatGameComponent.Instance == null) return;
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return;

            // The highest-ranked viewer by the pool's own measure gains 10 favor even when there
            // is no current map and no silver is dropped.
            var topViewer = pool.GetTopViewer();
            if (topViewer == null) return;

            topViewer.AddFavor(10);

            string giftMessage = Rand.Element("金币雨", "道具箱", "神秘礼盒");

            // 礼物即时赏银（按财富缩放）
            var giftMap = Find.CurrentMap;
            if (giftMap != null)
            {
                // Silver scales with colony wealth above 50000: a map worth 150000 gives a
                // multiplier of 3, so a base roll of 100 becomes 300 silver, while any map below
                // 50000 keeps the multiplier at 1.
                float multiplier = Mathf.Max(1f, giftMap.wealthWatcher.WealthTotal / 50000f);
                int giftSilver = Mathf.RoundToInt(Rand.RangeInclusive(50, 200) * multiplier);
                giftSilver = Mathf.Max(20, giftSilver);
                SafeDropHelper.SafeDropSilver(giftMap, giftSilver);

                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统",
                    $"[礼物] {topViewer.name}{topViewer.GetRankLabel()} 给主播送来了{giftMessage}！收获{giftSilver}银币",
                    new Color(1f, 0.85f, 0.2f),
                    category: "Event"
                ));
            }
        }

        /// <summary>
        /// 特殊观众发言 — 常驻观众发起互动
        /// </summary>
        private static void TryTriggerSpecialViewerEvent()
        {
            if (LiveChatGameComponent.Instance == null) return;
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return;

            // Only regular viewers take part; with none the event ends without a chat line or
            // favor change.
            var regularViewers = pool.GetRegularViewers();
            if (regularViewers.Count == 0) return;

            var chosen = regularViewers.RandomElement();

            string[] supportMessages = {
                $"{chosen.name}{chosen.GetRankLabel()} 发起了全屏滑稽，大家都笑了！",
                $"{chosen.name}{chosen.GetRankLabel()} 在弹幕里发起了成语接龙",
                $"{chosen.name}{chosen.GetRankLabel()} 分享了自己的殖民地故事",
                $"弹幕里开始讨论{chosen.name}的帅气操作"
            };

            string[] negativeMessages = {
                $"{chosen.name} 对主播的操作提出了质疑...",
                $"有人质疑{chosen.name}是托儿",
                $"{chosen.name} 和其他观众吵起来了",
            };

            // A viewer with 50 or more favor always gets a supportive line; anyone else gets one
            // 70% of the time and a negative one otherwise.
            bool isPositive = chosen.favor >= 50 || Rand.Chance(0.7f);
            string message = isPositive
                ? supportMessages.RandomElement()
                : negativeMessages.RandomElement();

            LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                 "系统",
                 "[公告] " + message,
                 isPositive ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.6f, 0.4f),
                 category: "Event"
             ));

            // Supportive lines add 5 favor and negative ones remove 3, so repeated events tend to
            // push a viewer toward the always-positive 50 mark.
            chosen.AddFavor(isPositive ? 5 : -3);
        }

        // ==================== 反派事件 ====================

        /// <summary>
        /// 观众举报直播间 — 热度-0.15，该观众好感-10
        /// </summary>
        public static void TriggerViewerReport()
        {
            if (LiveChatGameComponent.Instance == null) return;
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return;

            var viewers = pool.GetRegularViewers();
            if (viewers.Count == 0)
            {
                Messages.Message("没有观众可以举报", RimWorld.MessageTypeDefOf.RejectInput);
                return;
            }

            var victim = viewers.RandomElement();
            string[] reports = {
                "内容质量太差",
                "主播疑似挂机",
                "虚假宣传",
                "诱导消费",
                "直播事故"
            };
            string report = reports.RandomElement();

            // 举报后掉热度
            LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                "系统",
                $"[举报] {victim.name}{victim.GetRankLabel()} 举报了直播间！理由：{report}",
                new Color(1f, 0.4f, 0.4f),
                category: "Event"
            ));
            // Heat drops by 0.15 only when the audience simulator exists; the chat line and favor
            // loss still happen without it.
            LiveChatGameComponent.Instance?.audienceSimulator?.ModifyHeat(-0.15f);
            // The reporter itself loses 10 favor, so the same regular becomes less friendly in
            // later events.
            victim.AddFavor(-10);

            // 模拟观众回应
            for (int i = 0; i < 3; i++)
            {
                string response = Rand.Element(
                    "举报有用吗？",
                    "主播要凉了",
                    "活该",
                    "这也太惨了",
                    "快解释一下啊"
                );
                // Reactions come from freshly generated names rather than pool viewers, so they
                // change no favor.
                string reactor = UsernameGenerator.GenerateUsername(out _);
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    reactor,
                    response,
                    new Color(0.7f, 0.7f, 0.7f)
                ));
            }

            Messages.Message($"观众举报事件触发：{report}", MessageTypeDefOf.NegativeEvent);
        }

        /// <summary>
        /// 粉丝脱粉退货 — 某粉丝宣布脱粉，地图上的银币被带走
        /// </summary>
        public static void TriggerFanDesertion()
        {
            if (LiveChatGameComponent.Instance == null) return;
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return;

            // The comparison uses the enum's integer order, so every rank declared after Fan also
            // qualifies.
            var highRankViewers = pool.GetRegularViewers().Where(v => v.rank >= ViewerRank.Fan).ToList();
            if (highRankViewers.Count == 0)
            {
                Messages.Message("没有高等级观众可以脱粉", RimWorld.MessageTypeDefOf.RejectInput);
                return;
            }

            var fan = highRankViewers.RandomElement();
            string[] reasons = {
                "主播太菜了",
                "失望攒够了",
                "直播间变味了",
                "找到新欢了",
                "主播太敷衍"
            };
            string reason = reasons.RandomElement();

            // 宣布脱粉
            LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                "系统",
                $"[脱粉] {fan.name}{fan.GetRankLabel()} 宣布脱粉！理由：{reason}",
                new Color(1f, 0.3f, 0.3f),
                category: "Event"
            ));

            // 带走银币（从地面真的扣除）
            var map = Find.CurrentMap;
            if (map != null)
            {
                // Silver is only taken when a map edge entry cell can be found; otherwise the fan
                // still leaves but nothing is removed.
                RCellFinder.TryFindRandomPawnEntryCell(out IntVec3 cell, map, CellFinder.EdgeRoadChance_Friendly);
                if (cell.IsValid)
                {
                    // Higher ranks take more: 10 to 30 silver times the rank's integer value plus
                    // one, so a roll of 20 with a rank valued 2 takes 60.
                    int recallSilver = Rand.RangeInclusive(10, 30) * ((int)fan.rank + 1);
                    var silverThings = map.listerThings.ThingsOfDef(ThingDefOf.Silver);
                    int removed = 0;
                    // Stacks are visited in random order and each gives up at most what is still
                    // owed; with 60 owed and stacks of 25 and 80, the first gives 25 and the
                    // second 35, then the loop stops.
                    foreach (var t in silverThings.InRandomOrder())
                    {
                        if (removed >= recallSilver) break;
                        int split = Math.Min(t.stackCount, recallSilver - removed);
                        t.SplitOff(split).Destroy(DestroyMode.Vanish);
                        removed += split;
                    }
                    // With no silver on the map nothing is removed and the refund line is skipped.
                    if (removed > 0)
                    {
                        LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                            "系统",
                            $"[退货] {fan.name} 退货带走了 {removed} 银币！",
                            new Color(1f, 0.5f, 0.3f),
                            category: "Event"
                        ));
                    }
                }
            }

            // 脱粉后移除该观众，防止后续事件继续选中
            pool.RemoveUserCustomViewer(fan);

            // Reactions are generated after removal, so none of the reactor names can be the
            // departed fan.
            for (int i = 0; i < 3; i++)
            {
                string response = Rand.Element(
                    "拜拜了" + fan.name,
                    "观众又少了一个",
                    "心疼主播",
                    "脱粉大潮来了？",
                    "挽留失败"
                );
                string reactor = UsernameGenerator.GenerateUsername(out _);
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    reactor,
                    response,
                    new Color(0.6f, 0.6f, 0.6f)
                ));
            }

            Messages.Message($"粉丝脱粉事件触发：{fan.name}", MessageTypeDefOf.NegativeEvent);
        }

        /// <summary>
        /// 反派粉丝骚扰 — 6 种策略随机尝试，全部失败时使用兜底事件
        /// </summary>
        public static void TriggerAntiFanDisrupt()
        {
            if (LiveChatGameComponent.Instance == null) return;
            var map = Find.CurrentMap;
            if (map == null) return;

            var strategies = new List<Func<Map, string>>
            {
                TryStartFire,
                TrySpreadPollution,
                TrySpoilFood,
                TryShortCircuit,       // 设备短路
                TryAgitateAnimal,      // 激怒动物发狂
                TryBreakTerrain,       // 破坏地面
            };
            // Shuffling gives every strategy the same chance to go first instead of always
            // preferring the earliest entries.
            strategies.Shuffle();

            string result = null;
            foreach (var strategy in strategies)
            {
                // The first non-null result wins and ends the loop, so exactly one strategy takes
                // effect per event.
                result = strategy(map);
                if (result != null) break;
            }

            // 即使所有具体策略都失败也要显示反面消息
            if (result == null)
                result = TryGenericNuisance(map);

            LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                 "系统",
                 "[破坏] " + result,
                 new Color(1f, 0.3f, 0.4f),
                 category: "Event"
             ));

            // 模拟观众愤怒评论
            // 每次事件生成 3 条愤怒评论
            for (int i = 0; i < 3; i++)
            {
                string anger = Rand.Element(
                    "报警了！",
                    "谁干的？！",
                    "保护主播设施！",
                    "黑粉太过分了",
                    "要求加强安保"
                );
                string reactor = UsernameGenerator.GenerateUsername(out _);
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    reactor,
                    anger,
                    new Color(0.8f, 0.6f, 0.6f)
                ));
            }

            // The same text goes both to chat and to the top-bar message.
            Messages.Message(result, MessageTypeDefOf.NegativeEvent);
        }

        /// <summary>
        /// 破坏策略：远程纵火 — 在地图某处随机起火
        /// </summary>
        private static string TryStartFire(Map map)
        {
            var flammableCells = map.AllCells.Where(c =>
                c.Standable(map) && !c.Fogged(map) &&
                FireUtility.ChanceToStartFireIn(c, map) > 0.1f)
                .ToList();

            if (flammableCells.Count == 0) return null;

            var cell = flammableCells.RandomElement();
            if (!FireUtility.TryStartFireIn(cell, map, Rand.Range(0.3f, 0.8f)))
                return null;

            string[] messages = new[] {
                "黑粉丝远程点火了！某处起火了！",
                "黑粉故意纵火！快灭火！",
                "疑似黑粉投放了燃烧物！"
            };
            return messages.RandomElement();
        }

        /// <summary>
        /// 破坏策略：污染投放 — 在地图某区域扩散污染
        /// </summary>
        private static string TrySpreadPollution(Map map)
        {
            if (!ModsConfig.BiotechActive) return null;

            // 找到已被污染的格子，在其上增强污染
            var polluted = map.AllCells.Where(c => c.IsPolluted(map)).ToList();
            if (polluted.Count > 0)
            {
                PollutionUtility.GrowPollutionAt(polluted.RandomElement(), map, Rand.RangeInclusive(3, 8));
            }
            else
            {
                // 在空地创建污染
                var freeCells = map.AllCells.Where(c => c.CanPollute(map)).ToList();
                if (freeCells.Count == 0) return null;

                var cell = freeCells.RandomElement();
                // The starting cell is marked first so the growth call that follows has a polluted
                // origin to spread from.
                map.pollutionGrid.SetPolluted(cell, true, false);
                PollutionUtility.GrowPollutionAt(cell, map, Rand.RangeInclusive(2, 5));
            }

            string[] messages = new[] {
                "黑粉投放了污染源！附近区域被污染了！",
                "检测到不明污染扩散！疑似黑粉所为",
                "黑粉丝偷倒了废料！"
            };
            return messages.RandomElement();
        }

        /// <summary>
        /// 破坏策略：食物变质 — 一批食物被破坏
        /// </summary>
        private static string TrySpoilFood(Map map)
        {
            var food = map.listerThings.ThingsInGroup(ThingRequestGroup.FoodSource)
                .Where(t => t.GetInnerIfMinified() == t && t.Spawned && t.Faction == Faction.OfPlayer)
                .ToList();

            if (food.Count == 0) return null;

            // 坏掉随机一批食物
            var targetFood = food.RandomElement();
            // Destroys between 1 and a tenth of the stack, at least 1: a stack of 75 loses 1 to 7,
            // and a stack of 5 always loses 1.
            int destroy = Math.Min(targetFood.stackCount,
                Rand.RangeInclusive(1, Math.Max(1, targetFood.stackCount / 10)));
            // When the count covers the whole stack the thing itself is destroyed instead of
            // splitting off all of it.
            if (destroy >= targetFood.stackCount)
                targetFood.Destroy(DestroyMode.Vanish);
            else
                targetFood.SplitOff(destroy).Destroy(DestroyMode.Vanish);

            string[] messages = new[] {
                $"黑粉在食物里下了手脚！{destroy}份{targetFood.LabelNoCount}被破坏了",
                $"疑似黑粉投毒！{destroy}份{targetFood.LabelNoCount}变质了",
                $"黑粉混入了殖民地！{destroy}份{targetFood.LabelNoCount}被污染无法食用"
            };
            return messages.RandomElement();
        }

        /// <summary>
        /// 破坏策略：远程短路 — 对用电设备造成 5-15% 最大 HP 的随机损伤
        /// </summary>
        private static string TryShortCircuit(Map map)
        {
            // 找到带有 CompPowerTrader 的殖民地建筑
            var targets = map.listerBuildings.allBuildingsColonist.Where(b =>
                b.def.building != null &&
                b.def.comps != null &&
                b.def.comps.Any(c => c.compClass == typeof(CompPowerTrader)) &&
                b.HitPoints > 0).ToList();

            if (targets.Count == 0) return null;

            var target = targets.RandomElement();
            // A 200 HP building hit with 0.1 takes 20 damage; the Max keeps tiny buildings from
            // taking 0.
            int damageAmount = Math.Max(1, (int)(target.MaxHitPoints * Rand.Range(0.05f, 0.15f)));

            // Messages are built before damage is applied, so the label is read while the building
            // still exists.
            string[] messages = new[]
            {
                $"黑粉远程入侵了系统！{target.Label}发生短路！",
                $"疑似黑粉对{target.Label}做了手脚，设备受损",
                $"不明信号干扰！{target.Label}出现故障"
            };

            target.TakeDamage(new DamageInfo(DamageDefOf.Deterioration, damageAmount));
            return messages.RandomElement();
        }

        /// <summary>
        /// 破坏策略：激怒动物 — 让野生动物发狂（Manhunter）
        /// </summary>
        private static string TryAgitateAnimal(Map map)
        {
            var animals = map.mapPawns.AllPawnsSpawned
                .Where(p => p.RaceProps.Animal && p.Faction != Faction.OfPlayer && !p.Downed && !p.Dead)
                .ToList();
            if (animals.Count == 0) return null;

            Pawn agitated = animals.RandomElement();
            var colonists = map.mapPawns.FreeColonistsSpawned.Where(c => !c.Downed).ToList();
            if (colonists.Count == 0) return null;

            // 让动物发狂
            agitated.mindState.mentalStateHandler.TryStartMentalState(
                MentalStateDefOf.Manhunter);

            string[] messages = new[]
            {
                $"黑粉激怒了附近的{agitated.LabelShort ?? agitated.KindLabel}！它开始攻击人类了！",
                $"不明人士惹怒了{agitated.LabelShort ?? agitated.KindLabel}！动物暴走了！",
                $"黑粉刺激了{agitated.LabelShort ?? agitated.KindLabel}，它陷入狂暴状态！"
            };
            return messages.RandomElement();
        }

        /// <summary>
        /// 破坏策略：破坏地面 — 在殖民者附近把地形变为烧毁状态
        /// </summary>
        private static string TryBreakTerrain(Map map)
        {
            var colonists = map.mapPawns.FreeColonistsSpawned.Select(c => c.Position).ToList();
            if (colonists.Count == 0) return null;

            var center = colonists.RandomElement();
            // Radius 1 to 3 including the center cell; each eligible cell turns with a 40% chance,
            // so the reported count varies even for the same area.
            int radius = Rand.RangeInclusive(1, 3);

            var terrain = map.terrainGrid.TerrainAt(center);
            if (terrain == null || terrain.burnedDef == null) return null;

            int changed = 0;
            foreach (var c in GenRadial.RadialCellsAround(center, radius, true))
            {
                // Cells near the map edge can fall outside the map and are skipped before the
                // terrain grid is read.
                if (!c.InBounds(map)) continue;
                var t = map.terrainGrid.TerrainAt(c);
                if (t != null && t.burnedDef != null && Rand.Chance(0.4f))
                {
                    map.terrainGrid.SetTerrain(c, t.burnedDef);
                    changed++;
                }
            }

            // Returning null when every roll failed lets the caller move on to the next strategy.
            if (changed == 0) return null;

            string[] messages = new[]
            {
                $"黑粉丝对殖民地面貌进行了破坏！{changed}处地面受损",
                $"不明人员破坏了{changed}处地面",
                $"黑粉搞了破坏！{changed}处地面变得坑坑洼洼"
            };
            return messages.RandomElement();
        }

        /// <summary>
        /// 兜底反派事件
        /// </summary>
        private static string TryGenericNuisance(Map map)
        {
            string[] fallback = {
                "黑粉在直播间恶意刷屏！热度下降了",
                "黑粉散布了关于主播的谣言！",
                "黑粉组织了集体差评！直播声誉受损",
                "发现可疑人员在殖民地附近徘徊"
            };
            string result = fallback.RandomElement();
            var chatComponent = LiveChatGameComponent.Instance;
            if (chatComponent == null) return result;
            var simulator = chatComponent.audienceSimulator;
            if (simulator == null) return result;
            simulator.ModifyHeat(-0.1f);
            return result;
        }

        /// <summary>
        /// 开始弹幕抽奖
        /// </summary>
        public static void StartLottery(ThingDef prizeDef, int itemCount, int durationSeconds = 30)
        {
            if (lotteryActive)
            {
                Messages.Message("LanviTro_LotteryAlreadyActive".Translate(), MessageTypeDefOf.RejectInput);
                return;
            }

            lotteryActive = true;
            lotteryItem = prizeDef?.label ?? "神秘礼物";
            lotteryItemDef = prizeDef;
            lotteryItemCount = itemCount;
            // Entries from any earlier lottery that was never drawn are dropped here.
            lotteryParticipants.Clear();
            nextLotteryEndTick = Find.TickManager.TicksGame + durationSeconds * 60;

            if (LiveChatGameComponent.Instance != null)
            {
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                     "系统",
                     $"[抽奖] 弹幕抽奖开始！奖品: {lotteryItem} x{itemCount}，发送弹幕参与！{durationSeconds}秒后开奖",
                     new Color(1f, 0.8f, 0.2f),
                     category: "Event"
                 ));

                // Chat spam mode runs for the same number of seconds as the lottery, giving the
                // stream viewers who can enter.
                LiveChatGameComponent.Instance?.TriggerSpamMode(durationSeconds);
            }

            Messages.Message(
                "LanviTro_LotteryStarted".Translate(lotteryItem, itemCount),
                MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Adds a name once per lottery; repeat entries and entries while no lottery is open are
        /// ignored, so each name has one equal chance.
        /// </summary>
        public static void ParticipateLottery(string viewerName)
        {
            if (!lotteryActive) return;
            if (!lotteryParticipants.Contains(viewerName))
                lotteryParticipants.Add(viewerName);
        }

        /// <summary>
        /// Closes the lottery before anything else, so an early return still leaves no lottery open
        /// and Tick stops calling this.
        /// </summary>
        private static void CompleteLottery()
        {
            if (!lotteryActive) return;
            lotteryActive = false;

            if (LiveChatGameComponent.Instance == null) return;

            if (lotteryParticipants.Count == 0)
            {
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                     "系统",
                     "开奖失败...没有人参与抽奖",
                     new Color(0.6f, 0.6f, 0.6f),
                     category: "Event"
                 ));
                return;
            }

            var map = Find.CurrentMap;
            // Winners are drawn without replacement until lotteryItemCount is reached or entries
            // run out: with 5 entries and a count of 3, three different names win; with 2 entries
            // only 2 win.
            for (int i = 0; i < lotteryItemCount && lotteryParticipants.Count > 0; i++)
            {
                int idx = Rand.RangeInclusive(0, lotteryParticipants.Count - 1);
                string winner = lotteryParticipants[idx];
                lotteryParticipants.RemoveAt(idx);

                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统",
                    $"[中奖] 恭喜 {winner} 中奖！获得 {lotteryItem}！",
                    new Color(1f, 0.85f, 0.2f),
                    category: "Event"
                ));

                // 中奖观众获得好感
                var pool = ViewerPoolWorldComponent.Instance;
                if (pool != null)
                {
                    var winnerViewer = pool.GetViewerByName(winner);
                    // Names not found in the pool, such as generated chat names, still win a prize
                    // but gain no favor.
                    winnerViewer?.AddFavor(20);
                }

                // 在地图上投放奖品
                if (map != null)
                    DeliverLotteryItem(map, lotteryItemDef);
            }

            // Clears the names that did not win, leaving the list empty for the next lottery.
            lotteryParticipants.Clear();
        }

        /// <summary>
        /// 投放抽奖奖品 — 优先并入已有堆叠，否则投放新物品
        /// </summary>
        private static void DeliverLotteryItem(Map map, ThingDef prizeDef)
        {
            // 如果 prizeDef 为空，从廉价物品中随机选择
            var def = prizeDef;
            if (def == null)
            {
                // With no prize def, picks any item def valued under 200 that is not a weapon,
                // falling back to silver when the database has none.
                var cheapItems = DefDatabase<ThingDef>.AllDefs
                    .Where(d => d.category == ThingCategory.Item && d.BaseMarketValue < 200f && !d.IsWeapon)
                    .ToList();
                def = cheapItems.Count > 0 ? cheapItems.RandomElement() : ThingDefOf.Silver;
            }

            var existingStacks = map.listerThings.AllThings
                .Where(t => t.def == def && t.Spawned && t.stackCount > 0 && t.stackCount < def.stackLimit)
                .ToList();
            if (existingStacks.Count > 0)
            {
                var stack = existingStacks.RandomElement();
                // Raising the count by one stays within the stack limit because only stacks below
                // the limit were kept.
                stack.stackCount += 1;
            }
            else
            {
                var prizeThing = ThingMaker.MakeThing(def);
                prizeThing.stackCount = 1;
                // 使用 SafeDropHelper 投放，避免坐标越界
                SafeDropHelper.SafeDropThing(map, prizeThing);
            }
        }

        /// <summary>
        /// Lets other code, such as the chat, check whether entries are being accepted.
        /// </summary>
        public static bool IsLotteryActive => lotteryActive;

        public static int LotteryRemainingSeconds
        {
            get
            {
                if (!lotteryActive) return 0;
                // Remaining ticks are divided by 60 and rounded down, so 1799 ticks left shows as
                // 29 seconds; the Max keeps the value at 0 once the end tick passes before the
                // draw runs.
                return Math.Max(0, (nextLotteryEndTick - Find.TickManager.TicksGame) / 60);
            }
        }
    }
}
