/*
 * Does what the game does for a mod, and no more: loads the host's core Defs and the mod's
 * Defs and Keyed strings, creates the Mod, runs the [StaticConstructorOnStartup] classes, makes a
 * game with a world, factions and a map with colonists, and drives ticks and GUI frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LanviTro;
using LudeonTK;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace LanviTroExample
{
    public class Host
    {
        public string ModRoot;
        public LanviTroMod Mod;
        public Map Map;
        private static bool modLoaded;

        public static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
            return dir?.FullName ?? Directory.GetCurrentDirectory();
        }

        /// <summary>Loads the mod once per process, as the game does at startup.</summary>
        public void LoadMod(string modRoot = null)
        {
            ModRoot = modRoot ?? FindRepoRoot();
            if (modLoaded) { Mod = LanviTroMod.Instance; return; }
            var content = new ModContentPack(ModRoot);
            LoadedModManager.RunningModsListForReading.Add(content);
            DirectXmlLoader.LoadDefsFrom(Path.Combine(ModRoot, "stubs", "Core"));
            DirectXmlLoader.LoadDefsFrom(ModRoot, content);
            DirectXmlLoader.LoadKeyedFrom(ModRoot, LanguageDatabase.activeLanguage);
            DefOfHelper.RebindAllDefOfs();
            Mod = (LanviTroMod)Activator.CreateInstance(typeof(LanviTroMod), content);
            foreach (var t in typeof(LanviTroMod).Assembly.GetTypes().Where(t => t.GetCustomAttribute<StaticConstructorOnStartup>() != null))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            modLoaded = true;
        }

        /// <summary>A new game: world with factions, one map with colonists and some goods.</summary>
        public void NewGame(int colonists = 3)
        {
            var game = new Game();
            Current.Game = game;
            game.World = new World();
            var fm = game.World.factionManager;
            int id = 0;
            foreach (var def in DefDatabase<FactionDef>.AllDefs)
                fm.AllFactions.Add(new Faction { def = def, name = def.label, loadID = id++ });
            foreach (var f in fm.AllFactions.Where(f => !f.IsPlayer && f.def.humanlikeFaction))
                f.leader = PawnGenerator.GeneratePawn(f.def.permanentEnemy ? PawnKindDefOf.Pirate : PawnKindDefOf.Colonist, f);
            MakeComponents(game.World);
            foreach (var t in AllSubclasses(typeof(GameComponent)))
                game.components.Add((GameComponent)Activator.CreateInstance(t, game));

            Map = new Map();
            game.Maps.Add(Map);
            game.CurrentMap = Map;
            for (int i = 0; i < colonists; i++)
            {
                var pawn = PawnGenerator.GeneratePawn(PawnKindDefOf.Colonist, Faction.OfPlayer);
                GenSpawn.Spawn(pawn, new IntVec3(20 + i, 0, 20), Map);
            }
            var stockpile = new SlotGroup();
            for (int x = 24; x <= 28; x++) Map.stockpileCells[new IntVec3(x, 0, 25)] = stockpile;
            GenSpawn.Spawn(MakeStack(ThingDefOf.Silver, 500), new IntVec3(25, 0, 25), Map);
            GenSpawn.Spawn(MakeStack(ThingDefOf.Steel, 200), new IntVec3(26, 0, 25), Map);
            GenSpawn.Spawn(MakeStack(ThingDefOf.RawPotatoes, 60), new IntVec3(27, 0, 25), Map);
            Map.weatherManager.curWeather = DefDatabase<WeatherDef>.AllDefs.FirstOrDefault();
            Current.ProgramState = ProgramState.Playing;
            foreach (var c in game.World.components) c.FinalizeInit(false);
            foreach (var c in game.components) c.FinalizeInit();
            foreach (var c in game.components) c.StartedNewGame();
        }

        private static void MakeComponents(World world)
        {
            foreach (var t in AllSubclasses(typeof(WorldComponent)))
                world.components.Add((WorldComponent)Activator.CreateInstance(t, world));
        }

        private static IEnumerable<Type> AllSubclasses(Type baseType) =>
            typeof(LanviTroMod).Assembly.GetTypes().Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract);

        public static Thing MakeStack(ThingDef def, int count)
        {
            var t = ThingMaker.MakeThing(def);
            t.stackCount = count;
            return t;
        }

        /// <summary>Real time given to background work (HTTP replies) per tick.</summary>
        public int SleepMsPerTick = 1;

        /// <summary>One game tick and one GUI frame, as the game's loop runs them.</summary>
        public void Tick(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                Find.TickManager.DoSingleTick();
                Time.Advance(1f / 60f);
                Frame();
                if (SleepMsPerTick > 0) System.Threading.Thread.Sleep(SleepMsPerTick);
            }
        }

        public void Frame()
        {
            Widgets.ClearDrawn();
            LongEventHandler.RunQueued();
            foreach (var c in Current.Game.components) c.GameComponentOnGUI();
            Find.PlaySettings.DoPlaySettingsGlobalControls(new WidgetRow(Screen.width - 200f, Screen.height - 40f), false);
            Find.WindowStack.WindowStackOnGUI();
            Find.WindowStack.WindowsUpdate();
        }

        /// <summary>Ticks until the condition holds or maxTicks have passed.</summary>
        public bool TickUntil(Func<bool> condition, int maxTicks)
        {
            for (int i = 0; i < maxTicks; i++)
            {
                if (condition()) return true;
                Tick();
            }
            return condition();
        }

        /// <summary>
        /// Enables the stand-ins of the other mods that the compat bridges look for (RimTalk,
        /// RimChat, Phinix), as a player adding them to the mod list would: their assemblies load
        /// and their Mod classes are made. As the game restarts after a change to the mod list, the
        /// compat bridges probe for the mods anew. Then they are left as such a player has them:
        /// Phinix signed in with other players online, and a faction leader talking in RimChat.
        /// </summary>
        public void InstallOtherMods()
        {
            foreach (var (id, assembly) in new[] { ("stand-in.RimTalk", "RimTalk"), ("stand-in.RimChat", "RimChat"), ("stand-in.phinix", "PhinixClient") })
            {
                if (LoadedModManager.RunningModsListForReading.Any(m => m.PackageId == id)) continue;
                var content = new ModContentPack(ModRoot) { PackageId = id, Name = assembly };
                LoadedModManager.RunningModsListForReading.Add(content);
                foreach (var t in Assembly.Load(assembly).GetTypes().Where(t => typeof(Verse.Mod).IsAssignableFrom(t) && !t.IsAbstract))
                    Activator.CreateInstance(t, content);
            }
            ForgetBridgeProbes();
            UseOtherMods();
        }

        /// <summary>Clears the bridges' cached probes, which a restart of the game would clear.</summary>
        public static void ForgetBridgeProbes()
        {
            foreach (var name in new[] { "RimTalkBridge", "RimChatBridge", "PhinixBridge" })
            {
                var bridge = typeof(LanviTroMod).Assembly.GetType("LanviTro.Compat." + name);
                foreach (var f in new[] { "_initAttempted", "_isAvailable", "_settingsChecked" })
                    bridge.GetField(f, BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, false);
            }
        }

        // Kept out of line so the stand-ins' assemblies load only once they are enabled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UseOtherMods()
        {
            var client = PhinixClient.Client.Instance;
            client.Uuid = "me";
            client.users.Clear();
            client.users.Add(new PhinixClient.ImmutableUser { Uuid = "me", DisplayName = "Host Player", LoggedIn = true });
            string[] others = { "RemoteRanger", "TundraTom", "Mirelle", "QuasarQ", "Okonkwo", "Brisketeer", "Lumenwick", "Zephyrine" };
            for (int i = 0; i < others.Length; i++)
                client.users.Add(new PhinixClient.ImmutableUser { Uuid = "u" + i, DisplayName = others[i], LoggedIn = true });
            client.Connected = true;
            RimChat.Social.SocialCircleService.leaderFaction = Find.FactionManager.AllFactions.FirstOrDefault(f => !f.IsPlayer && !f.HostileTo(Faction.OfPlayer) && f.leader != null);
        }

        /// <summary>Starts the stand-in chat service on 127.0.0.1 and points the mod's settings at it.</summary>
        public LanviTroStubs.ChatService StartChatService(int port = 0, string apiKey = "stand-in-key")
        {
            var service = new LanviTroStubs.ChatService(port, apiKey);
            LanviTroSettings.UseNetworkAPI = true;
            LanviTroSettings.APIProvider = LanviTroProvider.OpenAI;
            LanviTroSettings.EndpointUrl = service.EndpointUrl;
            LanviTroSettings.APIKey = apiKey;
            LanviTroSettings.APIModel = "stand-in-model";
            return service;
        }

        public void OpenSettings() => Find.WindowStack.Add(new Dialog_ModSettings(Mod));

        public void OpenChat() => LiveChatGameComponent.Instance.OpenChatWindow();

        /// <summary>Queues a click on a label or texture name and runs one GUI frame.</summary>
        public bool Click(string label)
        {
            Widgets.QueuedClick = label;
            Widgets.ClickHandled = false;
            Frame();
            bool handled = Widgets.ClickHandled || Widgets.QueuedClick == null;
            Widgets.QueuedClick = null;
            return handled;
        }

        /// <summary>Types into the field-th text field drawn in a frame (0 is the first).</summary>
        public void Type(string text, int field = 0)
        {
            Widgets.QueuedText = text;
            Widgets.QueuedTextField = field;
            Frame();
            Widgets.QueuedText = null;
        }

        /// <summary>Places a building as the player would, next to the stockpile.</summary>
        public Thing Build(string defName)
        {
            var thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
            thing.SetFaction(Faction.OfPlayer);
            return GenSpawn.Spawn(thing, new IntVec3(30, 0, 30), Map);
        }

        /// <summary>Runs the gizmo with this label from any spawned thing on the map.</summary>
        public bool UseGizmo(string label)
        {
            foreach (var thing in Map.listerThings.AllThings.ToList())
                foreach (var g in thing.GetGizmos().OfType<Command>())
                    if (g.defaultLabel == label && !g.disabled) { g.ProcessInput(Event.current); return true; }
            return false;
        }

        public bool FireIncident(string defName)
        {
            var def = DefDatabase<IncidentDef>.GetNamed(defName);
            return def.Worker.TryExecute(new IncidentParms { target = Map, points = StorytellerUtility.DefaultThreatPointsNow(Map) });
        }

        public static IEnumerable<(string name, MethodInfo method)> DebugActions() =>
            typeof(LanviTroMod).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (attr: m.GetCustomAttribute<DebugActionAttribute>(), m))
                .Where(x => x.attr != null).Select(x => (x.attr.name ?? x.m.Name, x.m));

        public bool RunDebugAction(string name)
        {
            var action = DebugActions().FirstOrDefault(a => a.name == name || a.method.Name == name);
            if (action.method == null) return false;
            action.method.Invoke(null, null);
            return true;
        }

        /// <summary>Saves the game's and the world's components to an XML file.</summary>
        public void Save(string path)
        {
            Scribe.SaveToFile(path, "savegame", () =>
            {
                var gc = Current.Game.components;
                var wc = Current.Game.World.components;
                Scribe_Collections.Look(ref gc, "gameComponents", LookMode.Deep);
                Scribe_Collections.Look(ref wc, "worldComponents", LookMode.Deep);
            });
        }

        /// <summary>Loads the components back into the running game (same maps and factions).</summary>
        public void Load(string path)
        {
            List<GameComponent> gc = null;
            List<WorldComponent> wc = null;
            Scribe.LoadFromFile(path, () =>
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    Scribe_Collections.Look(ref gc, "gameComponents", LookMode.Deep, Current.Game);
                    Scribe_Collections.Look(ref wc, "worldComponents", LookMode.Deep, Current.Game.World);
                }
                else
                {
                    Scribe_Collections.Look(ref gc, "gameComponents", LookMode.Deep);
                    Scribe_Collections.Look(ref wc, "worldComponents", LookMode.Deep);
                }
            });
            Current.Game.components = gc;
            Current.Game.World.components = wc;
            foreach (var c in wc) c.FinalizeInit(true);
            foreach (var c in gc) c.FinalizeInit();
            foreach (var c in gc) c.LoadedGame();
        }

        public List<string> ChatLines() =>
            LiveChatGameComponent.Instance?.messages.Select(m => $"{m.username}: {m.text}").ToList() ?? new List<string>();
        public List<string> Letters() => Find.LetterStack.LettersListForReading.Select(l => $"{l.Label.RawText}: {l.Text.RawText}").ToList();
        public List<string> MessagesShown() => Messages.liveMessages.Select(m => m.text).ToList();
        public List<string> WindowLabels() => Find.WindowStack.Windows.Select(w => w.GetType().Name).ToList();
    }
}
