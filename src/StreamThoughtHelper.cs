/*
 * Turns audience changes and stream events into mood memories for colonists. Tick adds the
 * stream-active memory when the audience rises above zero and removes it when the audience falls
 * back to zero. Every 600 calls, it also compares the audience with the previous sample to fire
 * the surge or drop memory. The event methods each apply one memory to free colonists on the
 * current map.
 */
using RimWorld;
using Verse;

namespace LanviTro
{
    public static class StreamThoughtHelper
    {
        /// <summary>
        /// These are static fields, so they belong to the process rather than to a save or map.
        /// lastAudienceCount holds the sample that the next surge check compares against.
        /// </summary>
        private static bool lastStreamActive = false;
        private static int lastAudienceCount = 0;
        private static int surgeCheckCooldown = 0;

        public static void Tick()
        {
            var comp = LiveChatGameComponent.Instance;
            if (comp == null) return;
            
            var sim = comp.audienceSimulator;
            if (sim == null) return;

            bool currentStreamActive = sim.currentAudience > 0;
            
            if (currentStreamActive != lastStreamActive)
            {
                lastStreamActive = currentStreamActive;
                if (currentStreamActive)
                {
                    ApplyThoughtToAll(LanviTroThoughtDefOf.LanviTro_StreamActive);
                    // Seeding the sample on activation makes the first surge check see a delta of
                    // zero rather than the whole audience.
                    lastAudienceCount = sim.currentAudience;
                }
                else
                {
                    RemoveThoughtFromAll(LanviTroThoughtDefOf.LanviTro_StreamActive);
                    lastAudienceCount = 0;
                }
            }

            // Example: a sample of 20 and an audience of 40 give delta 20, which fires a surge
            // because at least 30 viewers are present. A sample of 25 and an audience of 14 give
            // delta -11 from a base of at least 20, which fires a drop. The sample is refreshed on
            // every check either way.
            if (currentStreamActive && surgeCheckCooldown <= 0)
            {
                surgeCheckCooldown = 600;
                int delta = sim.currentAudience - lastAudienceCount;
                
                if (delta >= 15 && sim.currentAudience >= 30)
                {
                    OnViewersSurge();
                }
                else if (delta <= -10 && lastAudienceCount >= 20)
                {
                    OnViewersDropped();
                }
                
                lastAudienceCount = sim.currentAudience;
            }
            
            // The decrement runs in the same call that set 600, so checks land exactly 600 calls
            // apart.
            if (surgeCheckCooldown > 0)
                surgeCheckCooldown--;
        }

        public static void OnBigTip()
        {
            ApplyThoughtToAll(LanviTroThoughtDefOf.LanviTro_GotBigTip);
        }

        public static void OnPKWon()
        {
            ApplyThoughtToAll(LanviTroThoughtDefOf.LanviTro_PKWon);
        }

        public static void OnPKLost()
        {
            ApplyThoughtToAll(LanviTroThoughtDefOf.LanviTro_PKLost);
        }

        public static void OnViewersSurge()
        {
            ApplyThoughtToAll(LanviTroThoughtDefOf.LanviTro_ViewersSurge);
        }

        public static void OnViewersDropped()
        {
            ApplyThoughtToAll(LanviTroThoughtDefOf.LanviTro_ViewersDropped);
        }

        public static void OnHaterRaid()
        {
            ApplyThoughtToAll(LanviTroThoughtDefOf.LanviTro_HaterRaid);
        }

        public static void ApplyThoughtToAll(ThoughtDef thoughtDef)
        {
            if (thoughtDef == null) return;
            
            var map = Find.CurrentMap;
            if (map == null) return;
            
            // Dead and downed colonists and psychopaths are skipped, and only the current map is
            // affected, so colonists elsewhere gain nothing.
            foreach (var pawn in map.mapPawns.FreeColonistsSpawned)
            {
                if (pawn.Dead || pawn.Downed) continue;
                if (pawn.needs?.mood?.thoughts?.memories == null) continue;
                if (pawn.story.traits.HasTrait(TraitDefOf.Psychopath)) continue;
                
                pawn.needs.mood.thoughts.memories.TryGainMemory(thoughtDef);
            }
        }

        public static void RemoveThoughtFromAll(ThoughtDef thoughtDef)
        {
            if (thoughtDef == null) return;
            
            var map = Find.CurrentMap;
            if (map == null) return;
            
            // Unlike ApplyThoughtToAll, removal does not skip downed colonists or psychopaths.
            foreach (var pawn in map.mapPawns.FreeColonistsSpawned)
            {
                if (pawn.needs?.mood?.thoughts?.memories == null) continue;
                pawn.needs.mood.thoughts.memories.RemoveMemoriesOfDef(thoughtDef);
            }
        }
    }
}
