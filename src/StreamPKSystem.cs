/*
 * Runs timed duels between the colony and a simulated rival streamer from another faction. Each
 * duel gives both sides the same task, built by PKTask. The player's count rises only through the
 * Notify_ methods, while Tick advances the rival's count at random. Tick also starts duels when
 * none is active and ends one on completion or timeout. All duel state lives in static fields
 * shared by every method, so only one duel exists at a time, and ExposeData saves that state and
 * resolves a duel that expired while the game was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using RimWorld;

namespace LanviTro
{
    /// <summary>
    /// One side's goal in a duel: reach requiredCount of targetDef before the task's own deadline,
    /// measured from the tick it was created. The parameterless constructor exists for loading; the
    /// other stamps the current tick.
    /// </summary>
    public class PKTask : IExposable
    {
        public PKTaskType taskType;
        public ThingDef targetDef;
        public int requiredCount;
        public int currentCount;
        /// <summary>
        /// Game tick at construction; together with durationTicks it gives the task's own deadline,
        /// which Tick does not consult when deciding a timeout.
        /// </summary>
        public int startTick;
        public int durationTicks;
        public bool completed;
        public bool failed;
        /// <summary>
        /// Saved and loaded, but no code here sets it, so it stays null unless set elsewhere.
        /// </summary>
        public string researchDefName;

        public PKTask() { }

        public PKTask(PKTaskType type, ThingDef target, int required, int durationHours)
        {
            taskType = type;
            targetDef = target;
            requiredCount = required;
            currentCount = 0;
            startTick = Find.TickManager.TicksGame;
            durationTicks = durationHours * GenDate.TicksPerHour;
            completed = false;
            failed = false;
        }

        /// <summary>
        /// Fraction done rather than a raw count, so tasks with different targets compare fairly;
        /// for example, 4 of 10 gives 0.4.
        /// </summary>
        public float Progress => (float)currentCount / requiredCount;
        public float TimeProgress => (float)(Find.TickManager.TicksGame - startTick) / durationTicks;
        public bool IsExpired => Find.TickManager.TicksGame > startTick + durationTicks;

        /// <summary>
        /// Clamped at zero so it never goes negative after the deadline; RemainingHours truncates,
        /// so 4999 ticks left reads as 1 hour.
        /// </summary>
        public int RemainingTicks => Math.Max(0, startTick + durationTicks - Find.TickManager.TicksGame);
        public int RemainingHours => RemainingTicks / GenDate.TicksPerHour;

        public void ExposeData()
        {
            // The defaults apply when a field is absent from the save; requiredCount defaults to 1
            // rather than 0.
            Scribe_Values.Look(ref taskType, "taskType", PKTaskType.GrowCrops);
            Scribe_Defs.Look(ref targetDef, "targetDef");
            Scribe_Values.Look(ref requiredCount, "requiredCount", 1);
            Scribe_Values.Look(ref currentCount, "currentCount", 0);
            Scribe_Values.Look(ref startTick, "startTick", 0);
            Scribe_Values.Look(ref durationTicks, "durationTicks", 0);
            Scribe_Values.Look(ref completed, "completed", false);
            Scribe_Values.Look(ref failed, "failed", false);

            Scribe_Values.Look(ref researchDefName, "researchDefName");
        }

        /// <summary>
        /// Builds the chat and letter text for the task. A missing targetDef falls back to a
        /// generic noun, and quality notes are appended only for crafting and cooking.
        /// </summary>
        public string GetTaskDescription()
        {
            switch (taskType)
            {
                case PKTaskType.GrowCrops:
                    return $"种植 {targetDef?.label ?? "作物"} x{requiredCount}";
                case PKTaskType.CraftItem:
                    return $"制作 {targetDef?.label ?? "物品"} x{requiredCount} (品质>=良好)";
                case PKTaskType.MineOre:
                    return $"开采 {targetDef?.label ?? "矿石"} x{requiredCount}";
                case PKTaskType.CookMeals:
                    return $"烹饪 {targetDef?.label ?? "食物"} x{requiredCount} (品质>=良好)";
                default:
                    return "未知任务";
            }
        }
    }

    /// <summary>
    /// Holds the single active duel plus the auto-trigger schedule. The constants set the hourly
    /// check spacing and the thresholds a colony must pass before a duel can start on its own.
    /// </summary>
    public static class StreamPKSystem
    {
        private static bool pkActive = false;
        private static PKTask playerTask;
        private static PKTask opponentTask;
        private static Faction opponentFaction;
        private static string opponentName;
        private static int pkStartTick;
        private static int pkDurationTicks;
        /// <summary>
        /// Zeroed at each duel start and saved, but nothing shown here increments these counters.
        /// </summary>
        private static int killCountThisPK = 0;
        private static int tameCountThisPK = 0;
        /// <summary>
        /// Tick of the next auto-trigger check; 0 means not yet scheduled, which TryAutoTriggerPK
        /// treats as a signal to wait one full day first.
        /// </summary>
        private static int nextPKCheckTick;
        private const int PKCheckIntervalTicks = 2500;
        private const int PKMinAudience = 20;
        private const float PKMinHeatNormalized = 0.3f;
        private const int PKMinColonyWealth = 5000;
        private const float PKAutoChance = 0.08f;

        public static bool IsPKActive => pkActive;
        public static PKTask PlayerTask => playerTask;
        public static PKTask OpponentTask => opponentTask;
        public static Faction OpponentFaction => opponentFaction;
        public static string OpponentName => opponentName;
        /// <summary>
        /// Whole hours left; for example, 70000 ticks left gives 28 hours, while RemainingDays
        /// gives 1.
        /// </summary>
        public static int RemainingHours => pkActive ? Math.Max(0, (pkStartTick + pkDurationTicks - Find.TickManager.TicksGame) / GenDate.TicksPerHour) : 0;
        public static int RemainingDays => pkActive ? Math.Max(0, (pkStartTick + pkDurationTicks - Find.TickManager.TicksGame) / GenDate.TicksPerDay) : 0;

        /// <summary>
        /// Clears the duel itself, but keeps pkStartTick, pkDurationTicks and nextPKCheckTick, so
        /// the auto-trigger schedule carries on after a duel ends.
        /// </summary>
        public static void Reset()
        {
            pkActive = false;
            playerTask = null;
            opponentTask = null;
            opponentFaction = null;
            opponentName = null;
            killCountThisPK = 0;
            tameCountThisPK = 0;
        }

        /// <summary>
        /// Evaluated on every inactive Tick, but the gates below run only once per check interval.
        /// </summary>
        private static void TryAutoTriggerPK()
        {
            // On first use, the first real check is pushed one day ahead.
            if (nextPKCheckTick <= 0)
                nextPKCheckTick = Find.TickManager.TicksGame + GenDate.TicksPerDay;
            if (Find.TickManager.TicksGame < nextPKCheckTick) return;
            // Rescheduled before any condition is tested, so a failed condition costs a full
            // hour's wait rather than being retried on the next tick.
            nextPKCheckTick = Find.TickManager.TicksGame + PKCheckIntervalTicks;

            var component = LiveChatGameComponent.Instance;
            if (component == null) return;
            var sim = component.audienceSimulator;
            if (sim == null) return;
            if (sim.currentAudience < PKMinAudience) return;
            if (sim.HeatNormalized < PKMinHeatNormalized) return;

            var map = Find.CurrentMap;
            if (map == null) return;
            if (map.wealthWatcher.WealthTotal < PKMinColonyWealth) return;

            // Only visible, humanlike factions currently neutral to the player can be drawn as
            // opponents.
            var availableFactions = Find.FactionManager.AllFactions
                .Where(f => f != Faction.OfPlayer && !f.def.hidden && f.def.humanlikeFaction && f.PlayerRelationKind == FactionRelationKind.Neutral)
                .ToList();
            if (availableFactions.Count == 0) return;

            // Even when all gates pass, a duel starts on only 8% of hourly checks.
            if (!Rand.Chance(PKAutoChance)) return;

            // Duel length is 1 or 2 days. StartPK cannot bail out here, since pkActive is false
            // and the map was checked above, so opponentName is set by the time the message below
            // uses it.
            StartPK(availableFactions.RandomElement(), Rand.RangeInclusive(1, 2));

            if (LiveChatGameComponent.Instance != null)
            {
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统", $"[PK] 观众热情高涨！{opponentName}的主播发来了PK挑战！",
                    new Color(1f, 0.5f, 0.2f), false, false, null, "Event"
                ));
            }
        }

        /// <summary>
        /// Sets up a duel against the given faction. A second duel is refused while one runs, and
        /// nothing happens without a current map.
        /// </summary>
        public static void StartPK(Faction faction, int durationDays = 1)
        {
            if (pkActive) return;

            var map = Find.CurrentMap;
            if (map == null) return;

            opponentFaction = faction;
            opponentName = faction.Name ?? "敌对主播";
            pkStartTick = Find.TickManager.TicksGame;
            // The duel deadline is counted in whole days and is independent of the
            // 24 to 48 hour durations stored in the tasks.
            pkDurationTicks = durationDays * GenDate.TicksPerDay;
            killCountThisPK = 0;
            tameCountThisPK = 0;

            var taskType = PickFeasibleTaskType(map);
            // The generated task is used only as a template. Its tick count is turned back into
            // hours so both sides get fresh PKTask instances sharing the same target, count and
            // start tick.
            var task = GenerateTaskForType(taskType, map);
            playerTask = new PKTask(taskType, task.targetDef, task.requiredCount, task.durationTicks / GenDate.TicksPerHour);
            opponentTask = new PKTask(taskType, task.targetDef, task.requiredCount, task.durationTicks / GenDate.TicksPerHour);
            opponentTask.currentCount = 0;

            pkActive = true;

            if (LiveChatGameComponent.Instance != null)
            {
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统", $"[PK] 主播PK开始！与{opponentName}进行直播对决！任务: {playerTask.GetTaskDescription()} (限时{durationDays}天)",
                    new Color(1f, 0.5f, 0.2f), false, false, null, "Event"
                ));
                LiveChatGameComponent.Instance.TriggerSpamMode(2f);
            }

            Find.LetterStack.ReceiveLetter(
                "LanviTro_PKTitle".Translate(),
                "LanviTro_PKDesc".Translate(opponentName, playerTask.GetTaskDescription(), durationDays),
                LetterDefOf.NeutralEvent
            );
        }

        /// <summary>
        /// Offers only the task types the map currently supports, each with equal weight; CraftItem
        /// stays as the choice when none qualifies.
        /// </summary>
        private static PKTaskType PickFeasibleTaskType(Map map)
        {
            var feasible = new List<PKTaskType>();

            var growableCrops = GetColonyGrowableCrops(map);
            if (growableCrops.Count > 0) feasible.Add(PKTaskType.GrowCrops);

            var craftableItems = GetColonyCraftableItems(map);
            if (craftableItems.Count > 0) feasible.Add(PKTaskType.CraftItem);

            var ores = GetVisibleOres(map);
            if (ores.Count > 0) feasible.Add(PKTaskType.MineOre);

            var mealRecipes = GetColonyMealRecipes(map);
            if (mealRecipes.Count > 0) feasible.Add(PKTaskType.CookMeals);

            if (feasible.Count == 0) feasible.Add(PKTaskType.CraftItem);
            return feasible.RandomElement();
        }

        /// <summary>
        /// Takes no account of the map: every sowable plant def with a harvest product is a
        /// candidate.
        /// </summary>
        private static List<ThingDef> GetColonyGrowableCrops(Map map)
        {
            var crops = new List<ThingDef>();
            var seen = new HashSet<ThingDef>();
            foreach (var def in DefDatabase<ThingDef>.AllDefs)
            {
                if (def.plant != null && def.plant.Sowable &&
                    def.plant.harvestedThingDef != null && seen.Add(def))
                {
                    crops.Add(def);
                }
            }
            return crops;
        }

        /// <summary>
        /// Collects products of recipes on colonist buildings, excluding weapons and medicine and
        /// keeping market values strictly between 0 and 500. The seen set stops a product offered
        /// by several buildings from appearing twice.
        /// </summary>
        private static List<ThingDef> GetColonyCraftableItems(Map map)
        {
            var items = new List<ThingDef>();
            var seen = new HashSet<ThingDef>();
            foreach (var building in map.listerBuildings.allBuildingsColonist)
            {
                var recipes = building.def.AllRecipes;
                if (recipes == null) continue;
                foreach (var recipe in recipes)
                {
                    if (recipe.products == null) continue;
                    foreach (var product in recipe.products)
                    {
                        var td = product.thingDef;
                        if (td != null && !td.IsWeapon && !td.IsMedicine &&
                            td.BaseMarketValue > 0f && td.BaseMarketValue < 500f && seen.Add(td))
                        {
                            items.Add(td);
                        }
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Scans every thing on the map for unfogged mineable buildings.
        /// </summary>
        private static List<ThingDef> GetVisibleOres(Map map)
        {
            var ores = new List<ThingDef>();
            var seen = new HashSet<ThingDef>();
            foreach (var thing in map.listerThings.AllThings)
            {
                // Deduplication is keyed on the building def, not the yielded resource, so two
                // rock defs yielding the same resource add it twice and double its pick weight.
                if (thing is Building building && building.def.mineable &&
                    !building.Position.Fogged(map) && seen.Add(building.def))
                {
                    // Prefers the resource the rock drops; a mineable with no mineableThing is
                    // listed as itself.
                    var mineableThing = building.def.building?.mineableThing;
                    if (mineableThing != null)
                        ores.Add(mineableThing);
                    else
                        ores.Add(building.def);
                }
            }
            return ores;
        }

        /// <summary>
        /// Only buildings flagged as meal sources count, and only products that give nutrition are
        /// kept.
        /// </summary>
        private static List<ThingDef> GetColonyMealRecipes(Map map)
        {
            var meals = new List<ThingDef>();
            var seen = new HashSet<ThingDef>();
            foreach (var building in map.listerBuildings.allBuildingsColonist)
            {
                if (building.def.building?.isMealSource != true) continue;
                var recipes = building.def.AllRecipes;
                if (recipes == null) continue;
                foreach (var recipe in recipes)
                {
                    if (recipe.products == null) continue;
                    foreach (var product in recipe.products)
                    {
                        var td = product.thingDef;
                        if (td != null && td.IsNutritionGivingIngestible && seen.Add(td))
                        {
                            meals.Add(td);
                        }
                    }
                }
            }
            return meals;
        }

        /// <summary>
        /// Picks a target and a required count for the chosen type: crops and meals need 5 to 15,
        /// crafting 3 to 8, and mining 50 to 150. Each case falls back to a fixed def if its list
        /// comes back empty, and the lists are rebuilt here rather than reused from
        /// PickFeasibleTaskType.
        /// </summary>
        private static PKTask GenerateTaskForType(PKTaskType randomType, Map map)
        {
            var hours = Rand.RangeInclusive(24, 48);

            switch (randomType)
            {
                case PKTaskType.GrowCrops:
                    var growables = GetColonyGrowableCrops(map);
                    var crop = growables.Count > 0 ? growables.RandomElement() : ThingDefOf.RawPotatoes;
                    return new PKTask(randomType, crop, Rand.RangeInclusive(5, 15), hours);

                case PKTaskType.CraftItem:
                    var craftables = GetColonyCraftableItems(map);
                    var item = craftables.Count > 0 ? craftables.RandomElement() : ThingDefOf.Steel;
                    return new PKTask(randomType, item, Rand.RangeInclusive(3, 8), hours);

                case PKTaskType.MineOre:
                    var ores = GetVisibleOres(map);
                    var ore = ores.Count > 0 ? ores.RandomElement() : ThingDefOf.Steel;
                    return new PKTask(randomType, ore, Rand.RangeInclusive(50, 150), hours);

                case PKTaskType.CookMeals:
                    var meals = GetColonyMealRecipes(map);
                    var meal = meals.Count > 0 ? meals.RandomElement() : ThingDefOf.MealSimple;
                    return new PKTask(randomType, meal, Rand.RangeInclusive(5, 15), hours);

                default:
                    var fallback = GetColonyCraftableItems(map);
                    var def = fallback.Count > 0 ? fallback.RandomElement() : ThingDefOf.Steel;
                    return new PKTask(PKTaskType.CraftItem, def, Rand.RangeInclusive(3, 8), hours);
            }
        }

        /// <summary>
        /// Processes the player first and the rival second. A player win calls Reset, which nulls
        /// opponentTask, so the rival block is skipped on that same call.
        /// </summary>
        public static void Tick()
        {
            if (!pkActive)
            {
                TryAutoTriggerPK();
                return;
            }

            if (playerTask != null && !playerTask.completed && !playerTask.failed)
            {
                UpdatePlayerTaskProgress();
                if (playerTask.currentCount >= playerTask.requiredCount)
                {
                    playerTask.completed = true;
                    OnPKComplete(true);
                }
            }

            if (opponentTask != null && !opponentTask.completed && !opponentTask.failed)
            {
                // Per call the rival advances with probability between 0.5% and 1%, averaging
                // 0.75%; a 150-unit mining goal therefore takes about 20000 calls on average.
                float opponentChance = 0.5f + Rand.Range(0f, 0.5f);
                if (Rand.Chance(opponentChance * 0.01f))
                {
                    opponentTask.currentCount++;
                    if (opponentTask.currentCount >= opponentTask.requiredCount)
                    {
                        opponentTask.completed = true;
                        OnPKComplete(false);
                    }
                }
            }

            // Uses the duel's day-based deadline, not PKTask.IsExpired, and times out only while
            // neither side is marked completed or failed and the duel was not just resolved above.
            if (pkActive && pkStartTick + pkDurationTicks < Find.TickManager.TicksGame)
            {
                bool playerCompleted = playerTask?.completed ?? false, playerFailed = playerTask?.failed ?? false;
                bool opponentCompleted = opponentTask?.completed ?? false, opponentFailed = opponentTask?.failed ?? false;
                if (!playerCompleted && !playerFailed && !opponentCompleted && !opponentFailed)
                    OnPKTimeout();
            }
        }

        /// <summary>
        /// Returns without changing anything; the player's currentCount rises only through the
        /// Notify_ methods below.
        /// </summary>
        private static void UpdatePlayerTaskProgress()
        {
            if (playerTask == null || Find.CurrentMap == null) return;
        }

        /// <summary>
        /// Adds the reported count only during a crafting duel. A null targetDef accepts any def,
        /// otherwise the def must match exactly; the completion check itself waits for the next
        /// Tick.
        /// </summary>
        public static void Notify_CraftItem(ThingDef def, int count)
        {
            if (!pkActive || playerTask?.taskType != PKTaskType.CraftItem) return;
            if (playerTask.targetDef == def || playerTask.targetDef == null)
            {
                playerTask.currentCount += count;
            }
        }

        public static void Notify_CookMeal(ThingDef def, int count)
        {
            if (!pkActive || playerTask?.taskType != PKTaskType.CookMeals) return;
            if (playerTask.targetDef == def || playerTask.targetDef == null)
            {
                playerTask.currentCount += count;
            }
        }

        /// <summary>
        /// The target is a plant def, so a harvest counts if either the plant itself or its
        /// harvested product is reported.
        /// </summary>
        public static void Notify_HarvestCrop(ThingDef def, int count)
        {
            if (!pkActive || playerTask?.taskType != PKTaskType.GrowCrops) return;
            if (playerTask.targetDef == def || playerTask.targetDef?.plant?.harvestedThingDef == def ||
                playerTask.targetDef == null)
            {
                playerTask.currentCount += count;
            }
        }

        public static void Notify_MineOre(ThingDef def, int count)
        {
            if (!pkActive || playerTask?.taskType != PKTaskType.MineOre) return;
            if (playerTask.targetDef == def || playerTask.targetDef == null)
            {
                playerTask.currentCount += count;
            }
        }

        /// <summary>
        /// Pays out for either result: heat rises by 0.2 on a win and falls by 0.1 on a loss.
        /// Goodwill and silver are positive in both cases, and the duel state is cleared at the
        /// end.
        /// </summary>
        private static void OnPKComplete(bool playerWon)
        {
            pkActive = false;

            float heatDelta = playerWon ? 0.2f : -0.1f;
            LiveChatGameComponent.Instance?.audienceSimulator?.AddHeat(heatDelta);

            int goodwillReward = playerWon ? Rand.RangeInclusive(5, 15) : Rand.RangeInclusive(1, 5);
            // A loss gives 20 to 50 silver, against 100 to 300 for a win.
            int silverReward = playerWon ? Rand.RangeInclusive(100, 300) : Rand.RangeInclusive(20, 50);

            if (opponentFaction != null && opponentFaction != Faction.OfPlayer)
            {
                opponentFaction.TryAffectGoodwillWith(Faction.OfPlayer, goodwillReward, true, true, null);
            }

            if (Find.CurrentMap != null && silverReward > 0)
            {
                SafeDropHelper.SafeDropSilver(Find.CurrentMap, silverReward);
            }

            string resultText = playerWon
                ? $"[胜利] 主播PK胜利！击败了{opponentName}！奖励{silverReward}银，热度+30%！"
                : $"[失败] 主播PK失败...{opponentName}赢得了比赛。获得安慰奖{silverReward}银。";

            if (playerWon)
                StreamThoughtHelper.OnPKWon();
            else
                StreamThoughtHelper.OnPKLost();

            LiveChatGameComponent.Instance?.audienceSimulator?.OnMajorEvent();

            LiveChatGameComponent.Instance?.AddMessage(new ChatMessage(
                "系统", resultText,
                playerWon ? new Color(0.3f, 1f, 0.3f) : new Color(1f, 0.6f, 0.4f),
                false, false, null, "Event"
            ));

            Find.LetterStack.ReceiveLetter(
                playerWon ? "LanviTro_PKWinTitle".Translate() : "LanviTro_PKLoseTitle".Translate(),
                playerWon
                    ? "LanviTro_PKWinDesc".Translate(opponentName, silverReward)
                    : "LanviTro_PKLoseDesc".Translate(opponentName, silverReward),
                playerWon ? LetterDefOf.PositiveEvent : LetterDefOf.NegativeEvent
            );

            if (playerWon)
            {
                LiveChatGameComponent.Instance?.TriggerSpamMode(8f);
            }

            // Reset runs last because the messages and letters above still read opponentName.
            Reset();
        }

        /// <summary>
        /// Compares progress fractions rather than counts, and a tie goes to the player; for
        /// example, 4/10 against 40/100 is a player win.
        /// </summary>
        private static void OnPKTimeout()
        {
            pkActive = false;

            bool playerWon = (playerTask?.Progress ?? 0) >= (opponentTask?.Progress ?? 0);
            OnPKComplete(playerWon);
        }

        /// <summary>
        /// Called for both saving and loading. After loading, it repairs or clears a duel that
        /// cannot continue.
        /// </summary>
        public static void ExposeData()
        {
            Scribe_Values.Look(ref pkActive, "pkActive", false);
            Scribe_Deep.Look(ref playerTask, "playerTask");
            Scribe_Deep.Look(ref opponentTask, "opponentTask");
            Scribe_References.Look(ref opponentFaction, "opponentFaction");
            Scribe_Values.Look(ref opponentName, "opponentName");
            Scribe_Values.Look(ref pkStartTick, "pkStartTick", 0);
            Scribe_Values.Look(ref pkDurationTicks, "pkDurationTicks", 0);
            Scribe_Values.Look(ref killCountThisPK, "killCountThisPK", 0);
            Scribe_Values.Look(ref tameCountThisPK, "tameCountThisPK", 0);
            Scribe_Values.Look(ref nextPKCheckTick, "nextPKCheckTick", 0);

            // Runs only in PostLoadInit, so deep-loaded tasks and resolved faction references
            // already exist.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && pkActive)
            {
                // A duel saved without both tasks cannot be compared, so it is dropped.
                if (playerTask == null || opponentTask == null)
                {
                    Log.Warning("[LanviTro] PK data incomplete on load, resetting PK.");
                    Reset();
                }
                else if (opponentFaction == null)
                {
                    // A missing faction, for example one removed from the game, leaves the duel
                    // running and only ensures a display name exists.
                    opponentName = opponentName ?? "unknown";
                }

                // pkActive is checked again because the Reset above may have cleared it. The
                // expired duel is resolved with the timeout rule, and a failure during resolution
                // falls back to a plain Reset.
                if (pkActive && pkStartTick + pkDurationTicks < Find.TickManager.TicksGame)
                {
                    Log.Message("[LanviTro] PK expired during save, resolving now.");
                    try { OnPKComplete((playerTask?.Progress ?? 0) >= (opponentTask?.Progress ?? 0)); }
                    catch { Reset(); }
                }
            }
        }

        /// <summary>
        /// Unlike the auto-trigger, this accepts any visible humanlike faction regardless of
        /// relation, and always runs a 2-day duel.
        /// </summary>
        public static void Debug_StartPK()
        {
            var factions = Find.FactionManager.AllFactions
                .Where(f => f != Faction.OfPlayer && !f.def.hidden && f.def.humanlikeFaction)
                .ToList();

            if (factions.Count == 0)
            {
                Messages.Message("No valid factions for PK", MessageTypeDefOf.RejectInput, true);
                return;
            }

            StartPK(factions.RandomElement(), 2);
        }
    }
}
