/*
 * Runs a stalker-fan incident that also checks the generated pawn's race through ModCompatHelper.
 * It regenerates the pawn up to five times when the race check fails. The trait, skill, spawn,
 * letter and chat steps are written out here rather than shared with the plain stalker incident.
 * They use the same trait pool, skill range and messages. The incident returns false when no pawn
 * is left.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using LanviTro.Compat;

namespace LanviTro
{
    public class IncidentWorker_ForceStalkerFanJoin : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = (Map)parms.target;

            ViewerPoolWorldComponent pool = ViewerPoolWorldComponent.Instance;
            // This default name stays when there is no pool or no viewer is picked.
            string viewerName = "神秘粉丝";
            ViewerIdentity viewer = null;
            if (pool != null)
            {
                viewer = pool.PickViewer(false, true);
                if (viewer != null) viewerName = viewer.name;
            }

            Pawn pawn = FanPawnGenerator.GenerateClothedFan(null);
            if (pawn == null) return false;

            // After a failed race check, up to five new pawns are generated and the loop stops at
            // the first valid one. If all five fail, the last pawn generated is used anyway; if
            // that last one is null, the null check below ends the incident.
            if (!ModCompatHelper.IsValidRaceForFanEvent(pawn))
            {
                for (int i = 0; i < 5; i++)
                {
                    pawn = FanPawnGenerator.GenerateClothedFan(null);
                    if (pawn != null && ModCompatHelper.IsValidRaceForFanEvent(pawn)) break;
                }
            }
            if (pawn == null) return false;

            string rimworldName = pawn.Name?.ToStringFull ?? "???";
            // Links the picked viewer record to this pawn's full name.
            if (viewer != null) viewer.realName = rimworldName;

            TraitDef stalkerTrait = TraitDef.Named("LanviTro_Stalker");
            if (stalkerTrait != null && !pawn.story.traits.HasTrait(stalkerTrait))
                pawn.story.traits.GainTrait(new Trait(stalkerTrait, 0));

            TraitDef[] extraTraits = new[]
            {
                TraitDef.Named("Jealous"),
                TraitDef.Named("Depressive"),
                TraitDef.Named("Nervous"),
                TraitDef.Named("Pyromaniac"),
                TraitDef.Named("Bloodlust"),
            };
            // The five candidates are shuffled and one or two missing ones are added; a GainTrait
            // that throws is not counted, so a later candidate takes its place.
            List<TraitDef> candidates = extraTraits.OrderBy(_ => Rand.Value).ToList();
            int addCount = Rand.RangeInclusive(1, 2);
            int added = 0;
            foreach (TraitDef t in candidates)
            {
                if (added >= addCount) break;
                if (t != null && !pawn.story.traits.HasTrait(t))
                {
                    try { pawn.story.traits.GainTrait(new Trait(t, 0)); added++; } catch { }
                }
            }

            // Every skill record is set to a level from 2 to 12 inclusive.
            foreach (SkillDef skill in DefDatabase<SkillDef>.AllDefs)
            {
                SkillRecord record = pawn.skills?.GetSkill(skill);
                if (record != null)
                {
                    int newLevel = Rand.RangeInclusive(2, 12);
                    record.Level = newLevel;
                }
            }

            // The pawn is spawned at a friendly-style entry cell on the target map.
            IntVec3 spawnCell;
            RCellFinder.TryFindRandomPawnEntryCell(out spawnCell, map, CellFinder.EdgeRoadChance_Friendly, false, null);
            GenSpawn.Spawn(pawn, spawnCell, map);

            string displayName = viewerName + "(" + rimworldName + ")";
            string title = "LanviTro_StalkerJoinTitle".Translate();
            string desc = "LanviTro_StalkerJoinDesc".Translate(displayName);
            Find.LetterStack.ReceiveLetter(title, desc, LetterDefOf.NeutralEvent, new LookTargets(pawn));

            // Chat is skipped when there is no chat component; otherwise there is one system line
            // and three alarmed reactions.
            if (LiveChatGameComponent.Instance != null)
            {
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统", "[!] " + viewerName + "找到了主播的殖民地...但好像有点不对劲。真实身份：" + rimworldName,
                    new UnityEngine.Color(1f, 0.6f, 0.3f), category: "Event"));
                for (int i = 0; i < 3; i++)
                {
                    string reaction = Rand.Element("这个观众有点可怕...", "私生饭？！", "主播快跑", "我感觉到危险了", "这个人的眼神不太对");
                    string reactorName = UsernameGenerator.GenerateUsername(out _);
                    LiveChatGameComponent.Instance.AddMessage(new ChatMessage(reactorName, reaction,
                        new UnityEngine.Color(0.9f, 0.7f, 0.5f), category: "Exclaim"));
                }
            }

            return true;
        }
    }
}
