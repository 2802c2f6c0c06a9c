/*
 * Developer-mode debug actions, grouped under a "LanviTro" category, that fire the mod's systems
 * directly for testing. Each action first reads the live objects it needs: the current map, the
 * viewer pool, the chat component, the sales manager, or the PK and interaction systems. If one is
 * missing it returns early or shows a rejection message; otherwise it calls into that system and
 * usually posts an on-screen message. The fan and raid actions build an incident worker by hand,
 * give it a stock incident def and execute it on the current map. TriggerOnCallEvent is public and
 * is the one member here without a debug attribute.
 */
using System.Linq;
using UnityEngine;
using LudeonTK;
using RimWorld;
using Verse;

namespace LanviTro
{
    public static class DevActions
    {
        /// <summary>
        /// Refuses when there is no map, or when the pool's stats text contains "No viewers", which
        /// is this action's only check for an empty pool. Otherwise it runs the stalker-fan worker
        /// with the wanderer-join def on the current map for the player faction.
        /// </summary>
        [DebugAction("LanviTro", "触发私生饭事件 (Trigger Stalker Fan Event)", actionType = DebugActionType.Action)]
        public static void TriggerStalkerFanEvent()
        {
            var map = Find.CurrentMap;
            if (map == null)
            {
                Messages.Message("No map available", MessageTypeDefOf.RejectInput);
                return;
            }

            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null || pool.GetViewerStats().Contains("No viewers"))
            {
                Messages.Message("No viewer pool available", MessageTypeDefOf.RejectInput);
                return;
            }

            // Trigger stalker fan event (use WandererJoin as base)
            var parms = new IncidentParms
            {
                target = map,
                faction = Faction.OfPlayer
            };

            // The worker is created directly rather than through its def, so the def is assigned
            // by hand; what actually happens is decided in the worker's own code.
            var worker = new IncidentWorker_StalkerFanJoin
            {
                def = IncidentDefOf.WandererJoin
            };
            worker.TryExecute(parms);
        }

        /// <summary>
        /// Same setup as the stalker event, but with the true-fan worker and no viewer-pool check.
        /// </summary>
        [DebugAction("LanviTro", "触发铁粉事件 (Trigger True Fan Event)", actionType = DebugActionType.Action)]
        public static void TriggerTrueFanEvent()
        {
            var map = Find.CurrentMap;
            if (map == null)
            {
                Messages.Message("No map available", MessageTypeDefOf.RejectInput);
                return;
            }

            var parms = new IncidentParms
            {
                target = map,
                faction = Faction.OfPlayer
            };

            var worker = new IncidentWorker_TrueFanJoin
            {
                def = IncidentDefOf.WandererJoin
            };
            worker.TryExecute(parms);
        }

        /// <summary>
        /// Uses the forcing variant of the stalker worker and, unlike the first action, skips the
        /// viewer-pool check.
        /// </summary>
        [DebugAction("LanviTro", "强制私生饭事件 (Force Stalker Fan Event)", actionType = DebugActionType.Action)]
        public static void ForceStalkerFanEvent()
        {
            var map = Find.CurrentMap;
            if (map == null)
            {
                Messages.Message("No map available", MessageTypeDefOf.RejectInput);
                return;
            }

            var parms = new IncidentParms
            {
                target = map,
                faction = Faction.OfPlayer
            };

            var worker = new IncidentWorker_ForceStalkerFanJoin
            {
                def = IncidentDefOf.WandererJoin
            };
            worker.TryExecute(parms);
        }

        /// <summary>
        /// Sizes the raid with the storyteller's default threat points for the current map and uses
        /// the RaidEnemy def, looked up by name.
        /// </summary>
        [DebugAction("LanviTro", "触发黑粉袭击 (Trigger Hater Raid)", actionType = DebugActionType.Action)]
        public static void TriggerHaterRaidEvent()
        {
            var map = Find.CurrentMap;
            if (map == null)
            {
                Messages.Message("没有可用地图", MessageTypeDefOf.RejectInput);
                return;
            }

            var parms = new IncidentParms
            {
                target = map,
                points = StorytellerUtility.DefaultThreatPointsNow(map)
            };

            var worker = new IncidentWorker_HaterRaid
            {
                def = DefDatabase<IncidentDef>.GetNamed("RaidEnemy")
            };
            worker.TryExecute(parms);
        }

