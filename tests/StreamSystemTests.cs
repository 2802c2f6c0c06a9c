/*
 * Runs stream features on a new game. It covers tips that add silver and letters, the super rocket
 * trail and gift labels, and a PK run to its rewards. It also checks that PK task progress counts
 * only work by player pawns, that a viewer rises to Captain, and that faction fan badges appear in
 * chat. Tests that change static state put it back in finally blocks.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace LanviTro.Tests
{
    [Collection("game")]
    public class StreamSystemTests
    {
        [Fact]
        public void GameEventsBringTipsWithSilverEffectsAndALetter()
        {
            var host = TestGame.Start();
            float chance = LanviTroSettings.TipChance;
            // A tip chance of 1 makes every tip roll succeed; the old value is restored in
            // finally.
            LanviTroSettings.TipChance = 1f;
            try
            {
                int silver = host.Map.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(t => t.stackCount);
                int letters = host.Letters().Count;
                // Fires the incident up to 20 times with 6000 ticks after each, stopping as soon
                // as the map's silver total rises.
                for (int i = 0; i < 20 && host.Map.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(t => t.stackCount) == silver; i++)
                {
                    host.FireIncident("LanviTro_TrueFanJoin");
                    host.Tick(6000);
                }
                Assert.True(host.Map.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(t => t.stackCount) > silver);
                Assert.True(host.Letters().Count > letters);
                // A super rocket's flame trail follows the rocket up from the bottom of the screen.
                TipEffectHandler.rocketEffects.Clear();
                // Both effect lists are emptied so the check sees only this rocket's particles.
                TipEffectHandler.fireworkParticles.Clear();
                TipEffectHandler.TriggerSuperRocketEffect("Rocketeer");
                // Moves the test clock forward one second before the effect is updated and drawn.
                UnityEngine.Time.Advance(1f);
                TipEffectHandler.UpdateAndDraw();
                var trail = TipEffectHandler.fireworkParticles.Where(p => p.isRocketTrail && p.lifespan < 1f).ToList(); // not the spark burst
                Assert.NotEmpty(trail);
                // Each trail particle's y must be below half the screen height after that second.
                Assert.All(trail, p => Assert.True(UI.screenHeight - p.y > UI.screenHeight / 2f));
            }
            finally { LanviTroSettings.TipChance = chance; }
        }

        [Fact]
        public void GiftEffectPlaysOverTheStreamAndEnds()
        {
            var host = TestGame.Start();
            // Debug actions are run by their shown label; true means the action was found and ran.
            Assert.True(host.RunDebugAction("测试礼物特效 (Test Gift Effect)"));
            Assert.True(GiftEffectRenderer.HasActiveEffects);
            // Labels start near the bottom and rise; their y counts up from the bottom edge.
            var effects = (System.Collections.IList)typeof(GiftEffectRenderer).GetField("activeEffects", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.All(effects.Cast<object>(), e => Assert.True((float)e.GetType().GetField("y").GetValue(e) < (float)e.GetType().GetField("targetY").GetValue(e)));
            // With no sleep per tick, up to 2000 ticks can pass quickly while waiting for the
            // effects to end.
            host.SleepMsPerTick = 0;
            Assert.True(host.TickUntil(() => !GiftEffectRenderer.HasActiveEffects, 2000));
        }

        [Fact]
        public void PKEndsWithRewardsLetterAndMood()
        {
            var host = TestGame.Start();
            Assert.True(host.RunDebugAction("开始主播PK (Start PK)"));
            Assert.True(StreamPKSystem.IsPKActive);
            // The test expects three boosts to let the PK end within 600 ticks.
            for (int i = 0; i < 3; i++) host.RunDebugAction("PK进度+50% (Boost PK)");
            Assert.True(host.TickUntil(() => !StreamPKSystem.IsPKActive, 600));
            Assert.Contains(host.Letters(), l => l.Contains("PK"));
            // Either outcome passes, as long as the first colonist holds a won or a lost memory.
            Assert.Contains(host.Map.mapPawns.FreeColonistsSpawned[0].needs.mood.thoughts.memories.Memories,
                m => m.def == LanviTroThoughtDefOf.LanviTro_PKWon || m.def == LanviTroThoughtDefOf.LanviTro_PKLost);
        }

        [Fact]
        public void ColonyWorkOnlyOfPlayerPawnsAdvancesThePKTask()
        {
            var host = TestGame.Start();
            StreamPKSystem.StartPK(Faction.OfPirates, 2);
            var task = StreamPKSystem.PlayerTask;
            var colonist = host.Map.mapPawns.FreeColonistsSpawned[0];
            // The pirate is generated but never spawned; it only serves as a worker outside the
            // player faction.
            var pirate = PawnGenerator.GeneratePawn(PawnKindDefOf.Pirate, Faction.OfPirates);
            try
            {
                task.taskType = PKTaskType.CraftItem; task.targetDef = ThingDefOf.Steel; task.currentCount = 0;
                var steel = ThingMaker.MakeThing(ThingDefOf.Steel); steel.stackCount = 3;
                // The same stack of 3 steel counts 0 when a pirate finishes the bill and 3 when
                // the colonist does.
                RecordsUtility.Notify_BillDone(pirate, new System.Collections.Generic.List<Thing> { steel });
                Assert.Equal(0, task.currentCount);
                RecordsUtility.Notify_BillDone(colonist, new System.Collections.Generic.List<Thing> { steel });
                Assert.Equal(3, task.currentCount);

                task.taskType = PKTaskType.MineOre; task.currentCount = 0;
                var rock = (Mineable)GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed("MineableSteel"), colonist.Position, host.Map);
                // Mining one steel rock as the colonist must add 40 to the mining task.
                rock.DestroyMined(colonist);
                Assert.Equal(40, task.currentCount);

                var plantDef = DefDatabase<ThingDef>.GetNamed("PlantPotato");
                task.taskType = PKTaskType.GrowCrops; task.targetDef = plantDef; task.currentCount = 0;
                ((Plant)GenSpawn.Spawn(plantDef, colonist.Position, host.Map)).PlantCollected(colonist, PlantDestructionMode.Cut);
                // Cutting one potato plant counts as one crop grown.
                Assert.Equal(1, task.currentCount);
            }
            finally { StreamPKSystem.Reset(); }
        }

        [Fact]
        public void RegularViewerRisesToCaptainAndChatHearsIt()
        {
            TestGame.Start();
            // Leaves out stock and custom viewers when picking the viewer.
            var viewer = ViewerPoolWorldComponent.Instance.PickViewer(excludeStockAndCustom: true);
            while (viewer.messageCount < 30) viewer.AddMessage();
            // With 30 messages and 60 favor the viewer must be a Captain, and the chat must hold
            // the exact follow line for it.
            viewer.AddFavor(60);
            Assert.Equal(ViewerRank.Captain, viewer.rank);
            Assert.Contains(LiveChatGameComponent.Instance.messages, m => m.text == $"[FOLLOW] {viewer.name} became a Captain!");
        }

        [Fact]
        public void FactionFansWearTheirBadgeInChat()
        {
            var host = TestGame.Start();
            // A badge line starts with a bracket and has "Fan]" before its first colon, in the
            // name part; up to 6000 ticks are allowed for one to appear.
            Assert.True(host.TickUntil(() => host.ChatLines().Any(l => l.StartsWith("[") && l.Split(':')[0].Contains("Fan]")), 6000));
        }
    }
}
