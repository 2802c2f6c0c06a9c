/*
 * STAND-IN for RimWorld's game layer (RimWorld, RimWorld.Planet): factions, incidents, traits,
 * skills, needs and thoughts, research, dates, DefOf holders, cell finders and drop pods. Plain
 * state only; it runs no storyteller, AI or combat. Only the members the mod calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class FactionDef : Def
    {
        public bool humanlikeFaction = true;
        public bool hidden;
        public bool isPlayer;
        public bool permanentEnemy;
    }

    public enum FactionRelationKind { Hostile, Neutral, Ally }

    public class Faction : IExposable, ILoadReferenceable
    {
        public FactionDef def;
        public string name;
        public Pawn leader;
        public bool defeated;
        public int loadID;
        public Dictionary<Faction, int> goodwill = new Dictionary<Faction, int>();

        public string Name => name ?? def?.label ?? "faction";
        public bool IsPlayer => def != null && def.isPlayer;
        public static Faction OfPlayer => Find.FactionManager?.AllFactions.FirstOrDefault(f => f.IsPlayer);
        public static Faction OfPirates => Find.FactionManager?.AllFactions.FirstOrDefault(f => f.def.permanentEnemy);
        public FactionRelationKind PlayerRelationKind => RelationKindWith(OfPlayer);

        public int GoodwillWith(Faction other)
        {
            if (other == null || other == this) return 100;
            if (def.permanentEnemy || other.def.permanentEnemy) return -100;
            return goodwill.TryGetValue(other, out var g) ? g : 0;
        }

        public FactionRelationKind RelationKindWith(Faction other)
        {
            int g = GoodwillWith(other);
            return g <= -75 ? FactionRelationKind.Hostile : (g >= 75 ? FactionRelationKind.Ally : FactionRelationKind.Neutral);
        }

        public bool HostileTo(Faction other) => other != null && other != this && RelationKindWith(other) == FactionRelationKind.Hostile;

        /// <summary>
        /// Only stores the clamped value on both sides. The message, letter, reason and look-target
        /// arguments are ignored, whereas the game can post a goodwill message and a hostility
        /// letter.
        /// </summary>
        public bool TryAffectGoodwillWith(Faction other, int goodwillChange, bool canSendMessage = true, bool canSendHostilityLetter = true, HistoryEventDef reason = null, GlobalTargetInfo? lookTarget = null)
        {
            if (other == null || other == this || def.permanentEnemy || other.def.permanentEnemy) return false;
            int value = Mathf.Clamp(GoodwillWith(other) + goodwillChange, -100, 100);
            goodwill[other] = value;
            other.goodwill[this] = value;
            return true;
        }

        public string GetUniqueLoadID() => "Faction_" + loadID;
        /// <summary>
        /// Saves only name and def, unlike the game, which also saves the load ID, leader and
        /// relations.
        /// </summary>
        public void ExposeData() { Scribe_Values.Look(ref name, "name"); Scribe_Defs.Look(ref def, "def"); }
    }

    public class HistoryEventDef : Def { }

    public class FactionManager
    {
        public List<Faction> AllFactions = new List<Faction>();
        public IEnumerable<Faction> AllFactionsVisible => AllFactions.Where(f => !f.def.hidden);
        public IEnumerable<Faction> AllFactionsListForReading => AllFactions;
        public Faction FirstFactionOfDef(FactionDef def) => AllFactions.FirstOrDefault(f => f.def == def);
    }

    public class IncidentDef : Def
    {
        public IncidentCategoryDef category;
        public Type workerClass = typeof(IncidentWorker);
        public float baseChance;
        private IncidentWorker workerInt;
        public IncidentWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (IncidentWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public class IncidentParms
    {
        public IIncidentTarget target;
        public float points = -1f;
        public Faction faction;
        public bool forced;
    }

    public interface IIncidentTarget { }

    public class IncidentWorker
    {
        public IncidentDef def;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual bool TryExecute(IncidentParms parms)
        {
            return TryExecuteWorker(parms);
        }

        protected virtual bool TryExecuteWorker(IncidentParms parms) => false;

        protected void SendStandardLetter(TaggedString label, TaggedString text, LetterDef def, IncidentParms parms, LookTargets lookTargets)
        {
            Find.LetterStack.ReceiveLetter(label, text, def, lookTargets);
        }
    }

    public static class StorytellerUtility
    {
        /// <summary>
        /// Uses only wealth over 100, with a floor of 35, so 10000 wealth gives 100. The game's
        /// formula also weighs colonists and difficulty.
        /// </summary>
        public static float DefaultThreatPointsNow(IIncidentTarget target)
        {
            var map = target as Map;
            return map == null ? 35f : Mathf.Max(35f, map.wealthWatcher.WealthTotal / 100f);
        }
    }

    public class TraitDef : Def
    {
        public static TraitDef Named(string defName) => DefDatabase<TraitDef>.GetNamed(defName);
    }

    public class Trait
    {
        public TraitDef def;
        public int degree;
        public Trait(TraitDef def, int degree = 0, bool forced = false) { this.def = def; this.degree = degree; }
        public string Label => def.label ?? def.defName;
        public string LabelCap => Label.CapitalizeFirst();
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
        public void GainTrait(Trait trait, bool suppressConflicts = false) { if (!HasTrait(trait.def)) allTraits.Add(trait); }
        public void RemoveTrait(Trait trait) { allTraits.Remove(trait); }
    }

    public class Pawn_StoryTracker
    {
        public TraitSet traits = new TraitSet();
        public string title;
        public string TitleShort => title ?? "colonist";
    }

    public class SkillDef : Def
    {
        public string skillLabel;
    }

    public class SkillRecord
    {
        public SkillDef def;
        public int levelInt;
        public bool TotallyDisabled;
        public int Level { get => levelInt; set => levelInt = Mathf.Clamp(value, 0, 20); }
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();
        public SkillRecord GetSkill(SkillDef def)
        {
            var rec = skills.FirstOrDefault(s => s.def == def);
            if (rec == null) { rec = new SkillRecord { def = def }; skills.Add(rec); }
            return rec;
        }
    }

    public class Need
    {
        public float curLevelInt = 0.5f;
        public float CurLevel { get => curLevelInt; set => curLevelInt = Mathf.Clamp01(value); }
        /// <summary>
        /// Treats the maximum level as 1, so level and percentage are one value. In the game the
        /// maximum differs by need, and for food by body size.
        /// </summary>
        public float CurLevelPercentage { get => curLevelInt; set => curLevelInt = Mathf.Clamp01(value); }
    }

    public class Need_Food : Need { public bool Starving => curLevelInt <= 0f; }
    public class Need_Rest : Need { }

    public class ThoughtDef : Def
    {
        public float durationDays = 1f;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        public static ThoughtDef Named(string defName) => DefDatabase<ThoughtDef>.GetNamed(defName);
    }

    public class ThoughtStage { public string label; public string description; public float baseMoodEffect; }

    public class Thought_Memory
    {
        public ThoughtDef def;
        public Pawn otherPawn;
        public int age;
        /// <summary>
        /// Always takes the first stage's base effect, unlike the game, which uses the current
        /// stage and further factors.
        /// </summary>
        public float MoodOffset() => def.stages.Count > 0 ? def.stages[0].baseMoodEffect : 0f;
    }

    public class MemoryThoughtHandler
    {
        public List<Thought_Memory> Memories = new List<Thought_Memory>();

        /// <summary>
        /// Always appends a new memory, unlike the game, which keeps to the def's stack limit.
        /// </summary>
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null)
        {
            if (def == null) return;
            Memories.Add(new Thought_Memory { def = def, otherPawn = otherPawn });
        }

        public void TryGainMemory(Thought_Memory newThought, Pawn otherPawn = null) { Memories.Add(newThought); }

        public void RemoveMemoriesOfDef(ThoughtDef def) { Memories.RemoveAll(m => m.def == def); }

        public int NumMemoriesOfDef(ThoughtDef def) => Memories.Count(m => m.def == def);
    }

    public class ThoughtHandler
    {
        public MemoryThoughtHandler memories = new MemoryThoughtHandler();
    }

    public class Need_Mood : Need
    {
        public ThoughtHandler thoughts = new ThoughtHandler();
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood = new Need_Mood();
        public Need_Food food = new Need_Food();
        public Need_Rest rest = new Need_Rest();
    }

    public class Apparel : ThingWithComps { }

    public class WeatherDef : Def { }

    public enum Season { Undefined, Spring, Summer, Fall, Winter, PermanentSummer, PermanentWinter }

    public static class GenDate
    {
        public const int TicksPerHour = 2500;
        public const int TicksPerDay = 60000;
        public const int DaysPerQuadrum = 15;
        public static int DaysPassed => Find.TickManager.TicksGame / TicksPerDay;
        /// <summary>
        /// Ignores longLat and moves to the next season every 15 days: tick 1000000 is day 16,
        /// quadrum 1, Summer. The game also uses latitude and can give permanent seasons.
        /// </summary>
        public static Season Season(long absTicks, Vector2 longLat)
        {
            int quadrum = (int)(absTicks / TicksPerDay / DaysPerQuadrum % 4);
            return (Season)(quadrum + 1);
        }
    }

    public static class GenLocalDate
    {
        public static Season Season(Map map) => GenDate.Season(Find.TickManager.TicksGame, Vector2.zero);
        /// <summary>
        /// Ignores the map, so hour and day come from game ticks with no longitude offset, unlike
        /// the game's local time.
        /// </summary>
        public static int HourOfDay(Map map) => Find.TickManager.TicksGame % GenDate.TicksPerDay / GenDate.TicksPerHour;
        public static int DayOfYear(Map map) => Find.TickManager.TicksGame / GenDate.TicksPerDay % 60;
    }

    public class KnowledgeCategoryDef : Def { }
    public class ResearchProjectDef : Def { public float baseCost = 100f; }

    public class ResearchManager
    {
        public HashSet<ResearchProjectDef> finished = new HashSet<ResearchProjectDef>();
        public ResearchProjectDef currentProj;
        public ResearchProjectDef GetProject(KnowledgeCategoryDef category = null) => currentProj;
        public bool IsFinished(ResearchProjectDef proj) => finished.Contains(proj);
        public void FinishProject(ResearchProjectDef proj) { finished.Add(proj); }
    }

    public class PlaySettings
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DoPlaySettingsGlobalControls(WidgetRow row, bool worldView)
        {
            row.ToggleableIcon(ref showLearningHelper, BaseContent.WhiteTex, "Learning helper");
        }
        public bool showLearningHelper = true;
    }

    public class InteractionWorker
    {
        public InteractionDef interaction;
        public virtual void Interacted(Pawn initiator, Pawn recipient, List<RulePackDef> extraSentencePacks, out string letterText, out string letterLabel, out LetterDef letterDef, out LookTargets lookTargets)
        {
            letterText = null; letterLabel = null; letterDef = null; lookTargets = null;
        }
    }

    public class RulePackDef : Def { }

    public static class RCellFinder
    {
        /// <summary>
        /// Ignores roadChance and allowFogged and takes any standable edge cell, whereas the game
        /// weighs roads by roadChance and checks fog.
        /// </summary>
        public static bool TryFindRandomPawnEntryCell(out IntVec3 result, Map map, float roadChance, bool allowFogged = false, Predicate<IntVec3> extraValidator = null)
        {
            var edge = map.AllCells.Where(c => (c.x == 0 || c.z == 0 || c.x == map.Size.x - 1 || c.z == map.Size.z - 1) && c.Standable(map) && (extraValidator == null || extraValidator(c))).ToList();
            result = edge.Count > 0 ? edge.RandomElement() : IntVec3.Invalid;
            return edge.Count > 0;
        }

        public static bool TryFindRandomCellNearTheCenterOfTheMapWith(Predicate<IntVec3> validator, Map map, out IntVec3 result)
        {
            var center = map.Center;
            var cells = GenRadial.RadialCellsAround(center, Math.Max(map.Size.x, map.Size.z) / 4f, true).Where(c => c.InBounds(map) && validator(c)).ToList();
            result = cells.Count > 0 ? cells.RandomElement() : IntVec3.Invalid;
            return cells.Count > 0;
        }
    }

    public static class DropCellFinder
    {
        public static IntVec3 TradeDropSpot(Map map) => map.Center;
        public static bool TryFindDropSpotNear(IntVec3 center, Map map, out IntVec3 result, bool allowFogged, bool canRoofPunch, bool allowIndoors = true)
        {
            result = GenRadial.RadialCellsAround(center, 8f, true).Where(c => c.InBounds(map) && c.Standable(map) && (canRoofPunch || c.GetRoof(map) == null)).OrderBy(c => c.DistanceTo(center)).FirstOrDefault();
            return result.InBounds(map) && result.Standable(map);
        }
        public static IntVec3 RandomDropSpot(Map map, bool standableOnly = true) => CellFinder.RandomCell(map);
    }

    /// <summary>Puts the things straight onto cells around the target (no pods fly here).</summary>
    public static class DropPodUtility
    {
        /// <summary>
        /// Ignores openDelay, forbid and faction, whereas the game forbids the dropped things when
        /// forbid is true.
        /// </summary>
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110, bool canInstaDropDuringInit = false, bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true, bool allowFogged = true, Faction faction = null)
        {
            foreach (var t in things.ToList())
            {
                var cell = GenRadial.RadialCellsAround(dropCenter, 3f, true).Where(c => c.InBounds(map)).RandomElement();
                GenSpawn.Spawn(t, cell, map);
            }
        }
    }

    public enum PlantDestructionMode { Smash, Flame, Cut }

    /// <summary>A grown plant; collecting it drops its harvest product beside it and removes the plant.</summary>
    public class Plant : ThingWithComps
    {
        /// <summary>
        /// Always destroys the plant, whereas in the game a plant that harvesting does not destroy
        /// is set back in growth and stays.
        /// </summary>
        public virtual void PlantCollected(Pawn by, PlantDestructionMode plantDestructionMode)
        {
            var map = Map;
            var cell = Position;
            Destroy();
            if (def.plant?.harvestedThingDef != null && map != null)
                GenSpawn.Spawn(def.plant.harvestedThingDef, cell, map);
        }
    }

    /// <summary>A mineable rock; mining it out leaves its resource stack where it stood.</summary>
    public class Mineable : Building
    {
        /// <summary>
        /// Spawns the def's fixed mineableYield, whereas the game scales the yield by the miner's
        /// mining yield stat.
        /// </summary>
        public void DestroyMined(Pawn pawn)
        {
            var map = Map;
            var cell = Position;
            Destroy(DestroyMode.KillFinalize);
            var resource = def.building?.mineableThing;
            if (resource == null || map == null) return;
            var stack = ThingMaker.MakeThing(resource);
            stack.stackCount = def.building.mineableYield;
            GenSpawn.Spawn(stack, cell, map);
        }
    }

    /// <summary>The game's hook for a finished bill; the stand-in keeps no records.</summary>
    public static class RecordsUtility
    {
        public static void Notify_BillDone(Pawn billDoer, List<Thing> products) { }
    }

    /// <summary>
    /// Looks each def up by name on every access, unlike the game's DefOf classes, whose static
    /// fields are filled once at startup.
    /// </summary>
    public static class PawnKindDefOf { public static PawnKindDef Colonist => DefDatabase<PawnKindDef>.GetNamed("Colonist"); public static PawnKindDef Pirate => DefDatabase<PawnKindDef>.GetNamed("Pirate"); }
    public static class ThingDefOf
    {
        public static ThingDef Silver => DefDatabase<ThingDef>.GetNamed("Silver");
        public static ThingDef Steel => DefDatabase<ThingDef>.GetNamed("Steel");
        public static ThingDef Human => DefDatabase<ThingDef>.GetNamed("Human");
        public static ThingDef RawPotatoes => DefDatabase<ThingDef>.GetNamed("RawPotatoes");
        public static ThingDef MealSimple => DefDatabase<ThingDef>.GetNamed("MealSimple");
    }
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef PositiveEvent => DefDatabase<MessageTypeDef>.GetNamed("PositiveEvent");
        public static MessageTypeDef NeutralEvent => DefDatabase<MessageTypeDef>.GetNamed("NeutralEvent");
        public static MessageTypeDef NegativeEvent => DefDatabase<MessageTypeDef>.GetNamed("NegativeEvent");
        public static MessageTypeDef ThreatBig => DefDatabase<MessageTypeDef>.GetNamed("ThreatBig");
        public static MessageTypeDef RejectInput => DefDatabase<MessageTypeDef>.GetNamed("RejectInput");
        public static MessageTypeDef SilentInput => DefDatabase<MessageTypeDef>.GetNamed("SilentInput");
    }
    public static class LetterDefOf
    {
        public static LetterDef PositiveEvent => DefDatabase<LetterDef>.GetNamed("PositiveEvent");
        public static LetterDef NeutralEvent => DefDatabase<LetterDef>.GetNamed("NeutralEvent");
        public static LetterDef NegativeEvent => DefDatabase<LetterDef>.GetNamed("NegativeEvent");
        public static LetterDef ThreatBig => DefDatabase<LetterDef>.GetNamed("ThreatBig");
    }
    public static class IncidentDefOf
    {
        public static IncidentDef RaidEnemy => DefDatabase<IncidentDef>.GetNamed("RaidEnemy");
        public static IncidentDef WandererJoin => DefDatabase<IncidentDef>.GetNamed("WandererJoin");
    }
    public static class TraitDefOf { public static TraitDef Psychopath => DefDatabase<TraitDef>.GetNamed("Psychopath"); }
    public static class SoundDefOf
    {
        public static SoundDef Tick_Low => DefDatabase<SoundDef>.GetNamed("Tick_Low");
        public static SoundDef Tick_High => DefDatabase<SoundDef>.GetNamed("Tick_High");
    }
    public static class JobDefOf { public static JobDef LayDown => DefDatabase<JobDef>.GetNamed("LayDown"); }
    public static class FleckDefOf { public static FleckDef PsycastAreaEffect => DefDatabase<FleckDef>.GetNamed("PsycastAreaEffect"); }
    public static class DamageDefOf { public static DamageDef Deterioration => DefDatabase<DamageDef>.GetNamed("Deterioration"); }
}

namespace RimWorld.Planet
{
    public struct GlobalTargetInfo { }

    public abstract class WorldComponent : IExposable
    {
        public World world;
        protected WorldComponent(World world) { this.world = world; }
        public virtual void WorldComponentTick() { }
        public virtual void FinalizeInit(bool fromLoad) { }
        public virtual void ExposeData() { }
    }

    public class World
    {
        public List<WorldComponent> components = new List<WorldComponent>();
        public FactionManager factionManager = new FactionManager();
        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();
        public void WorldTick() { foreach (var c in components.ToList()) c.WorldComponentTick(); }
    }
}