        /// <summary>
        /// Plays a single gift effect with a fixed gift name and viewer name.
        /// </summary>
        [DebugAction("LanviTro", "测试礼物特效 (Test Gift Effect)", actionType = DebugActionType.Action)]
        public static void TestGiftEffect()
        {
            GiftEffectRenderer.TriggerGiftEffect("火箭", "测试观众");
            Messages.Message("礼物特效已触发！查看屏幕中央", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Falls back to a fixed placeholder name when there is no pool or the pool returns no
        /// viewer. A null viewer is still passed on, and only the favor step is skipped.
        /// </summary>
        [DebugAction("LanviTro", "Test On-Call", actionType = DebugActionType.Action)]
        public static void TestOnCallMessage()
        {
            var pool = ViewerPoolWorldComponent.Instance;
            string viewerName = "On-call Viewer";
            ViewerIdentity viewer = null;
            if (pool != null)
            {
                viewer = pool.PickViewer();
                if (viewer != null)
                    viewerName = viewer.name;
            }
            TriggerOnCallEvent(viewerName, viewer);
        }

        /// <summary>
        /// Does nothing without the chat component. Otherwise it posts the call-in line, adds 0.10
        /// heat and starts five seconds of spam mode. It then drops silver on the current map if
        /// there is one, gives the viewer 10 favor, and adds four cheering replies from generated
        /// names.
        /// </summary>
        public static void TriggerOnCallEvent(string viewerName, ViewerIdentity viewer)
        {
            if (LiveChatGameComponent.Instance == null)
                return;

            LiveChatGameComponent.Instance.AddMessage(new ChatMessage(viewerName, "[MIC] Hello streamer! I'm your loyal viewer, on-call!", new Color(0.4f, 0.8f, 1f), false, false, null, null, true, null));

            LiveChatGameComponent.Instance.audienceSimulator?.AddHeat(0.10f);
            LiveChatGameComponent.Instance?.TriggerSpamMode(5f);

            Map map = Find.CurrentMap;
            if (map != null)
            {
                // Both bounds are inclusive, so the gift is anywhere from 30 to 100 silver.
                int giftSilver = Rand.RangeInclusive(30, 100);
                SafeDropHelper.SafeDropSilver(map, giftSilver, default(IntVec3));
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage("System", string.Format("[ON-CALL] {0} connected! Gift: {1} silver, Heat +20%", viewerName, giftSilver), new Color(0.3f, 0.8f, 1f), false, false, null, "Event"));
            }

            if (viewer != null)
            {
                viewer.AddFavor(10);
            }

            for (int i = 0; i < 4; i++)
            {
                // Each reply is drawn independently, so the same line can repeat.
                string replyText = Rand.Element<string>("Wow on-call!", "So cool!", "Can I go next?", "Hello!!", "Great voice!");
                string replyViewerName = UsernameGenerator.GenerateUsername(out Color _);
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(replyViewerName, replyText, new Color(0.6f, 0.75f, 0.9f), false, false, null, null));
            }
        }

