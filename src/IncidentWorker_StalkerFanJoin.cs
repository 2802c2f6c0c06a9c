/*
 * Runs the stalker-fan incident. A viewer name is taken from the pool, a fan pawn is generated,
 * and the pawn's full in-game name is written back to that viewer. The pawn then gets the stalker
 * trait, one or two random negative traits and rerolled skills, and is spawned at an entry cell. A
 * neutral letter and several chat messages follow. The incident returns false only when pawn
 * generation gives null.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace LanviTro
{
    public class IncidentWorker_StalkerFanJoin : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = (Map)parms.target;

            ViewerPoolWorldComponent pool = ViewerPoolWorldComponent.Instance;
            // This default name stays when there is no pool or the pool returns no viewer.
            string viewerName = "神秘粉丝";
            ViewerIdentity viewer = null;
            if (pool != null)
            {
                viewer = pool.PickViewer(false, true);
                if (viewer != null) viewerName = viewer.name;
            }

            Pawn pawn = FanPawnGenerator.GenerateClothedFan();
            if (pawn == null) return false;
            string rimworldName = pawn.Name?.ToStringFull ?? "???";
            // Writes the pawn's name onto the shared viewer record, linking that viewer to this
            // pawn.
            if (viewer != null) viewer.realName = rimworldName;

            // Traits and skills are changed before spawning, so the pawn arrives on the map
            // already set up.
            SetupStalkerFan(pawn);

            IntVec3 spawnCell;
            RCellFinder.TryFindRandomPawnEntryCell(out spawnCell, map, CellFinder.EdgeRoadChance_Friendly, false, null);
            GenSpawn.Spawn(pawn, spawnCell, map);

            // Forms "viewerName(Full Name)" for the letter text.
            string displayName = viewerName + "(" + rimworldName + ")";
            Find.LetterStack.ReceiveLetter(
                "LanviTro_StalkerJoinTitle".Translate(),
                "LanviTro_StalkerJoinDesc".Translate(displayName),
                LetterDefOf.NeutralEvent,
                new LookTargets(pawn));

            // Chat is skipped when there is no chat component; otherwise there is one system line
            // and then three reactions, each with a fresh random username.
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

        /// <summary>
        /// Adds LanviTro_Stalker unless the pawn already has it. Then it shuffles five candidate
        /// traits by random key and adds the first one or two the pawn lacks. A GainTrait that
        /// throws is swallowed and not counted, so the next candidate is tried instead. For
        /// example, with addCount 2 and Jealous already present, Jealous is skipped and the next
        /// two candidates are added.
        /// </summary>
        private void SetupStalkerFan(Pawn pawn)
        {
            TraitDef stalkerTrait = TraitDef.Named("LanviTro_Stalker");
            if (stalkerTrait != null && !pawn.story.traits.HasTrait(stalkerTrait))
            {
                pawn.story.traits.GainTrait(new Trait(stalkerTrait, 0));
            }

            TraitDef[] extraTraits = new[]
            {
                TraitDef.Named("Jealous"),
                TraitDef.Named("Depressive"),
                TraitDef.Named("Nervous"),
                TraitDef.Named("Pyromaniac"),
                TraitDef.Named("Bloodlust"),
            };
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

            // Every skill the pawn has is set to a level from 2 to 12 inclusive, replacing the
            // generated level; pawns with no skills are left unchanged.
            foreach (SkillDef skill in DefDatabase<SkillDef>.AllDefs)
            {
                SkillRecord record = pawn.skills?.GetSkill(skill);
                if (record != null)
                {
                    int newLevel = Rand.RangeInclusive(2, 12);
                    record.Level = newLevel;
                }
            }
        }
    }
}
