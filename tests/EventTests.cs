/*
 * Runs game events end to end, each test on a new game. It covers fan incidents that spawn pawns
 * with letters, each host hook turning a game event into chat, and every debug action running
 * without logged errors. It also covers food sabotage, the public API for messages and heat, and
 * mood memories from stream events. Last come the save and load of chat, viewers, PK and sales,
 * and the mod settings file round trip, including an old tip multiplier being read back as a tip
 * chance.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace LanviTro.Tests
{
    [Collection("game")]
    public class EventTests
    {
        /// <summary>
        /// Both stalker incidents expect the same letter title, so the letter is matched by its
        /// start only.
        /// </summary>
        [Theory]
        [InlineData("LanviTro_HaterRaid", "Haters raid")]
        [InlineData("LanviTro_StalkerFanJoin", "A stalker fan arrives")]
        [InlineData("LanviTro_ForceStalkerFanJoin", "A stalker fan arrives")]
        [InlineData("LanviTro_TrueFanJoin", "A true fan arrives")]
        public void FanIncidentsSpawnPawnsAndSendTheirLetter(string incident, string letterTitle)
        {
            var host = TestGame.Start();
            int pawnsBefore = host.Map.mapPawns.AllPawnsSpawned.Count;
            // FireIncident reports whether the incident ran, and the pawn count before and after
            // shows that it spawned someone.
            Assert.True(host.FireIncident(incident));
            Assert.True(host.Map.mapPawns.AllPawnsSpawned.Count > pawnsBefore);
            Assert.Contains(host.Letters(), l => l.StartsWith(letterTitle));
        }

        [Fact]
        public void HostHooksTurnGameEventsIntoChatReactions()
        {
            var host = TestGame.Start();
            var chat = LiveChatGameComponent.Instance.messages;
            var colonists = host.Map.mapPawns.FreeColonistsSpawned;
            // The default Start gives three colonists, enough for indices 0 to 2 used by the
            // hooks.
            Action[] hooks =
            {
                () => host.FireIncident("LanviTro_TrueFanJoin"),
                () => colonists[0].Kill(),
                () => Find.LetterStack.ReceiveLetter("Visitors", "Traders arrive.", LetterDefOf.NeutralEvent),
                () => new InteractionWorker().Interacted(colonists[1], colonists[2], null, out _, out _, out _, out _),
                () => colonists[1].mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOf.Manhunter, causedByMood: true),
                () => Messages.Message("Bram is starving", MessageTypeDefOf.NegativeEvent),
            };
            for (int i = 0; i < hooks.Length; i++)
            {
                // Clearing before each hook means the count reflects only that hook's reactions,
                // and the hook index names the failing one.
                chat.Clear();
                hooks[i]();
                Assert.True(chat.Count > 0, "hook " + i);
            }
        }

        [Fact]
        public void EveryDebugActionRunsWithoutErrors()
        {
            var host = TestGame.Start();
            host.Tick(300);
            // The log is cleared after the warm-up ticks, so only errors from the debug actions
            // count.
            Log.Lines.Clear();
            var actions = LanviTroExample.Host.DebugActions().ToList();
            // A floor of 30 actions makes the test fail if the action list comes back short.
            Assert.True(actions.Count >= 30);
            foreach (var action in actions)
                Assert.True(host.RunDebugAction(action.name), action.name);
            // The extra ticks let any follow-up work from the actions run before the log is
            // checked.
            host.Tick(60);
            Assert.DoesNotContain(Log.Lines, l => l.StartsWith("[error]"));
        }

        [Fact]
        public void AntiFanSabotageCanSpoilTheColonyFood()
        {
            var host = TestGame.Start();
            var meals = LanviTroExample.Host.MakeStack(DefDatabase<ThingDef>.GetNamed("MealSimple"), 20);
            GenSpawn.Spawn(meals, new IntVec3(24, 0, 25), host.Map);
            meals.SetFaction(Faction.OfPlayer);
            // TrySpoilFood is private and static, so it is fetched by reflection and called with a
            // null target; the test only needs its result to be non-null.
            var spoilFood = typeof(StreamInteractionSystem).GetMethod("TrySpoilFood", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.NotNull(spoilFood.Invoke(null, new object[] { host.Map }));
        }

        [Fact]
        public void PublicApiPostsIntoTheLiveChat()
        {
            TestGame.Start();
            // The message must be in the chat list at once under the given username, with no ticks
            // between.
            LanviTroAPI.PostMessage("hello from another mod", "OtherMod");
            Assert.Contains(LiveChatGameComponent.Instance.messages, m => m.username == "OtherMod" && m.text == "hello from another mod");
            float heat = LanviTroAPI.GetHeatLevel();
            LanviTroAPI.AddHeat(0.3f);
            Assert.True(LanviTroAPI.GetHeatLevel() > heat);
        }

        [Fact]
        public void StreamEventsGiveColonistsTheirMoodMemories()
        {
            var host = TestGame.Start();
            StreamThoughtHelper.OnPKWon();
            Assert.All(host.Map.mapPawns.FreeColonistsSpawned, p =>
                Assert.Equal(1, p.needs.mood.thoughts.memories.NumMemoriesOfDef(LanviTroThoughtDefOf.LanviTro_PKWon)));
        }

        [Fact]
        public void SaveAndLoadKeepChatViewersAndPK()
        {
            var host = TestGame.Start();
            host.Tick(600);
            StreamPKSystem.StartPK(Faction.OfPirates, 2);
            LivestreamSalesManager.Instance.salesItems.Add(new SalesItem(ThingDefOf.Steel, 7, 3));
            // A unique temp file keeps runs apart; it is deleted right after loading.
            string path = Path.Combine(Path.GetTempPath(), "lanvitro-test-" + Guid.NewGuid() + ".xml");
            var lines = host.ChatLines();
            // Viewers are compared as name, short id and rank joined into one string.
            var viewers = ViewerPoolWorldComponent.Instance.GetRegularViewers().Select(v => v.name + v.ShortId + v.rank).ToList();
            var task = StreamPKSystem.PlayerTask;
            int shownAudience = LiveChatGameComponent.Instance.audienceSimulator.GetDisplayAudience();
            host.Save(path);
            // The saved file must store the audience shown at save time under
            // lastSavedDisplayAudience.
            Assert.Equal(shownAudience.ToString(), System.Xml.Linq.XDocument.Load(path).Descendants("lastSavedDisplayAudience").Single().Value);
            // The PK system is reset before loading, so an active PK afterwards must come from the
            // file.
            StreamPKSystem.Reset();
            host.Load(path);
            File.Delete(path);
            // The loaded chat must begin with the saved lines; lines added after loading are
            // allowed past them.
            Assert.Equal(lines, host.ChatLines().Take(lines.Count));
            // Every saved viewer must come back; the loaded set may hold more.
            Assert.Subset(ViewerPoolWorldComponent.Instance.GetRegularViewers().Select(v => v.name + v.ShortId + v.rank).ToHashSet(), viewers.ToHashSet());
            Assert.True(StreamPKSystem.IsPKActive);
            Assert.Equal(task.targetDef, StreamPKSystem.PlayerTask.targetDef);
            Assert.Equal(task.requiredCount, StreamPKSystem.PlayerTask.requiredCount);
            var item = LivestreamSalesManager.Instance.salesItems.Single();
            // Def, count and price are compared together as one tuple.
            Assert.Equal((ThingDefOf.Steel, 7, 3), (item.thingDef, item.count, item.pricePerUnit));
        }

        [Fact]
        public void ModSettingsRoundTripThroughTheSettingsFile()
        {
            var host = TestGame.Start();
            LanviTroSettings.APIModel = "round-trip-model";
            LanviTroSettings.TipChance = 0.5f;
            LanviTroSettings.APIProvider = LanviTroProvider.DeepSeek;
            CustomViewerManager.AddViewer("SavedViewer", "a loyal lurker");
            // Writes to the per-run config folder that TestGame sets up; the values are then
            // changed so the read must restore the written ones.
            host.Mod.WriteSettings();
            CustomViewerManager.ClearAll();
            LanviTroSettings.APIModel = "";
            LanviTroSettings.APIProvider = LanviTroProvider.Google;
            LoadedModManager.ReadModSettings<LanviTroSettings>(host.Mod.Content.PackageId, host.Mod.GetType().Name);
            Assert.Equal("round-trip-model", LanviTroSettings.APIModel);
            Assert.Equal(LanviTroProvider.DeepSeek, LanviTroSettings.APIProvider);
            Assert.Contains(CustomViewerManager.CustomViewers, v => v.name == "SavedViewer" && v.personality == "a loyal lurker");
            LanviTroSettings.APIModel = "";
            // An old file with the tip multiplier and no tip chance keeps the migrated chance.
            string path = Path.Combine(LoadedModManager.ConfigFolder, $"Mod_{host.Mod.Content.PackageId}_{host.Mod.GetType().Name}.xml");
            var file = System.Xml.Linq.XDocument.Load(path);
            // Swaps TipChance for an old TipChanceMultiplier of 2; after reading, the chance must
            // be 0.6 to three decimal places.
            file.Descendants("TipChance").Single().ReplaceWith(new System.Xml.Linq.XElement("TipChanceMultiplier", "2"));
            file.Save(path);
            LoadedModManager.ReadModSettings<LanviTroSettings>(host.Mod.Content.PackageId, host.Mod.GetType().Name);
            Assert.Equal(0.6f, LanviTroSettings.TipChance, 3);
            // Sets the chance back to 0.3 after the migration check.
            LanviTroSettings.TipChance = 0.3f;
        }
    }
}
