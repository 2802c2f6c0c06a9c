/*
 * Keeps a saved per-world pool of audience identities and decides who speaks for each chat
 * message. PickViewer is the entry point. It first lets the pool drift toward a heat-based size.
 * It may then return a one-off faction fan or passer-by that never joins the pool; otherwise it
 * draws an off-cooldown member by weight or grows the pool up to the heat cap. Every creation and
 * removal path shares the pool list and usedNames, so a name is reserved when made and freed only
 * where a removal calls usedNames.Remove. FinalizeInit adds preset viewers and tops the pool up
 * after each load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using UnityEngine;

namespace LanviTro
{
    public class ViewerPoolWorldComponent : WorldComponent
    {
        private List<ViewerIdentity> regularViewers = new List<ViewerIdentity>();
        /// <summary>
        /// Every name handed out so far. Transient and faction viewers also reserve names here, and
        /// nothing releases those, so their names stay taken for the rest of the save.
        /// </summary>
        private HashSet<string> usedNames = new HashSet<string>();
        // Phinix 在线玩家名缓存
        private List<string> phinixPlayerNames = new List<string>();
        private int lastPhinixRefreshTick = 0;
        private const int PhinixRefreshInterval = 15000;
        private int totalMessagesGenerated = 0;
        private int lastPoolAdjustTick = 0;
        /// <summary>
        /// Counts generated regulars added by fill, growth and heat. It never drops when viewers
        /// leave and ignores preset and custom viewers.
        /// </summary>
        private int totalFollowers = 0;

        /// <summary>
        /// When set, SyncStockViewers adds every preset whose nickname is free without the
        /// spawnChance roll; RemoveForceSpawnedStockViewers re-rolls them to thin them out.
        /// </summary>
        public static bool DebugForceStockViewers = false;

        /// <summary>
        /// Pool floor: FillViewerPool tops up to six, and heat-driven shrinking only runs while the
        /// pool holds more than six.
        /// </summary>
        private const int BaseMinViewers = 6;
        private const int BaseMaxViewers = 12;
        private const int MaxViewersAtPeakHeat = 18;
        private const int PoolAdjustInterval = 2500;

        public static ViewerPoolWorldComponent Instance { get; private set; }

        public ViewerPoolWorldComponent(World world) : base(world)
        {
            Instance = this;
        }

        public override void FinalizeInit(bool fromLoad)
        {
            base.FinalizeInit(fromLoad);
            Instance = this;

            FanPawnGenerator.RebuildRaceCache();
            // Presets are added before the top-up so that they count toward the six-viewer floor
            // and fewer generated regulars are made.
            SyncStockViewers();

            if (regularViewers.Count < BaseMinViewers)
            {
                FillViewerPool();
            }
        }

        /// <summary>
        /// Adds each StockViewerDef not already in the pool, at most one entry per def.
        /// FinalizeInit calls this on every load, so a preset that lost its spawnChance roll gets a
        /// fresh roll each time, while one already present is kept. A def is also skipped when its
        /// nickname is already reserved, so a generated viewer with that name blocks the preset.
        /// </summary>
        public void SyncStockViewers()
        {
            var existingStockNames = new HashSet<string>();
            foreach (var v in regularViewers)
            {
                if (v.isStockCharacter && !string.IsNullOrEmpty(v.stockDefName))
                {
                    existingStockNames.Add(v.stockDefName);
                }
            }

            foreach (var stockDef in DefDatabase<StockViewerDef>.AllDefs)
            {
                if (existingStockNames.Contains(stockDef.defName)) continue;
                if (usedNames.Contains(stockDef.nickname)) continue;

                if (DebugForceStockViewers || Rand.Chance(stockDef.spawnChance))
                {
                    // Timestamps are backdated. The last message is 1000 to 9999 ticks ago, so the
                    // preset is likely already off cooldown. The first sighting is 60000 to 599999
                    // ticks ago, one to ten in-game days, so the preset looks like a long-time
                    // regular.
                    var identity = new ViewerIdentity
                    {
                        name = stockDef.nickname,
                        shortId = stockDef.GetShortId(),
                        personality = stockDef.personality,
                        viewerType = stockDef.viewerType ?? "",
                        description = stockDef.description ?? "",
                        frequency = stockDef.frequency,
                        lastMessageTick = Find.TickManager.TicksGame - Rand.Range(1000, 10000),
                        messageCount = Rand.Range(1, 20),
                        isTransient = false,
                        isStockCharacter = true,
                        isUserCustom = false,
                        stockDefName = stockDef.defName,
                        firstSeenTick = Find.TickManager.TicksGame - Rand.Range(60000, 600000),
                        rank = ViewerRank.Normal,
                        favor = Rand.Range(40, 70),
                    };
                    regularViewers.Add(identity);
                    usedNames.Add(stockDef.nickname);
                }
            }
        }

        /// <summary>
        /// Re-rolls spawnChance for each stock viewer in the pool and drops those that fail,
        /// releasing their names. A preset with spawnChance 0.3 survives a call with probability
        /// 0.3, however it arrived. Stock viewers whose def no longer exists are kept.
        /// </summary>
        public void RemoveForceSpawnedStockViewers()
        {
            var toRemove = new List<ViewerIdentity>();
            foreach (var v in regularViewers)
            {
                if (v.isStockCharacter && !string.IsNullOrEmpty(v.stockDefName))
                {
                    var def = DefDatabase<StockViewerDef>.GetNamedSilentFail(v.stockDefName);
                    if (def != null && !Rand.Chance(def.spawnChance))
                    {
                        toRemove.Add(v);
                    }
                }
            }
            foreach (var v in toRemove)
            {
                regularViewers.Remove(v);
                usedNames.Remove(v.name);
            }
            if (toRemove.Count > 0)
                Log.Message($"[LanviTro] Removed {toRemove.Count} force-spawned stock viewers");
        }

        /// <summary>
        /// Branch order sets the odds. With chat integration on, 25% of calls try a faction fan
        /// first. Of the rest, 15% get a passer-by, and 65% of what remains draw from the pool. The
        /// remainder adds a new regular if the pool is under the heat cap, or else draws from the
        /// pool too. forceTransient set to true skips the faction and passer-by branches.
        /// </summary>
        public ViewerIdentity PickViewer(bool forceTransient = false, bool excludeStockAndCustom = false)
        {
            totalMessagesGenerated++;
            AdjustPoolSizeForHeat();

            if (!forceTransient && LanviTroSettings.RimChatIntegrationEnabled && Rand.Chance(0.25f))
            {
                var factionViewer = TryCreateFactionFanViewer();
                if (factionViewer != null) return factionViewer;
            }

            if (!forceTransient)
            {
                if (Rand.Chance(0.15f))
                {
                    return CreateTransientViewer();
                }
            }

            if (regularViewers.Count > 0 && Rand.Chance(0.65f))
            {
                return PickWeightedViewer(excludeStockAndCustom);
            }

            int maxViewers = GetCurrentMaxViewers();
            if (regularViewers.Count < maxViewers)
            {
                var newViewer = CreateNewRegularViewer();
                regularViewers.Add(newViewer);
                totalFollowers++;
                return newViewer;
            }

            return PickWeightedViewer(excludeStockAndCustom);
        }

        /// <summary>
        /// Roulette draw over pool members whose frequency cooldown has passed, each weighted by
        /// GetWeight. Example: eligible weights 3, 1 and 2 give a total of 6 and a roll from 0 to
        /// 5. A roll of 3 misses the first bucket (3 &lt; 3 fails) and lands in the second (3 &lt;
        /// 4). The chosen viewer gets AddMessage before it is returned.
        /// </summary>
        private ViewerIdentity PickWeightedViewer(bool excludeSpecial = false)
        {
            if (regularViewers.Count == 0) return CreateTransientViewer();

            var eligible = new List<ViewerIdentity>();
            var weights = new List<int>();
            int now = Find.TickManager.TicksGame;

            foreach (var v in regularViewers)
            {
                if (excludeSpecial && (v.isStockCharacter || v.isUserCustom)) continue;
                int cooldown = ViewerFrequencyHelper.GetCooldownTicks(v.frequency);
                if (now - v.lastMessageTick >= cooldown)
                {
                    eligible.Add(v);
                    weights.Add(v.GetWeight());
                }
            }

            // When everyone is on cooldown, the viewer who spoke longest ago is reused. A
            // passer-by is made only when the exclusion leaves nobody.
            if (eligible.Count == 0)
            {
                var picked = regularViewers.Where(v => !excludeSpecial || (!v.isStockCharacter && !v.isUserCustom)).OrderBy(v => v.lastMessageTick).FirstOrDefault();
                if (picked != null)
                {
                    picked.AddMessage();
                    return picked;
                }
                return CreateTransientViewer();
            }

            int totalWeight = 0;
            foreach (int w in weights) totalWeight += w;
            // Verse's integer Rand.Range excludes the upper bound, so each viewer's chance is its
            // weight divided by the total.
            int rand = Rand.Range(0, totalWeight);
            int cumulative = 0;

            for (int i = 0; i < eligible.Count; i++)
            {
                cumulative += weights[i];
                if (rand < cumulative)
                {
                    eligible[i].AddMessage();
                    return eligible[i];
                }
            }

            // Reached only when no bucket catches the roll, as when every weight is zero and
            // Rand.Range(0, 0) returns 0; the last eligible viewer is then used.
            var fallback = eligible[eligible.Count - 1];
            fallback.AddMessage();
            return fallback;
        }

        /// <summary>
        /// Builds a one-off faction fan: the faction badge is prefixed to a fresh unique name, and
        /// the faction's personality text replaces a random one when non-empty. Only the base name
        /// without the badge is reserved in usedNames, and the identity itself is not stored.
        /// </summary>
        private ViewerIdentity TryCreateFactionFanViewer()
        {
            var faction = FactionFanSystem.PickFactionForViewer();
            if (faction == null) return null;

            string factionBadge = FactionFanSystem.GetFactionFanBadge(faction);
            string factionPersonality = FactionFanSystem.GetFactionPersonalityInfluence(faction);
            bool useChinese = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");

            string baseName = GenerateUniqueName();
            string fanName = factionBadge + baseName;

            string personality;
            if (!string.IsNullOrEmpty(factionPersonality))
            {
                personality = factionPersonality;
            }
            else
            {
                personality = (useChinese ? GameContextBuilder.PersonalityTypesCN : GameContextBuilder.PersonalityTypesEN).RandomElement();
            }

            return new ViewerIdentity
            {
                name = fanName,
                shortId = ViewerIdentity.GenerateShortIdStatic(),
                personality = personality,
                frequency = ViewerFrequencyHelper.RollRandom(),
                lastMessageTick = Find.TickManager.TicksGame,
                messageCount = 1,
                isTransient = true,
                firstSeenTick = Find.TickManager.TicksGame,
            };
        }

        /// <summary>
        /// Runs at most once per 2500 ticks, however often PickViewer is called. Above 0.3 heat and
        /// under the cap, it adds one regular with chance heat × 0.5; for example, heat 0.8 gives
        /// 40%. Below 0.2 heat with more than six viewers, it has a 10% chance to drop the
        /// generated regular with the fewest messages, never a preset or user viewer, and frees its
        /// name. Between 0.2 and 0.3 nothing changes.
        /// </summary>
        private void AdjustPoolSizeForHeat()
        {
            int now = Find.TickManager.TicksGame;
            if (now - lastPoolAdjustTick < PoolAdjustInterval) return;
            lastPoolAdjustTick = now;

            int maxViewers = GetCurrentMaxViewers();
            float heat = GetCurrentHeat();

            if (heat > 0.3f && regularViewers.Count < maxViewers)
            {
                if (Rand.Chance(heat * 0.5f))
                {
                    var newViewer = CreateNewRegularViewer();
                    regularViewers.Add(newViewer);
                    totalFollowers++;
                }
            }
            else if (heat < 0.2f && regularViewers.Count > BaseMinViewers)
            {
                if (Rand.Chance(0.1f))
                {
                    var removable = regularViewers.Where(v => !v.isStockCharacter && !v.isUserCustom).ToList();
                    if (removable.Count > 0)
                    {
                        var toRemove = removable.MinBy(v => v.messageCount);
                        regularViewers.Remove(toRemove);
                        usedNames.Remove(toRemove.name);
                    }
                }
            }
        }

        /// <summary>
        /// Without the audience simulator, heat is 0, which pins the cap at 12 and allows the
        /// shrink branch to run.
        /// </summary>
        private float GetCurrentHeat()
        {
            var comp = LiveChatGameComponent.Instance;
            if (comp?.audienceSimulator != null)
            {
                return comp.audienceSimulator.HeatNormalized;
            }
            return 0f;
        }

        /// <summary>
        /// Mathf.Lerp clamps heat to 0..1, so the cap stays between 12 and 18; for example, heat
        /// 0.5 gives Lerp(12, 18, 0.5) = 15.
        /// </summary>
        private int GetCurrentMaxViewers()
        {
            float heat = GetCurrentHeat();
            return Mathf.RoundToInt(Mathf.Lerp(BaseMaxViewers, MaxViewersAtPeakHeat, heat));
        }

        /// <summary>
        /// Only builds the identity: callers add it to the pool and bump totalFollowers. It starts
        /// at one message with a rolled frequency.
        /// </summary>
        private ViewerIdentity CreateNewRegularViewer()
        {
            bool isChinese = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");
            string personality = (isChinese ? GameContextBuilder.PersonalityTypesCN : GameContextBuilder.PersonalityTypesEN).RandomElement();
            string name = GenerateUniqueName();

            return new ViewerIdentity
            {
                name = name,
                shortId = ViewerIdentity.GenerateShortIdStatic(),
                personality = personality,
                frequency = ViewerFrequencyHelper.RollRandom(),
                lastMessageTick = Find.TickManager.TicksGame,
                messageCount = 1,
                isTransient = false,
                firstSeenTick = Find.TickManager.TicksGame,
            };
        }

        private ViewerIdentity CreateTransientViewer()
        {
            bool isChinese = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");
            string personality = (isChinese ? GameContextBuilder.TransientPersonalitiesCN : GameContextBuilder.TransientPersonalitiesEN).RandomElement();
            string name = GenerateUniqueName();
            return new ViewerIdentity
            {
                name = name,
                shortId = ViewerIdentity.GenerateShortIdStatic(),
                personality = personality,
                frequency = ViewerFrequency.Normal,
                lastMessageTick = Find.TickManager.TicksGame,
                messageCount = 1,
                isTransient = true
            };
        }

        /// <summary>
        /// 生成不重复的名字。40% 概率用 Phinix 在线玩家名字。
        /// </summary>
        private string GenerateUniqueName()
        {
            // 40% 概率尝试 Phinix 玩家名字
            if (Rand.Chance(0.4f))
            {
                // The refresh is throttled, so repeat calls are cheap. A drawn online name that is
                // already used falls straight through to generated names; no second online name is
                // tried.
                RefreshPhinixNames();
                if (phinixPlayerNames.Count > 0)
                {
                    string candidate = phinixPlayerNames.RandomElement();
                    if (!usedNames.Contains(candidate))
                    {
                        usedNames.Add(candidate);
                        return candidate;
                    }
                }
            }

            // 回退到随机生成
            string name;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                name = UsernameGenerator.GenerateUsername(out _);
                if (!usedNames.Contains(name))
                {
                    usedNames.Add(name);
                    return name;
                }
            }

            // After ten clashes, a random suffix from 100 to 998 is appended and the result is
            // reserved without a further check.
            name = UsernameGenerator.GenerateUsername(out _) + "_" + Rand.Range(100, 999);
            usedNames.Add(name);
            return name;
        }

        /// <summary>
        /// Refetches online player names when 15000 ticks have passed or the cache is empty. An
        /// empty result or any exception keeps the previous names. The tick is stamped before the
        /// fetch, so a failure is not retried until the interval ends unless the cache is still
        /// empty.
        /// </summary>
        private void RefreshPhinixNames()
        {
            int now = Find.TickManager.TicksGame;
            if (now - lastPhinixRefreshTick < PhinixRefreshInterval && phinixPlayerNames.Count > 0) return;
            lastPhinixRefreshTick = now;
            try
            {
                var names = LanviTro.Compat.PhinixBridge.GetOnlinePlayerNames();
                if (names.Count > 0) phinixPlayerNames = names;
            }
            catch { }
        }

        private void FillViewerPool()
        {
            int toAdd = BaseMinViewers - regularViewers.Count;
            for (int i = 0; i < toAdd; i++)
            {
                var viewer = CreateNewRegularViewer();
                regularViewers.Add(viewer);
                totalFollowers++;
            }
        }

        /// <summary>
        /// Drops generated regulars silent for more than 180000 ticks, three in-game days; presets,
        /// user viewers and transient entries stay. Removed names are not released from usedNames.
        /// </summary>
        public void PruneInactiveViewers()
        {
            int pruneThreshold = 180000;
            // RemoveAll keeps Count until it ends, so the removals are counted here to hold the floor.
            int removed = 0;
            regularViewers.RemoveAll(v =>
                !v.isStockCharacter &&
                !v.isUserCustom &&
                !v.isTransient &&
                Find.TickManager.TicksGame - v.lastMessageTick > pruneThreshold &&
                regularViewers.Count - removed > BaseMinViewers && ++removed > 0);
        }

        public string GetViewerStats()
        {
            if (regularViewers.Count == 0) return "LanviTro_NoViewersYet".Translate();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("LanviTro_RegularViewers".Translate(regularViewers.Count));
            sb.AppendLine("LanviTro_TotalMessages".Translate(totalMessagesGenerated));
            sb.AppendLine("LanviTro_CurrentHeat".Translate(GetCurrentHeat().ToString("P0")));
            sb.AppendLine("---");

            foreach (var v in regularViewers)
            {
                string rankIcon = v.GetRankIcon();
                string freqLabel = ViewerFrequencyHelper.ToLabel(v.frequency);
                string typeTag = v.isStockCharacter ? "[PRESET]" : (v.isUserCustom ? "[CUSTOM]" : "");
                sb.AppendLine($"{typeTag}{rankIcon}{v.name} [{freqLabel}]: {v.messageCount} msgs, favor:{v.favor}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Score is rank × 1000 plus messages, so a higher rank value beats any message count under
        /// 1000, and within a rank the more active viewer wins.
        /// </summary>
        public ViewerIdentity GetTopViewer()
        {
            if (regularViewers.Count == 0) return null;
            return regularViewers.MaxBy(v => (int)v.rank * 1000 + v.messageCount);
        }

        /// <summary>
        /// Returns the live saved list, so callers that change it change the pool without touching
        /// usedNames.
        /// </summary>
        public List<ViewerIdentity> GetRegularViewers() => regularViewers;
        public List<ViewerIdentity> GetStockViewers() => regularViewers.Where(v => v.isStockCharacter).ToList();
        public List<ViewerIdentity> GetUserCustomViewers() => regularViewers.Where(v => v.isUserCustom).ToList();
        public int TotalFollowers => totalFollowers;

        public ViewerIdentity GetViewerByName(string name)
        {
            return regularViewers.FirstOrDefault(v => v.name == name);
        }

        /// <summary>
        /// A name already reserved makes this return silently without adding anything.
        /// </summary>
        public void AddUserCustomViewer(string name, string personality, string viewerType, ViewerFrequency frequency)
        {
            if (usedNames.Contains(name)) return;

            var identity = new ViewerIdentity
            {
                name = name,
                shortId = ViewerIdentity.GenerateShortIdStatic(),
                personality = personality,
                viewerType = viewerType ?? "",
                frequency = frequency,
                lastMessageTick = Find.TickManager.TicksGame,
                messageCount = 1,
                isTransient = false,
                isStockCharacter = false,
                isUserCustom = true,
                firstSeenTick = Find.TickManager.TicksGame,
            };

            regularViewers.Add(identity);
            usedNames.Add(name);
        }

        public void RemoveUserCustomViewer(ViewerIdentity viewer)
        {
            if (viewer == null || !viewer.isUserCustom) return;
            regularViewers.Remove(viewer);
            usedNames.Remove(viewer.name);
        }

        /// <summary>
        /// All four ranks start at zero so absent ranks still appear. Each viewer's rank must be
        /// one of these keys for its increment to find an entry.
        /// </summary>
        public Dictionary<ViewerRank, int> GetRankDistribution()
        {
            var dist = new Dictionary<ViewerRank, int>
            {
                [ViewerRank.Normal] = 0,
                [ViewerRank.Captain] = 0,
                [ViewerRank.Commander] = 0,
                [ViewerRank.Governor] = 0
            };
            foreach (var v in regularViewers) dist[v.rank]++;
            return dist;
        }

        /// <summary>
        /// The online-name cache and its refresh tick are not saved. On post-load, missing
        /// collections are recreated, Instance is repointed at the loaded component and the name
        /// cache starts empty.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref regularViewers, "regularViewers", LookMode.Deep);
            Scribe_Collections.Look(ref usedNames, "usedNames", LookMode.Value);
            Scribe_Values.Look(ref totalMessagesGenerated, "totalMessagesGenerated", 0);
            Scribe_Values.Look(ref lastPoolAdjustTick, "lastPoolAdjustTick", 0);
            Scribe_Values.Look(ref totalFollowers, "totalFollowers", 0);

            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (regularViewers == null) regularViewers = new List<ViewerIdentity>();
                if (usedNames == null) usedNames = new HashSet<string>();
                Instance = this;
                phinixPlayerNames = new List<string>();
            }
        }
    }
}
