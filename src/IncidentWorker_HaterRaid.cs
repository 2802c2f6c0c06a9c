/*
 * Runs a hater raid. A hostile humanlike faction is chosen, and pirate-kind pawns are generated in
 * a number scaled from the incident points. Each pawn is named after one generated username. All
 * the raiders spawn on one entry cell under a single assault lord. A threat letter, a
 * stream-thought hook and chat messages follow, and the incident always returns true.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace LanviTro
{
    public class IncidentWorker_HaterRaid : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = (Map)parms.target;

            ViewerPoolWorldComponent pool = ViewerPoolWorldComponent.Instance;
            // This default stays only when there is no pool; otherwise a random username replaces
            // it, and the pool itself is not used further.
            string leaderName = "黑粉";
            if (pool != null)
            {
                leaderName = UsernameGenerator.GenerateUsername(out _);
            }

            // Divides points by 100, rounds to the nearest integer and clamps to 3..8. For
            // example, 250 gives 2.5, which Mathf.RoundToInt rounds to the even 2, and that is
            // clamped up to 3; 1200 gives 12, which is clamped to 8.
            int raiderCount = Mathf.Clamp(Mathf.RoundToInt(parms.points / 100f), 3, 8);

            // The faction is chosen in order: pirates if they are humanlike, then the first
            // humanlike faction hostile to the player, then any humanlike faction.
            Faction raiderFaction = Faction.OfPirates;
            if (raiderFaction == null || !raiderFaction.def.humanlikeFaction)
            {
                raiderFaction = Find.FactionManager.AllFactions.FirstOrDefault(f => f.def.humanlikeFaction && f.HostileTo(Faction.OfPlayer));
            }
            if (raiderFaction == null)
            {
                raiderFaction = Find.FactionManager.AllFactions.FirstOrDefault(f => f.def.humanlikeFaction);
            }

            List<Pawn> raiders = new List<Pawn>();
            for (int i = 0; i < raiderCount; i++)
            {
                Pawn raider = PawnGenerator.GeneratePawn(PawnKindDefOf.Pirate, raiderFaction);
                // Names run from suffix 1 to raiderCount, all sharing the leader name.
                raider.Name = new NameSingle(leaderName + "_黑粉" + (i + 1));
                raiders.Add(raider);
            }

            IntVec3 spawnCell;
            // With no reachable edge cell the incident fails rather than spawning at a corner.
            if (!RCellFinder.TryFindRandomPawnEntryCell(out spawnCell, map, CellFinder.EdgeRoadChance_Animal, false, null))
                return false;
            // Every raider spawns on the same cell.
            foreach (Pawn raider in raiders)
            {
                GenSpawn.Spawn(raider, spawnCell, map);
            }

            // One lord runs an assault-colony job for the whole group, so the raiders act
            // together.
            LordMaker.MakeNewLord(raiderFaction, new LordJob_AssaultColony(raiderFaction, true, false, false, false, true, false, false), map, raiders);

            string taunt = Rand.Element("主播退网！", "垃圾主播！", "还我血汗钱！", "假药害人！", "诈骗岛！");

            string title = "LanviTro_HaterRaidTitle".Translate();
            string desc = "LanviTro_HaterRaidDesc".Translate(taunt);
            Find.LetterStack.ReceiveLetter(title, desc, LetterDefOf.ThreatBig, new LookTargets(raiders));

            StreamThoughtHelper.OnHaterRaid();

            if (LiveChatGameComponent.Instance != null)
            {
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统", "[!] " + raiderCount + "个黑粉组成袭击队！喊着「" + taunt + "」",
                    new UnityEngine.Color(1f, 0.3f, 0.3f), category: "Event"));
                // Five chat reactions are posted, two more than the fan incidents post.
                for (int i = 0; i < 5; i++)
                {
                    string reaction = Rand.Element("保护主播！", "黑粉滚粗！", "报警了！", "主播快跑", "弹幕护体！");
                    string reactorName = UsernameGenerator.GenerateUsername(out _);
                    LiveChatGameComponent.Instance.AddMessage(new ChatMessage(reactorName, reaction,
                        new UnityEngine.Color(0.8f, 0.8f, 0.8f), category: "Exclaim"));
                }
            }

            return true;
        }
    }
}
