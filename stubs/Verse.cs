/*
 * STAND-IN for RimWorld's Verse core: defs, things, pawns, maps, the game clock, logging,
 * randomness and messages. It keeps plain state (lists of maps, things, letters, messages) so the
 * mod runs on it; it simulates no AI, pathing or rendering. Only the members the mod calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public ModContentPack modContentPack;
        public string LabelCap => string.IsNullOrEmpty(label) ? defName : char.ToUpper(label[0]) + label.Substring(1);
        public virtual IEnumerable<string> ConfigErrors() { yield break; }
        public virtual void ResolveReferences() { }
        public override string ToString() => defName;
    }

    public enum ThingCategory { None, Pawn, Item, Building, Plant, Projectile, Filth, Gas, Attachment, Mote, Ethereal }

    public class CompProperties { public Type compClass; }
    public class PlantProperties { public bool sowable = true; public ThingDef harvestedThingDef; public bool Sowable => sowable; }
    public class BuildingProperties { public ThingDef mineableThing; public int mineableYield = 1; public bool isMealSource; }
    public class ApparelProperties { public List<BodyPartGroupDef> bodyPartGroups = new List<BodyPartGroupDef>(); }
    public class BodyPartGroupDef : Def { }
    public class RaceProperties
    {
        public bool humanlike;
        public bool animal;
        public bool isAnomalyEntity;
        public FleshTypeDef fleshType;
        public FleshTypeDef FleshType => fleshType;
        public bool IsAnomalyEntity => isAnomalyEntity;
        public bool Humanlike => humanlike;
        public bool Animal => animal;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category = ThingCategory.Item;
        public int stackLimit = 1;
        public float baseMarketValue = 1f;
        public int maxHitPoints = 100;
        public bool mineable;
        public bool isBed;
        public bool isCorpse;
        public Texture2D uiIcon;
        public PlantProperties plant;
        public BuildingProperties building;
        public ApparelProperties apparel;
        public RaceProperties race;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<RecipeDef> recipes = new List<RecipeDef>();
        public List<ThingCategoryDef> thingCategories = new List<ThingCategoryDef>();
        public float BaseMarketValue => baseMarketValue;
        public bool IsCorpse => isCorpse;
        public bool IsBed => isBed;
        public List<RecipeDef> AllRecipes => recipes;
        public bool IsNutritionGivingIngestible => ingestible;
        public bool isWeapon;
        public bool isMedicine;
        public bool IsWeapon => isWeapon;
        public bool IsMedicine => isMedicine;
        public bool ingestible;
    }

    public class ThingCategoryDef : Def { }
    public class RecipeDef : Def
    {
        public List<ThingDefCountClass> products = new List<ThingDefCountClass>();
        public ThingDef ProducedThingDef => products.Count > 0 ? products[0].thingDef : null;
    }
    public class ThingDefCountClass { public ThingDef thingDef; public int count = 1; }
    public class PawnKindDef : Def { public ThingDef race; public FactionDef defaultFactionType; }
    public class MessageTypeDef : Def { }
    public class LetterDef : Def { }
    public class SoundDef : Def { }
    public class FleckDef : Def { }
    public class DamageDef : Def { }
    public class JobDef : Def { }
    public class HediffDef : Def { }
    public class TerrainDef : Def { public TerrainDef burnedDef; }
    public class RoofDef : Def { }
    public class PawnCapacityDef : Def { }
    public class InteractionDef : Def { }
    public class MentalStateDef : Def { }

    public enum Gender { None, Male, Female }
    public enum DestroyMode { Vanish, WillReplace, KillFinalize, Deconstruct, FailConstruction, Cancel, Refund, QuestLogic }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 o) => this == o;
        public override bool Equals(object o) => o is IntVec3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public override string ToString() => $"({x}, {y}, {z})";
        public float DistanceTo(IntVec3 o) => (float)Math.Sqrt((x - o.x) * (x - o.x) + (z - o.z) * (z - o.z));
    }

    public struct IntRange
    {
        public int min, max;
        public IntRange(int min, int max) { this.min = min; this.max = max; }
        public int RandomInRange => Rand.RangeInclusive(min, max);
    }

    public struct FloatRange
    {
        public float min, max;
        public FloatRange(float min, float max) { this.min = min; this.max = max; }
        public float RandomInRange => Rand.Range(min, max);
    }

    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();
        private static void Add(string kind, string text) => Lines.Add(kind + text);
        public static void Message(string text) => Add("", text);
        public static void Warning(string text) => Add("[warning] ", text);
        public static void Error(string text) => Add("[error] ", text);
    }

    /// <summary>Seeded System.Random; Range(int,int) excludes its top, RangeInclusive does not.</summary>
    public static class Rand
    {
        private static System.Random random = new System.Random(42);
        public static int Seed { set => random = new System.Random(value); }
        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static float Range(float min, float max) => max <= min ? min : min + (float)random.NextDouble() * (max - min);
        public static int RangeInclusive(int min, int max) => max <= min ? min : random.Next(min, max + 1);
        public static bool Bool => random.Next(2) == 0;
        public static T Element<T>(params T[] items) => items[random.Next(items.Length)];
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            var list = source as IList<T> ?? source.ToList();
            if (list.Count == 0) return default(T);
            return list[Rand.Range(0, list.Count)];
        }
        public static bool TryRandomElement<T>(this IEnumerable<T> source, out T result)
        {
            var list = source.ToList();
            result = list.Count == 0 ? default(T) : list[Rand.Range(0, list.Count)];
            return list.Count > 0;
        }
        public static T RandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weight)
        {
            var list = source.ToList();
            float total = list.Sum(e => Math.Max(0f, weight(e)));
            if (list.Count == 0) return default(T);
            if (total <= 0f) return list.RandomElement();
            float roll = Rand.Range(0f, total);
            foreach (var e in list)
            {
                roll -= Math.Max(0f, weight(e));
                if (roll < 0f) return e;
            }
            return list[list.Count - 1];
        }
        public static bool TryRandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weight, out T result)
        {
            var list = source.Where(e => weight(e) > 0f).ToList();
            result = list.Count == 0 ? default(T) : list.RandomElementByWeight(weight);
            return list.Count > 0;
        }
        public static IEnumerable<T> InRandomOrder<T>(this IEnumerable<T> source)
        {
            var list = source.ToList();
            for (int i = list.Count - 1; i > 0; i--) { int j = Rand.Range(0, i + 1); var t = list[i]; list[i] = list[j]; list[j] = t; }
            return list;
        }
        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--) { int j = Rand.Range(0, i + 1); var t = list[i]; list[i] = list[j]; list[j] = t; }
        }
        public static bool NullOrEmpty<T>(this ICollection<T> list) => list == null || list.Count == 0;
    }

    public static class GenText
    {
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        /// <summary>
        /// The string comes back unchanged whatever the width, whereas RimWorld's Truncate shortens
        /// text that does not fit and ends it with an ellipsis.
        /// </summary>
        public static string Truncate(this string s, float width) => s;
    }

    /// <summary>Counts game ticks; the host driver calls DoSingleTick.</summary>
    public class TickManager
    {
        public int ticksGameInt;
        public bool Paused;
        public int TicksGame => ticksGameInt;
        /// <summary>
        /// TicksAbs equals TicksGame here, whereas in RimWorld it also adds the absolute tick at
        /// which the game started.
        /// </summary>
        public int TicksAbs => ticksGameInt;
        /// <summary>
        /// This is fixed at 1 whatever the speed setting, whereas in RimWorld it follows the chosen
        /// game speed.
        /// </summary>
        public float TickRateMultiplier => 1f;
        public void DoSingleTick()
        {
            ticksGameInt++;
            Current.Game.Tick();
        }
    }

    public class Game
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> Maps = new List<Map>();
        public TickManager tickManager = new TickManager();
        public LetterStack letterStack = new LetterStack();
        public World World;
        public Map CurrentMap;
        public ResearchManager researchManager = new ResearchManager();
        public PlaySettings playSettings = new PlaySettings();
        public int TicksGame => tickManager.TicksGame;

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void Tick()
        {
            foreach (var c in components.ToList()) c.GameComponentTick();
            foreach (var m in Maps.ToList()) m.MapTick();
            World?.WorldTick();
        }
    }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public enum ProgramState { Entry, MapInitializing, Playing }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static List<Map> Maps => Current.Game?.Maps ?? new List<Map>();
        public static WindowStack WindowStack { get; set; } = new WindowStack();
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static FactionManager FactionManager => Current.Game?.World?.factionManager;
        public static ResearchManager ResearchManager => Current.Game?.researchManager;
        public static World World => Current.Game?.World;
        public static PlaySettings PlaySettings => Current.Game?.playSettings;
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void GameComponentOnGUI() { }
        public virtual void GameComponentUpdate() { }
        public virtual void FinalizeInit() { }
        public virtual void StartedNewGame() { }
        public virtual void LoadedGame() { }
        public virtual void ExposeData() { }
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId = "zalsano.lanvitro";
        public string Name = "LanviTro";
        public string PackageIdPlayerFacing => PackageId;
        public ModContentPack(string rootDir) { RootDir = rootDir; }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() { LoadedModManager.WriteModSettings(Mod.Content.PackageId, Mod.GetType().Name, this); }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content)
        {
            Content = content;
            LoadedModManager.ModHandles.Add(this);
        }
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(Content.PackageId, GetType().Name);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }
        public virtual void WriteSettings() { modSettings?.Write(); }
        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public static class LoadedModManager
    {
        public static List<ModContentPack> RunningModsListForReading = new List<ModContentPack>();
        public static List<Mod> ModHandles = new List<Mod>();
        /// <summary>Folder where mod settings files are written (the host's config folder).</summary>
        public static string ConfigFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvitro-config");

        /// <summary>
        /// ConfigFolder defaults to a folder under the system temp path, not RimWorld's own config
        /// folder.
        /// </summary>
        private static string SettingsPath(string id, string cls) => System.IO.Path.Combine(ConfigFolder, $"Mod_{id}_{cls}.xml");

        public static T ReadModSettings<T>(string id, string cls) where T : ModSettings, new()
        {
            var settings = new T();
            string path = SettingsPath(id, cls);
            if (System.IO.File.Exists(path))
            {
                Scribe.loader.InitLoading(path);
                try { Scribe.EnterNode("ModSettings"); settings.ExposeData(); Scribe.ExitNode(); }
                finally { Scribe.loader.FinalizeLoading(); }
            }
            return settings;
        }

        public static void WriteModSettings(string id, string cls, ModSettings settings)
        {
            System.IO.Directory.CreateDirectory(ConfigFolder);
            Scribe.saver.InitSaving(SettingsPath(id, cls), "SettingsBlock");
            try { Scribe.EnterNode("ModSettings"); settings.ExposeData(); Scribe.ExitNode(); }
            finally { Scribe.saver.FinalizeSaving(); }
        }
    }

    public static class ModsConfig
    {
        /// <summary>
        /// Every expansion reads as inactive unless the driver sets these flags.
        /// </summary>
        public static bool BiotechActive = false;
        public static bool IdeologyActive = false;
        public static bool RoyaltyActive = false;
        public static bool AnomalyActive = false;
    }

    public class LoadedLanguage
    {
        public string folderName = "English";
        public string FriendlyNameEnglish = "English";
        public string FriendlyNameNative = "English";
        public Dictionary<string, string> keyedReplacements = new Dictionary<string, string>();
    }

    public static class LanguageDatabase
    {
        public static LoadedLanguage activeLanguage = new LoadedLanguage();
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;
        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
        public static implicit operator NamedArgument(int v) => new NamedArgument(v, null);
        public static implicit operator NamedArgument(float v) => new NamedArgument(v, null);
        public static implicit operator NamedArgument(string v) => new NamedArgument(v, null);
        public static implicit operator NamedArgument(TaggedString v) => new NamedArgument(v.RawText, null);
        public static implicit operator NamedArgument(long v) => new NamedArgument(v, null);
        public override string ToString() => arg?.ToString() ?? "";
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public string RawText => text ?? "";
        public string Resolve() => RawText;
        public TaggedString CapitalizeFirst() => new TaggedString(RawText.CapitalizeFirst());
        public bool NullOrEmpty() => string.IsNullOrEmpty(text);
        public static implicit operator string(TaggedString s) => s.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.RawText + b);
        public static TaggedString operator +(string a, TaggedString b) => new TaggedString(a + b.RawText);
        public static TaggedString operator +(TaggedString a, TaggedString b) => new TaggedString(a.RawText + b.RawText);
        public override string ToString() => RawText;
    }

    /// <summary>Looks keys up in the active language's Keyed strings; {0}, {1} take the arguments.</summary>
    public static class Translator
    {
        public static TaggedString Translate(this string key)
        {
            return new TaggedString(LanguageDatabase.activeLanguage.keyedReplacements.TryGetValue(key, out var text) ? text : key);
        }

        public static bool CanTranslate(this string key) => LanguageDatabase.activeLanguage.keyedReplacements.ContainsKey(key);
    }

    public static class TranslatorFormattedStringExtensions
    {
        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string text = Translator.Translate(key).RawText;
            for (int i = 0; i < args.Length; i++)
            {
                // Only the exact {i} and {label} tokens are replaced, whereas RimWorld also
                // resolves forms such as {PAWN_labelShort}, which stay untouched here.
                text = text.Replace("{" + i + "}", args[i].ToString());
                if (args[i].label != null) text = text.Replace("{" + args[i].label + "}", args[i].ToString());
            }
            return new TaggedString(text);
        }

        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public class Name
    {
        public string first, nick, last;
        public Name(string first, string nick, string last) { this.first = first; this.nick = nick; this.last = last; }
        public string ToStringShort => string.IsNullOrEmpty(nick) ? first : nick;
        public string ToStringFull => string.IsNullOrEmpty(nick) || nick == first || nick == last ? $"{first} {last}".Trim() : $"{first} '{nick}' {last}".Trim();
        public override string ToString() => ToStringFull;
    }

    public class NameTriple : Name
    {
        public NameTriple(string first, string nick, string last) : base(first, nick, last) { }
    }

    public class NameSingle : Name
    {
        public NameSingle(string name) : base(name, name, "") { }
    }

    public interface IThingHolder { }

    public class ThingComp
    {
        public ThingWithComps parent;
        public virtual string CompInspectStringExtra() => null;
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextId = 1;
        public ThingDef def;
        public int thingIDNumber = nextId++;
        public int stackCount = 1;
        public int HitPoints = 100;
        public IntVec3 positionInt = IntVec3.Invalid;
        public Map mapIndexOrState;
        public bool destroyed;
        public Faction factionInt;
        public IThingHolder ParentHolder;

        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Map Map => mapIndexOrState;
        public bool Spawned => mapIndexOrState != null;
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        public int MaxHitPoints => def?.maxHitPoints ?? 100;
        public virtual string Label => def?.label ?? def?.defName ?? "thing";
        public virtual string LabelCap => Label.CapitalizeFirst();
        public virtual string LabelShort => Label;
        public virtual string LabelNoCount => Label;
        public Vector3 DrawPos => Position.ToVector3Shifted();
        public string ThingID => (def?.defName ?? "Thing") + thingIDNumber;
        public float MarketValue => (def?.BaseMarketValue ?? 0f);

        public virtual void SetFaction(Faction f, Pawn recruiter = null) { factionInt = f; }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapIndexOrState = map;
            map.listerThings.Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            mapIndexOrState?.listerThings.Remove(this);
            mapIndexOrState = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (destroyed) return;
            if (Spawned) DeSpawn(mode);
            destroyed = true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void Kill(DamageInfo? dinfo = null, Hediff exactCulprit = null)
        {
            if (this is Pawn pawn)
            {
                // The dead pawn stays where it fell and stands for its own corpse.
                pawn.health.Dead = true;
                // RimWorld despawns a killed pawn and spawns a corpse thing, but here the pawn
                // stays in listerThings and MapPawns leaves it out by its Dead flag.
                return;
            }
            Destroy(DestroyMode.KillFinalize);
        }

        protected virtual void Tick() { }
        public void DoTick() { Tick(); }
        public virtual string GetInspectString() => "";
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }

        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                return this;
            }
            var piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            stackCount -= count;
            return piece;
        }

        public void TakeDamage(DamageInfo dinfo)
        {
            // Amount is subtracted as it is, with no armor or damage worker as in RimWorld, and
            // the int cast drops the fraction, so an amount of 9.7 removes 9 hit points.
            HitPoints -= (int)dinfo.Amount;
            if (HitPoints <= 0) Kill(dinfo);
        }

        public virtual T TryGetComp<T>() where T : ThingComp => null;
        public Thing GetInnerIfMinified() => this;
        public string GetUniqueLoadID() => "Thing_" + ThingID;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref HitPoints, "health", 100);
        }

        public override string ToString() => ThingID;
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();
        public override T TryGetComp<T>() => comps.OfType<T>().FirstOrDefault();
    }

    public class Building : ThingWithComps { }

    public struct DamageInfo
    {
        public DamageDef Def;
        public float Amount;
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null)
        {
            Def = def; Amount = amount;
        }
    }

    public class Hediff { public HediffDef def; public Pawn pawn; public float Severity; }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        /// <summary>
        /// Pain here is 10% of the summed severities, capped at 1, so severities 3 and 4 give 0.7,
        /// whereas RimWorld sums each hediff's own pain offsets and factors.
        /// </summary>
        public float PainTotal => Math.Min(1f, hediffs.Sum(h => h.Severity) * 0.1f);
    }

    public class PawnCapacitiesHandler
    {
        public Pawn pawn;
        /// <summary>
        /// The capacity argument is ignored and every capacity reads 1, or 0.1 while downed,
        /// whereas RimWorld derives each level from body parts and hediffs.
        /// </summary>
        public float GetLevel(PawnCapacityDef capacity) => pawn.Downed ? 0.1f : 1f;
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();
        public PawnCapacitiesHandler capacities = new PawnCapacitiesHandler();
        public bool Downed;
        public bool Dead;
    }

    public class Pawn : ThingWithComps
    {
        public Name Name;
        public PawnKindDef kindDef;
        public Gender gender;
        public Pawn_StoryTracker story = new Pawn_StoryTracker();
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Pawn_RelationsTracker relations = new Pawn_RelationsTracker();
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public MentalStateHandler mindState_mentalStateHandler;
        public Pawn_JobTracker jobs = new Pawn_JobTracker();
        public Pawn_GuestTracker guest = new Pawn_GuestTracker();
        public Pawn_MindState mindState = new Pawn_MindState();
        public string KindLabel => kindDef?.label ?? def?.label ?? "creature";

        public Pawn()
        {
            health.capacities.pawn = this;
            mindState_mentalStateHandler = new MentalStateHandler { pawn = this };
            mindState.mentalStateHandler = mindState_mentalStateHandler;
            relations.pawn = this;
        }

        public RaceProperties RaceProps => def?.race ?? new RaceProperties();
        public bool Downed => health.Downed;
        public bool Dead => health.Dead;
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps.Humanlike && !IsPrisoner;
        public bool IsFreeColonist => IsColonist;
        public bool IsPrisoner => guest.IsPrisoner;
        public bool IsPrisonerOfColony => guest.IsPrisoner;
        public MentalStateHandler MentalStateHandler => mindState_mentalStateHandler;
        public bool InMentalState => mindState_mentalStateHandler.CurStateDef != null;
        public JobDef CurJobDef => jobs.curJobDef;
        public override string Label => Name?.ToStringFull ?? base.Label;
        public override string LabelShort => Name?.ToStringShort ?? base.Label;
    }

    public class Pawn_JobTracker { public JobDef curJobDef; }
    public class Pawn_GuestTracker { public bool IsPrisoner; }
    /// <summary>
    /// Every pawn is 25 unless the driver changes this, whereas RimWorld tracks age per pawn.
    /// </summary>
    public class Pawn_AgeTracker { public int AgeBiologicalYears = 25; }

    public class Pawn_ApparelTracker
    {
        public List<Apparel> WornApparel = new List<Apparel>();
        public void Wear(Apparel a) { WornApparel.Add(a); }
    }

    public class Pawn_RelationsTracker
    {
        public Pawn pawn;
        public List<DirectPawnRelation> DirectRelations = new List<DirectPawnRelation>();
        public bool DirectRelationExists(PawnRelationDef def, Pawn other) => DirectRelations.Any(r => r.def == def && r.otherPawn == other);
        public void AddDirectRelation(PawnRelationDef def, Pawn other) { DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = other }); }
    }

    public class DirectPawnRelation { public PawnRelationDef def; public Pawn otherPawn; }
    public class PawnRelationDef : Def { }

    public class ListerThings
    {
        private readonly List<Thing> all = new List<Thing>();
        public List<Thing> AllThings => all;
        public void Add(Thing t) { if (!all.Contains(t)) all.Add(t); }
        public void Remove(Thing t) { all.Remove(t); }
        public List<Thing> ThingsOfDef(ThingDef def) => all.Where(t => t.def == def).ToList();
        public List<Thing> ThingsInGroup(ThingRequestGroup group)
        {
            switch (group)
            {
                case ThingRequestGroup.Pawn: return all.Where(t => t is Pawn).ToList();
                case ThingRequestGroup.Plant: return all.Where(t => t.def.category == ThingCategory.Plant).ToList();
                case ThingRequestGroup.BuildingArtificial: return all.Where(t => t is Building).ToList();
                case ThingRequestGroup.FoodSource:
                // Both food groups return every ingestible thing, so a building with isMealSource
                // is not in them, whereas RimWorld's food-source group also covers such
                // dispensers.
                case ThingRequestGroup.FoodSourceNotPlantOrTree: return all.Where(t => t.def.ingestible).ToList();
                case ThingRequestGroup.Apparel: return all.Where(t => t is Apparel).ToList();
                // Weapons are taken to be items with at least one comp entry, not chosen by
                // def.isWeapon as RimWorld's weapon group is.
                case ThingRequestGroup.Weapon: return all.Where(t => t.def.category == ThingCategory.Item && t.def.comps.Count > 0).ToList();
                default: return all.ToList();
            }
        }
    }

    public enum ThingRequestGroup { Undefined, Everything, Pawn, Plant, BuildingArtificial, FoodSource, FoodSourceNotPlantOrTree, Apparel, Weapon, HaulableEver, Corpse }

    public class ListerBuildings
    {
        public List<Building> allBuildingsColonist = new List<Building>();
    }

    public class MapPawns
    {
        public Map map;
        /// <summary>
        /// This list is built anew on each read by filtering listerThings, and pawns flagged dead
        /// are left out.
        /// </summary>
        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().Where(p => !p.Dead).ToList();
        public List<Pawn> AllPawns => AllPawnsSpawned;
        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.IsColonist).ToList();
        public List<Pawn> FreeColonists => FreeColonistsSpawned;
        public int FreeColonistsSpawnedCount => FreeColonistsSpawned.Count;
        public int ColonistCount => FreeColonistsSpawned.Count;
        public List<Pawn> SpawnedColonyAnimals => AllPawnsSpawned.Where(p => p.RaceProps.Animal && p.Faction != null && p.Faction.IsPlayer).ToList();
        public List<Pawn> PrisonersOfColonySpawned => AllPawnsSpawned.Where(p => p.IsPrisonerOfColony).ToList();
        public int PrisonersOfColonyCount => PrisonersOfColonySpawned.Count;
        public IEnumerable<Pawn> SpawnedPawnsInFaction(Faction f) => AllPawnsSpawned.Where(p => p.Faction == f);
    }

    public class WealthWatcher
    {
        public Map map;
        /// <summary>
        /// Each read sums market value times stack count over every non-pawn thing, whereas
        /// RimWorld caches its total and also counts pawns and floors.
        /// </summary>
        public float WealthTotal => map.listerThings.AllThings.Where(t => !(t is Pawn)).Sum(t => t.MarketValue * t.stackCount);
    }

    public class WeatherManager
    {
        public WeatherDef curWeather;
        public WeatherDef CurWeatherPerceived => curWeather;
    }

    public class TerrainGrid
    {
        private readonly Dictionary<IntVec3, TerrainDef> terrain = new Dictionary<IntVec3, TerrainDef>();
        public TerrainDef defaultTerrain;
        public TerrainDef TerrainAt(IntVec3 c) => terrain.TryGetValue(c, out var t) ? t : defaultTerrain;
        public void SetTerrain(IntVec3 c, TerrainDef def) { terrain[c] = def; }
    }

    public class PollutionGrid
    {
        public readonly HashSet<IntVec3> polluted = new HashSet<IntVec3>();
        public void SetPolluted(IntVec3 c, bool isPolluted, bool silent = false) { if (isPolluted) polluted.Add(c); else polluted.Remove(c); }
    }

    public enum StoryDanger { None, Low, High }

    public class DangerWatcher { public StoryDanger DangerRating = StoryDanger.None; }

    public class Map : IExposable, IIncidentTarget
    {
        public RoofGrid roofGrid = new RoofGrid();
        public HashSet<IntVec3> fires = new HashSet<IntVec3>();
        public int uniqueID;
        public IntVec3 Size;
        public ListerThings listerThings = new ListerThings();
        public ListerBuildings listerBuildings = new ListerBuildings();
        public MapPawns mapPawns = new MapPawns();
        public WealthWatcher wealthWatcher = new WealthWatcher();
        public WeatherManager weatherManager = new WeatherManager();
        public TerrainGrid terrainGrid = new TerrainGrid();
        public PollutionGrid pollutionGrid = new PollutionGrid();
        public DangerWatcher dangerWatcher = new DangerWatcher();
        /// <summary>Stockpile cells: each cell in a stockpile zone maps to that zone's slot group.</summary>
        public Dictionary<IntVec3, SlotGroup> stockpileCells = new Dictionary<IntVec3, SlotGroup>();
        /// <summary>
        /// Every map reports the player faction as its parent.
        /// </summary>
        public Faction ParentFaction => Faction.OfPlayer;
        public bool IsPlayerHome = true;

        public Map(int sizeX = 50, int sizeZ = 50)
        {
            Size = new IntVec3(sizeX, 1, sizeZ);
            mapPawns.map = this;
            wealthWatcher.map = this;
        }

        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
        public IEnumerable<IntVec3> AllCells
        {
            get { for (int z = 0; z < Size.z; z++) for (int x = 0; x < Size.x; x++) yield return new IntVec3(x, 0, z); }
        }

        public void MapTick()
        {
            foreach (var t in listerThings.AllThings.ToList()) if (t.Spawned) t.DoTick();
        }

        public void ExposeData() { Scribe_Values.Look(ref uniqueID, "uniqueID"); }
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
        /// <summary>
        /// There is no fog here, so every cell reads as unfogged.
        /// </summary>
        public static bool Fogged(this IntVec3 c, Map map) => false;
        /// <summary>
        /// Any building on the cell blocks it, doors included, whereas RimWorld decides by each
        /// thing's passability.
        /// </summary>
        public static bool Walkable(this IntVec3 c, Map map) => c.InBounds(map) && !map.listerThings.AllThings.Any(t => t is Building && t.Position == c);
        public static bool Standable(this IntVec3 c, Map map) => c.Walkable(map);
        public static bool IsPolluted(this IntVec3 c, Map map) => map.pollutionGrid.polluted.Contains(c);
        public static bool CanPollute(this IntVec3 c, Map map) => c.InBounds(map);
        public static SlotGroup GetSlotGroup(this IntVec3 c, Map map) => map.stockpileCells.TryGetValue(c, out var group) ? group : null;
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.listerThings.AllThings.Where(t => t.Position == c).ToList();
    }

    public class SlotGroup { }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            // Only the class, def and hit points are set: the stuff argument is ignored and no
            // comps are made from def.comps, whereas RimWorld sets the stuff and creates the comps
            // as it makes the thing.
            var thing = (Thing)Activator.CreateInstance(def.thingClass ?? typeof(Thing));
            thing.def = def;
            thing.HitPoints = def.maxHitPoints;
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// The thing is placed without merging stacks or clearing the cell, so wipeMode has no
        /// effect, whereas RimWorld applies it to things already there.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            thing.Position = loc;
            thing.SpawnSetup(map, false);
            return thing;
        }

        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish) => Spawn(ThingMaker.MakeThing(def), loc, map, wipeMode);
    }

    public enum WipeMode { Vanish, FullRefund, VanishOrMoveAside }

    public static class CellFinder
    {
        public const float EdgeRoadChance_Friendly = 0.75f;
        public const float EdgeRoadChance_Animal = 0f;
        public const float EdgeRoadChance_Hostile = 0.2f;
        public const float EdgeRoadChance_Neutral = 0.75f;
        public static IntVec3 RandomCell(Map map) => new IntVec3(Rand.Range(0, map.Size.x), 0, Rand.Range(0, map.Size.z));
    }

    public static class GenRadial
    {
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)Math.Ceiling(radius);
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                {
                    if (!useCenter && dx == 0 && dz == 0) continue;
                    // Cells come in row order, from the lowest z and x upward, whereas RimWorld
                    // gives radial cells nearest first, so code that takes the first match may
                    // pick a different cell here.
                    if (dx * dx + dz * dz <= radius * radius) yield return new IntVec3(center.x + dx, 0, center.z + dz);
                }
        }
    }

    public class LookTargets
    {
        public List<Thing> targets = new List<Thing>();
        public LookTargets() { }
        public LookTargets(Thing t) { if (t != null) targets.Add(t); }
        public IntVec3 cell = IntVec3.Invalid;
        public LookTargets(IntVec3 c, Map map) { cell = c; }
        public LookTargets(IEnumerable<Thing> things) { targets.AddRange(things); }
        public static implicit operator LookTargets(Thing t) => new LookTargets(t);
        public static implicit operator LookTargets(Pawn p) => new LookTargets(p);
        public static readonly LookTargets Invalid = new LookTargets();
        public bool IsValid => targets.Count > 0 || cell.IsValid;
    }

    public class Message
    {
        public string text;
        public MessageTypeDef def;
        public LookTargets lookTargets;
    }

    public static class Messages
    {
        /// <summary>
        /// Messages are only kept in this list and never expire, whereas RimWorld shows them on
        /// screen and drops them after a while.
        /// </summary>
        public static readonly List<Message> liveMessages = new List<Message>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            liveMessages.Add(new Message { text = text, def = def, lookTargets = lookTargets });
        }

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            Message(text, LookTargets.Invalid, def, historical);
        }
    }

    public abstract class Letter : IExposable
    {
        public LetterDef def;
        public TaggedString Label;
        public LookTargets lookTargets;
        public Faction relatedFaction;
        public virtual TaggedString Text { get; set; }
        public virtual void ExposeData() { }
    }

    public class StandardLetter : Letter
    {
        public TaggedString text;
        public override TaggedString Text { get => text; set => text = value; }
    }

    public class ChoiceLetter : StandardLetter { }

    public class LetterStack
    {
        private readonly List<Letter> letters = new List<Letter>();
        public List<Letter> LettersListForReading => letters;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void ReceiveLetter(Letter let, string debugInfo = null, int delayTicks = 0, bool playSound = true)
        {
            // The letter is added at once and the delay and sound arguments are ignored, whereas
            // RimWorld holds a delayed letter back for delayTicks.
            letters.Add(let);
        }

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null, Faction relatedFaction = null, Quest quest = null, List<ThingDef> hyperlinkThingDefs = null, string debugInfo = null, int delayTicks = 0, bool playSound = true)
        {
            var letter = new StandardLetter { def = textLetterDef, Label = label, text = text, lookTargets = lookTargets, relatedFaction = relatedFaction };
            ReceiveLetter(letter, debugInfo, delayTicks, playSound);
        }
    }

    public class Quest { }

    public static class LetterMaker
    {
        public static Letter MakeLetter(TaggedString label, TaggedString text, LetterDef def, LookTargets lookTargets = null, Faction relatedFaction = null)
            => new StandardLetter { def = def, Label = label, text = text, lookTargets = lookTargets, relatedFaction = relatedFaction };
    }

    public class PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public bool ForceGenerateNewPawn;
        public Gender? FixedGender;
        public IEnumerable<TraitDef> ForcedTraits;
        public DevelopmentalStage DevelopmentalStages;

        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer, int? tile = null,
            bool forceGenerateNewPawn = false, bool allowDead = false, bool allowDowned = false, bool canGeneratePawnRelations = true, bool mustBeCapableOfViolence = false, float colonistRelationChanceFactor = 1f,
            bool forceAddFreeWarmLayerIfNeeded = false, bool allowGay = true, bool allowPregnant = false, bool allowFood = true, bool allowAddictions = true,
            bool inhabitant = false, bool certainlyBeenInCryptosleep = false, bool forceRedressWorldPawnIfFormerColonist = false, bool worldPawnFactionDoesntMatter = false,
            float biocodeWeaponChance = 0f, float biocodeApparelChance = 0f, Pawn extraPawnForExtraRelationChance = null, float relationWithExtraPawnChanceFactor = 1f,
            Predicate<Pawn> validatorPreGear = null, Predicate<Pawn> validatorPostGear = null, IEnumerable<TraitDef> forcedTraits = null, IEnumerable<TraitDef> prohibitedTraits = null,
            float? minChanceToRedressWorldPawn = null, float? fixedBiologicalAge = null, float? fixedChronologicalAge = null, Gender? fixedGender = null,
            string fixedLastName = null, string fixedBirthName = null, object fixedTitle = null, object fixedIdeo = null,
            bool forceNoIdeo = false, bool forceNoBackstory = false, bool forbidAnyTitle = false, bool forceDead = false,
            object forcedXenogenes = null, object forcedEndogenes = null, object forcedXenotype = null, object forcedCustomXenotype = null, object allowedXenotypes = null,
            float forceBaselinerChance = 0f, DevelopmentalStage developmentalStages = DevelopmentalStage.Adult, object pawnKindDefGetter = null, FloatRange? excludeBiologicalAgeRange = null, FloatRange? biologicalAgeRange = null,
            bool forceRecruitable = false, bool dontGiveWeapon = false, bool onlyUseForcedBackstories = false, int maximumAgeTraits = -1, int minimumAgeTraits = 0, bool forceNoGear = false)
        {
            KindDef = kind; Faction = faction; ForceGenerateNewPawn = forceGenerateNewPawn; FixedGender = fixedGender;
            ForcedTraits = forcedTraits; DevelopmentalStages = developmentalStages;
        }
    }

    public enum PawnGenerationContext { All, PlayerStarter, NonPlayer }

    /// <summary>Makes a pawn of the kind's race with a name from small fixed lists.</summary>
    public static class PawnGenerator
    {
        private static readonly string[] firstNames = { "Ada", "Bram", "Cleo", "Dax", "Eli", "Faye", "Gus", "Hana", "Ivo", "Juno", "Kai", "Lena" };
        private static readonly string[] lastNames = { "Stone", "Reed", "Vale", "Frost", "Hart", "Moss", "Quill", "Rowe" };

        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null) => GeneratePawn(new PawnGenerationRequest(kindDef, faction));

        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            // Only the kind, faction, fixed gender and forced traits of the request are used. A
            // humanlike pawn gets the same first name and nickname, and every SkillDef in the
            // database at a level from 0 to 10 inclusive.
            var race = request.KindDef?.race ?? ThingDefOf.Human;
            var pawn = (Pawn)ThingMaker.MakeThing(race);
            pawn.kindDef = request.KindDef;
            pawn.gender = request.FixedGender ?? (Rand.Bool ? Gender.Male : Gender.Female);
            if (pawn.RaceProps.Humanlike)
            {
                string first = firstNames.RandomElement();
                pawn.Name = new NameTriple(first, first, lastNames.RandomElement());
                if (request.ForcedTraits != null) foreach (var t in request.ForcedTraits) pawn.story.traits.GainTrait(new Trait(t));
                foreach (var skill in DefDatabase<SkillDef>.AllDefs) pawn.skills.skills.Add(new SkillRecord { def = skill, levelInt = Rand.RangeInclusive(0, 10) });
            }
            pawn.SetFaction(request.Faction);
            return pawn;
        }
    }

    public static class BaseContent
    {
        public static readonly Texture2D WhiteTex = new Texture2D(1, 1);
        public static readonly Texture2D BadTex = new Texture2D(1, 1);
    }

    /// <summary>Finds a texture file under a running mod's Textures/ folder; null (and an error) when missing.</summary>
    public static class ContentFinder<T> where T : class
    {
        private static readonly Dictionary<string, T> cache = new Dictionary<string, T>();

        public static T Get(string itemPath, bool reportFailure = true)
        {
            // Only textures that were found are cached, so a missing path is searched again, and
            // logs an error again, on every call.
            if (cache.TryGetValue(itemPath, out var found)) return found;
            foreach (var mod in LoadedModManager.RunningModsListForReading)
            {
                string file = System.IO.Path.Combine(mod.RootDir, "Textures", itemPath + ".png");
                // For any T other than Texture2D the result is always null.
                if (System.IO.File.Exists(file) && typeof(T) == typeof(Texture2D))
                {
                    var header = new byte[24];
                    using (var f = System.IO.File.OpenRead(file)) f.Read(header, 0, 24);
                    // Width and height are read big-endian from the PNG IHDR fields at bytes 16 to
                    // 23. The pixels are never loaded, so the texture has the right size but blank
                    // content, whereas RimWorld loads the image itself.
                    int w = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
                    int h = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
                    var tex = new Texture2D(w, h) { name = itemPath };
                    cache[itemPath] = tex as T;
                    return tex as T;
                }
            }
            if (reportFailure) Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            return null;
        }
    }
}

namespace RimWorld
{
    using Verse;
    using UnityEngine;

    public static class FleckMaker
    {
        public static int Count;
        /// <summary>
        /// No fleck appears; each call only raises Count.
        /// </summary>
        public static void ThrowAirPuffUp(Vector3 loc, Map map) { Count++; }
        public static void Static(IntVec3 cell, Map map, FleckDef fleckDef, float scale = 1f) { Count++; }
        public static void Static(Vector3 loc, Map map, FleckDef fleckDef, float scale = 1f) { Count++; }
    }
}

namespace Verse.Sound
{
    public class SoundInfo
    {
        public static SoundInfo OnCamera() => new SoundInfo();
    }

    public static class SoundStarter
    {
        public static int PlayedCount;
        /// <summary>
        /// No sound plays; each call only raises PlayedCount.
        /// </summary>
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) { PlayedCount++; }
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) { PlayedCount++; }
    }
}

namespace Verse.AI
{
    public class MentalStateHandler
    {
        public Pawn pawn;
        public MentalStateDef CurStateDef;
        /// <summary>
        /// A new MentalState is made on each read, so two reads never return the same object,
        /// whereas RimWorld keeps one current state object.
        /// </summary>
        public MentalState CurState => CurStateDef == null ? null : new MentalState { pawn = pawn, def = CurStateDef };

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forceWake = false, bool causedByMood = false, Pawn otherPawn = null, bool transitionSilently = false, bool causedByDamage = false, bool causedByPsycast = false)
        {
            // Only a dead pawn or one already in a mental state is refused, whereas RimWorld also
            // asks the state's worker whether the pawn may start it.
            if (pawn.Dead || CurStateDef != null) return false;
            CurStateDef = stateDef;
            return true;
        }
    }

    public class Job { public JobDef def; }
}


namespace LudeonTK
{
    public enum DebugActionType { Action, ToolMap, ToolMapForPawns, ToolWorld }

    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public string category;
        public string name;
        public DebugActionType actionType;
        public bool requiresRoyalty, requiresIdeology, requiresBiotech;
        public DebugActionAttribute(string category = null, string name = null, bool requiresRoyalty = false, bool requiresIdeology = false, bool requiresBiotech = false, bool requiresAnomaly = false, int displayPriority = 0, bool hideInSubMenu = false)
        {
            // Only category and name are kept, and the requires flags stay false whatever is
            // passed.
            this.category = category; this.name = name;
        }
    }
}
