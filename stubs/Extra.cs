/*
 * STAND-IN for the rest of the RimWorld/Unity host that the mod calls: comps (art, quality,
 * power), fire and pollution, lords, drop spots, season labels, DefOf holders, the mod settings
 * dialog and small UI helpers. Plain state only; only the members the mod calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace UnityEngine
{
    public static class GUIUtility
    {
        /// <summary>The clipboard.</summary>
        public static string systemCopyBuffer = "";
    }
}

namespace Verse
{
    public static class UI
    {
        public static int screenWidth => Screen.width;
        public static int screenHeight => Screen.height;
        public static Vector2 MousePositionOnUIInverted => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        public static void UnfocusCurrentControl() { GUI.focusedControl = ""; }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) => new Rect(rect.x + margin, rect.y + margin, rect.width - margin * 2f, rect.height - margin * 2f);
    }

    public static class LongEventHandler
    {
        private static readonly List<Action> queued = new List<Action>();
        public static void ExecuteWhenFinished(Action action) { lock (queued) queued.Add(action); }
        /// <summary>Runs the queued actions on the main thread; the host calls it each frame.</summary>
        public static void RunQueued()
        {
            List<Action> run;
            lock (queued) { run = queued.ToList(); queued.Clear(); }
            foreach (var a in run) a();
        }
    }

    public static class GenList
    {
        public static void SortBy<T, TSort>(this List<T> list, Func<T, TSort> selector) where TSort : IComparable<TSort>
        {
            var sorted = list.OrderBy(selector).ToList();
            list.Clear();
            list.AddRange(sorted);
        }

        public static void SortBy<T, TSort, TThen>(this List<T> list, Func<T, TSort> selector, Func<T, TThen> thenBy) where TSort : IComparable<TSort> where TThen : IComparable<TThen>
        {
            var sorted = list.OrderBy(selector).ThenBy(thenBy).ToList();
            list.Clear();
            list.AddRange(sorted);
        }
    }

    public static class GenCollectionFallback
    {
        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default(T))
        {
            var list = source.ToList();
            return list.Count == 0 ? fallback : list.RandomElement();
        }
    }

    public class FleshTypeDef : Def { }
    public enum DevelopmentalStage { None = 0, Newborn = 1, Baby = 2, Child = 4, Adult = 8 }

    public class MentalState { public Pawn pawn; public MentalStateDef def; }

    public class Pawn_MindState
    {
        public MentalStateHandler mentalStateHandler;
    }

    public interface ISlotGroupParent { }

    public enum ThingPlaceMode { Direct, Near }

    public static class GenPlace
    {
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            // Near mode looks only within radius 5. Neither mode merges the thing into a stack
            // already on the cell or checks what occupies it, unlike RimWorld, which can absorb it
            // into an existing stack.
            var cell = mode == ThingPlaceMode.Direct ? center
                : GenRadial.RadialCellsAround(center, 5f, true).Where(c => c.InBounds(map) && c.Standable(map)).OrderBy(c => c.DistanceTo(center)).FirstOrDefault();
            if (!cell.InBounds(map)) return false;
            GenSpawn.Spawn(thing, cell, map);
            return true;
        }
    }

    public class RoofGrid
    {
        public readonly Dictionary<IntVec3, RoofDef> roofs = new Dictionary<IntVec3, RoofDef>();
    }

    public static class RoofUtility
    {
        public static RoofDef GetRoof(this IntVec3 c, Map map) => map.roofGrid.roofs.TryGetValue(c, out var r) ? r : null;
    }

    public class Dialog_ModSettings : Window
    {
        public Mod mod;
        public Dialog_ModSettings(Mod mod) { this.mod = mod; doCloseX = true; forcePause = true; }
        public override Vector2 InitialSize => new Vector2(900f, 700f);
        public override void DoWindowContents(Rect inRect) { mod.DoSettingsWindowContents(inRect); }
        public override void PreClose() { mod.WriteSettings(); }
    }
}

namespace Verse.AI.Group
{
    public abstract class LordJob { }
    public class LordJob_AssaultColony : LordJob
    {
        public Faction assaulterFaction;
        /// <summary>
        /// Only the faction is kept and every flag argument is ignored, whereas RimWorld's assault
        /// job acts on them.
        /// </summary>
        public LordJob_AssaultColony(Faction assaulterFaction, bool canKidnap = true, bool canTimeoutOrFlee = true, bool sappers = false, bool useAvoidGridSmart = false, bool canSteal = true, bool breachers = false, bool canPickUpOpportunisticWeapons = false)
        {
            this.assaulterFaction = assaulterFaction;
        }
    }

    public class Lord
    {
        public Faction faction;
        public LordJob curJob;
        public List<Pawn> ownedPawns = new List<Pawn>();
    }

    public static class LordMaker
    {
        public static readonly List<Lord> lords = new List<Lord>();
        /// <summary>
        /// The map is ignored and every lord goes into one static list, whereas RimWorld registers
        /// a lord with that map's lord manager.
        /// </summary>
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            var lord = new Lord { faction = faction, curJob = lordJob };
            if (startingPawns != null) lord.ownedPawns.AddRange(startingPawns);
            lords.Add(lord);
            return lord;
        }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    /// <summary>Fills each [DefOf] class's static def fields by field name.</summary>
    public static class DefOfHelper
    {
        public static void EnsureInitializedInCtor(Type defOf) { }

        public static void RebindAllDefOfs()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch { continue; }
                foreach (var t in types.Where(t => t.GetCustomAttribute<DefOf>() != null))
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
                    {
                        var def = GenDefDatabase.GetDef(f.FieldType, f.Name);
                        if (def == null) Log.Error($"Failed to find {f.FieldType.Name} named {f.Name} for {t.Name}");
                        f.SetValue(null, def);
                    }
            }
        }
    }

    public class IncidentCategoryDef : Def { }
    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }
    public enum ArtGenerationContext { Outsider, Colony }

    public class CompQuality : ThingComp
    {
        public QualityCategory qualityInt = QualityCategory.Normal;
        public QualityCategory Quality => qualityInt;
        /// <summary>
        /// Only the value is stored; RimWorld's SetQuality also initializes the thing's art when a
        /// source is given.
        /// </summary>
        public void SetQuality(QualityCategory q, ArtGenerationContext? source) { qualityInt = q; }
    }

    public class CompArt : ThingComp
    {
        public string titleInt;
        public bool Active => !string.IsNullOrEmpty(titleInt);
        public string Title => titleInt;
    }

    public class CompPowerTrader : ThingComp { public bool PowerOn = true; }

    public class Building_OrbitalTradeBeacon : Building
    {
        /// <summary>
        /// Returns every beacon on the map, powered or not, unlike RimWorld, which keeps only
        /// powered ones.
        /// </summary>
        public static IEnumerable<Building_OrbitalTradeBeacon> AllPowered(Map map) => map.listerThings.AllThings.OfType<Building_OrbitalTradeBeacon>();
    }

    public static class StoreUtility
    {
        public static SlotGroup GetSlotGroup(IntVec3 c, Map map) => c.GetSlotGroup(map);
    }

    public static class SeasonUtility
    {
        /// <summary>
        /// Gives the lowercased enum name, not a translated season label as RimWorld does.
        /// </summary>
        public static string Label(this Season season) => season.ToString().ToLowerInvariant();
    }

    /// <summary>Fire is kept as a set of burning cells on the map.</summary>
    public static class FireUtility
    {
        /// <summary>
        /// The chance is a fixed 0.5 for any in-bounds cell that is not already burning, unlike
        /// RimWorld, where it depends on what is in the cell. TryStartFireIn makes no roll and
        /// ignores fireSize, so any nonzero chance always marks the cell.
        /// </summary>
        public static float ChanceToStartFireIn(IntVec3 c, Map map) => c.InBounds(map) && !map.fires.Contains(c) ? 0.5f : 0f;
        public static bool TryStartFireIn(IntVec3 c, Map map, float fireSize)
        {
            if (ChanceToStartFireIn(c, map) <= 0f) return false;
            map.fires.Add(c);
            return true;
        }
    }

    public static class PollutionUtility
    {
        public static void GrowPollutionAt(IntVec3 root, Map map, int cellCountToPollute = 6)
        {
            foreach (var c in GenRadial.RadialCellsAround(root, 10f, true).Where(c => c.CanPollute(map) && !c.IsPolluted(map)).Take(cellCountToPollute))
                map.pollutionGrid.SetPolluted(c, true);
        }
    }

    /// <summary>
    /// These look the def up by name on each access, unlike RimWorld's DefOf classes, whose static
    /// fields are bound once after loading.
    /// </summary>
    public static class BodyPartGroupDefOf { public static BodyPartGroupDef UpperHead => DefDatabase<BodyPartGroupDef>.GetNamed("UpperHead"); }
    public static class PawnCapacityDefOf { public static PawnCapacityDef Moving => DefDatabase<PawnCapacityDef>.GetNamed("Moving"); }
    public static class MentalStateDefOf { public static MentalStateDef Manhunter => DefDatabase<MentalStateDef>.GetNamed("Manhunter"); }
    public static class PawnRelationDefOf
    {
        public static PawnRelationDef Lover => DefDatabase<PawnRelationDef>.GetNamed("Lover");
        public static PawnRelationDef Fiance => DefDatabase<PawnRelationDef>.GetNamed("Fiance");
    }
    public static class IncidentCategoryDefOf
    {
        public static IncidentCategoryDef ThreatBig => DefDatabase<IncidentCategoryDef>.GetNamed("ThreatBig");
        public static IncidentCategoryDef ThreatSmall => DefDatabase<IncidentCategoryDef>.GetNamed("ThreatSmall");
    }
    public static class FleshTypeDefOf { public static FleshTypeDef Mechanoid => DefDatabase<FleshTypeDef>.GetNamed("Mechanoid"); }
}