        /// <summary>
        /// Starts a poll from one of five fixed scenarios; the completion callback shows the winner
        /// as an on-screen message.
        /// </summary>
        [DebugAction("LanviTro", "Test Vote System", actionType = DebugActionType.Action)]
        public static void TestVoteSystem()
        {
            var pool = ViewerPoolWorldComponent.Instance;
            var scenarios = new[]
            {
                ("What should the streamer do next?", new[] { "Build base", "Hunt", "Research", "Trade" }),
                ("Tonight's stream theme?", new[] { "Survival", "Building", "Combat", "Farming" }),
                ("Who is the most popular colonist?", new[] { "The leader", "The cook", "The doctor", "The fighter" }),
                ("Should we attack the nearby camp?", new[] { "Attack!", "Negotiate", "Wait", "Flee" }),
                ("What should we cook?", new[] { "Fine meal", "Simple meal", "Packaged meal", "Beer" }),
            };
            var chosen = scenarios.RandomElement();
            var opts = new System.Collections.Generic.List<string>(chosen.Item2);
            ChatVoteSystem.Instance.StartVote(chosen.Item1, opts, delegate (string result)
            {
                Messages.Message("Vote complete! Winner: " + result, MessageTypeDefOf.PositiveEvent);
            });
            // These votes come on top of the ones StartVote already seeds. This adds up to ten
            // more from the regular viewers, or eight without a pool, so a full pool casts 18
            // votes before anyone types.
            int voteCount = pool != null ? Mathf.Min(pool.GetRegularViewers().Count, 10) : 8;
            for (int i = 0; i < voteCount; i++)
            {
                ViewerIdentity viewer = pool != null ? pool.PickViewer() : null;
                if (viewer == null || viewer.name == null)
                {
                    UsernameGenerator.GenerateUsername(out _);
                }
                // This works because StartVote has just made the poll active; each vote goes to a
                // random option.
                ChatVoteSystem.Instance.CastViewerVote(opts.RandomElement());
            }
            Messages.Message("Vote started! Enter A/B/C/D in chat to vote.", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Only runs when the chat component exists, and empties its message list directly.
        /// </summary>
        [DebugAction("LanviTro", "清空弹幕 (Clear Messages)", actionType = DebugActionType.Action)]
        public static void ClearAllMessages()
        {
            if (LiveChatGameComponent.Instance != null)
            {
                LiveChatGameComponent.Instance.messages.Clear();
                Messages.Message("弹幕已清空", MessageTypeDefOf.NeutralEvent);
            }
        }

        [DebugAction("LanviTro", "重置热度0% (Reset Heat)", actionType = DebugActionType.Action)]
        public static void ResetHeat()
        {
            // Both the chat component and its audience simulator must exist, or nothing changes
            // and no message appears.
            if (LiveChatGameComponent.Instance?.audienceSimulator != null)
            {
                LiveChatGameComponent.Instance.audienceSimulator.heatScore = 0f;
                Messages.Message("热度已重置为0%", MessageTypeDefOf.NeutralEvent);
            }
        }

        /// <summary>
        /// Needs the audience simulator; only its heat score field is changed.
        /// </summary>
        [DebugAction("LanviTro", "热度拉满100% (Max Heat)", actionType = DebugActionType.Action)]
        public static void MaxHeat()
        {
            var simulator = LiveChatGameComponent.Instance?.audienceSimulator;
            if (simulator != null)
            {
                simulator.heatScore = 5f;
                Messages.Message("热度已设为100%", MessageTypeDefOf.PositiveEvent);
            }
        }

        /// <summary>
        /// Posts twenty chat lines, each with a generated name, a random canned phrase, and the
        /// color the generator returned for that name.
        /// </summary>
        [DebugAction("LanviTro", "添加20条测试弹幕 (Add Test Messages)", actionType = DebugActionType.Action)]
        public static void AddTestMessages()
        {
            if (LiveChatGameComponent.Instance == null) return;

            for (int i = 0; i < 20; i++)
            {
                string viewerName = UsernameGenerator.GenerateUsername(out var color);
                string message = Rand.Element<string>("主播好！", "666666", "这波操作6", "支持主播", "来看看", "哈哈哈哈", "厉害了", "主播加油");

                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(viewerName, message, color));
            }

            Messages.Message("已添加20条测试弹幕", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Fires all five gift effects one after another within the same call.
        /// </summary>
        [DebugAction("LanviTro", "测试所有礼物特效 (Test All Gifts)", actionType = DebugActionType.Action)]
        public static void TestAllGiftEffects()
        {
            string[] gifts = { "小电视", "大拇指", "爱心飞机", "火箭", "嘉年华" };

            foreach (var gift in gifts)
            {
                GiftEffectRenderer.TriggerGiftEffect(gift, "测试观众");
            }

            Messages.Message("已触发所有礼物特效", MessageTypeDefOf.PositiveEvent);
        }

        [DebugAction("LanviTro", "触发弹幕狂欢 (Trigger Spam)", actionType = DebugActionType.Action)]
        public static void TriggerSpamMode()
        {
            LiveChatGameComponent.Instance?.TriggerSpamMode(10f);
            Messages.Message("弹幕狂欢已触发，持续10秒", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Needs an active sale with at least one item, then sells a random item to a generated
        /// viewer name. The result of TrySellItem is not checked, and no message is shown here.
        /// </summary>
        [DebugAction("LanviTro", "测试带货购买 (Test Sales)", actionType = DebugActionType.Action)]
        public static void TestSalesPurchase()
        {
            var sales = LivestreamSalesManager.Instance;
            if (sales == null || !sales.isSelling || sales.salesItems.Count == 0)
            {
                Messages.Message("没有开启带货或没有商品", MessageTypeDefOf.RejectInput);
                return;
            }

            // Force a purchase
            var randomItem = sales.salesItems.RandomElement();
            string viewerName = UsernameGenerator.GenerateUsername(out var _);
            sales.TrySellItem(randomItem, viewerName);
        }

        /// <summary>
        /// Passes 1 to Subscribe. The confirmation message appears whether or not the sales manager
        /// exists.
        /// </summary>
        [DebugAction("LanviTro", "添加月度会员 (Add Monthly Sub)", actionType = DebugActionType.Action)]
        public static void AddMonthlySubscription()
        {
            LivestreamSalesManager.Instance?.Subscribe(1);
            Messages.Message("已添加月度会员(运费2银)", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Passes 2 to Subscribe; like the monthly action, it shows its message whether or not the
        /// call ran.
        /// </summary>
        [DebugAction("LanviTro", "添加年度会员 (Add Yearly Sub)", actionType = DebugActionType.Action)]
        public static void AddYearlySubscription()
        {
            LivestreamSalesManager.Instance?.Subscribe(2);
            Messages.Message("已添加年度会员(运费1银)", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Adds ten custom viewers. Each gets a generated name, a catchphrase from five labels, an
        /// empty third argument, and a frequency from enum values 0 to 3 inclusive.
        /// </summary>
        [DebugAction("LanviTro", "生成10个自定义观众 (Spawn Viewers)", actionType = DebugActionType.Action)]
        public static void SpawnCustomViewers()
        {
            string[] names = { "热情粉丝", "冷嘲热讽", "技术党", "颜控", "吃货" };
            for (int i = 0; i < 10; i++)
            {
                string randomName = UsernameGenerator.GenerateUsername(out var _);
                string catchphrase = names.RandomElement();
                ViewerFrequency freq = (ViewerFrequency)Rand.RangeInclusive(0, 3);
                CustomViewerManager.AddViewer(randomName, catchphrase, "", freq);
            }
            Messages.Message("已生成10个自定义观众", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Resets the interaction system, then uses reflection to set its private static
        /// nextEventTick to the current game tick. If that field is not found, the null-conditional
        /// call skips the write without any error.
        /// </summary>
        [DebugAction("LanviTro", "Trigger Random Stream Event", actionType = DebugActionType.Action)]
        public static void TriggerRandomStreamEvent()
        {
            StreamInteractionSystem.Reset();
            typeof(StreamInteractionSystem).GetField("nextEventTick", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?
                .SetValue(null, Find.TickManager.TicksGame);
            // This list only fills the message text; which event actually runs is decided inside
            // StreamInteractionSystem.
            var debugTypes = new[]
            {
                "True Fan Join",
                "Gift Event",
                "Special Viewer Event",
                "Viewer Report",
                "Fan Desertion",
                "Anti-Fan Disrupt"
            };
            Messages.Message("Random stream event triggered! Possible: " + string.Join(", ", debugTypes), MessageTypeDefOf.PositiveEvent);
        }

        [DebugAction("LanviTro", "开始测试抽奖 (Start Lottery)", actionType = DebugActionType.Action)]
        public static void StartTestLottery()
        {
            // Picks a random item def worth under 200 silver, or silver itself when no def
            // matches.
            var prize = DefDatabase<ThingDef>.AllDefs.Where(d => d.category == ThingCategory.Item && d.BaseMarketValue < 200).RandomElementWithFallback(ThingDefOf.Silver);
            StreamInteractionSystem.StartLottery(prize, 3, 15);
            Messages.Message("抽奖已开始(15秒)", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Gives the top viewer 30 favor and 100 tips, then reports the rank label as read after
        /// those changes.
        /// </summary>
        [DebugAction("LanviTro", "提升顶级观众 (Promote Viewer)", actionType = DebugActionType.Action)]
        public static void PromoteTopViewer()
        {
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return;
            var top = pool.GetTopViewer();
            if (top != null)
            {
                top.AddFavor(30);
                top.AddTip(100);
                Messages.Message("已提升 " + top.name + " 为 " + top.GetRankLabel(), MessageTypeDefOf.PositiveEvent);
            }
        }

        [DebugAction("LanviTro", "输出观众统计到日志 (Print Stats)", actionType = DebugActionType.Action)]
        public static void PrintViewerStats()
        {
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null)
            {
                Log.Message("[LanviTro] No viewer pool");
                return;
            }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== LanviTro Viewer Stats ===");
            sb.AppendLine($"Total viewers: {pool.GetRegularViewers().Count}");
            // Indexed directly by the four ranks listed below.
            var dist = pool.GetRankDistribution();
            sb.AppendLine($"Normal: {dist[ViewerRank.Normal]}");
            sb.AppendLine($"Captains: {dist[ViewerRank.Captain]}");
            sb.AppendLine($"Commanders: {dist[ViewerRank.Commander]}");
            sb.AppendLine($"Governors: {dist[ViewerRank.Governor]}");
            sb.AppendLine("\nTop 10 viewers:");
            // Sorts by rank first and message count second, as long as counts stay under 1000.
            // With rank values 1 and 0, a rank-1 viewer with 50 messages scores 1050 and beats a
            // rank-0 viewer with 999 messages.
            foreach (var v in pool.GetRegularViewers().OrderByDescending(v => (int)v.rank * 1000 + v.messageCount).Take(10))
            {
                sb.AppendLine($"  {v.GetRankIcon()}{v.name}: {v.messageCount} msgs, favor={v.favor}, tips={v.totalTips}");
            }
            Log.Message($"[LanviTro] {sb}");
            Messages.Message("LanviTro: Viewer stats printed to log", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Gives 10 favor to each regular viewer and reports how many were changed.
        /// </summary>
        [DebugAction("LanviTro", "所有观众好感+10 (Add Favor)", actionType = DebugActionType.Action)]
        public static void AddFavorToAllViewers()
        {
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return;
            int count = 0;
            var viewers = pool.GetRegularViewers();
            foreach (var v in viewers)
            {
                v.AddFavor(10);
                count++;
            }
            Messages.Message("已为" + count + "个观众增加+10好感", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Starts a duel through the PK system's debug entry point.
        /// </summary>
        [DebugAction("LanviTro", "开始主播PK (Start PK)", actionType = DebugActionType.Action)]
        public static void StartStreamerPK()
        {
            StreamPKSystem.Debug_StartPK();
            Messages.Message("PK已开始", MessageTypeDefOf.PositiveEvent);
        }

        /// <summary>
        /// Adds half the required count to the player's task, capped at the requirement. For 7 of
        /// 10, 10 / 2 = 5 is added and min(12, 10) leaves 10, shown as 100%. Because the division
        /// is integer, a requirement of 1 adds nothing.
        /// </summary>
        [DebugAction("LanviTro", "PK进度+50% (Boost PK)", actionType = DebugActionType.Action)]
        public static void BoostPKProgress()
        {
            if (!StreamPKSystem.IsPKActive)
            {
                Messages.Message("No active PK", MessageTypeDefOf.RejectInput);
                return;
            }
            var task = StreamPKSystem.PlayerTask;
            if (task != null)
            {
                int addCount = task.requiredCount / 2;
                task.currentCount = System.Math.Min(task.currentCount + addCount, task.requiredCount);
                int pct = Mathf.RoundToInt((float)task.currentCount / task.requiredCount * 100);
                Messages.Message($"PK progress: {task.currentCount}/{task.requiredCount} ({pct}%)", MessageTypeDefOf.PositiveEvent);
            }
        }

        /// <summary>
        /// Cancels by resetting the whole PK system, and only while a duel is active.
        /// </summary>
        [DebugAction("LanviTro", "取消当前PK (Cancel PK)", actionType = DebugActionType.Action)]
        public static void CancelActivePK()
        {
            if (!StreamPKSystem.IsPKActive)
            {
                Messages.Message("没有进行中的PK", MessageTypeDefOf.RejectInput);
                return;
            }
            StreamPKSystem.Reset();
            Messages.Message("PK已取消", MessageTypeDefOf.NeutralEvent);
        }

        /// <summary>
        /// Calls the interaction system's report trigger directly, with no checks made here.
        /// </summary>
        [DebugAction("LanviTro", "触发观众举报 (Trigger Report)", actionType = DebugActionType.Action)]
        public static void TriggerViewerReportDebug()
        {
            StreamInteractionSystem.TriggerViewerReport();
        }

        /// <summary>
        /// Triggers a fan desertion directly, with no checks made here.
        /// </summary>
        [DebugAction("LanviTro", "触发粉丝脱粉 (Trigger Desertion)", actionType = DebugActionType.Action)]
        public static void TriggerFanDesertionDebug()
        {
            StreamInteractionSystem.TriggerFanDesertion();
        }

        /// <summary>
        /// Triggers an anti-fan disruption directly, with no checks made here.
        /// </summary>
        [DebugAction("LanviTro", "触发黑粉破坏 (Trigger Disrupt)", actionType = DebugActionType.Action)]
        public static void TriggerAntiFanDisruptDebug()
        {
            StreamInteractionSystem.TriggerAntiFanDisrupt();
        }
    }
}
