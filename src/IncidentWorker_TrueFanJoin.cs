/*
 * Runs the true-fan incident with the same flow as the stalker incident: a viewer name is taken, a
 * fan is generated and the viewer is linked to the pawn's name. Here the pawn gets the TrueFan and
 * IronWill traits, high skills and better apparel before spawning. It ends with a positive letter
 * and praise messages in the chat. It returns false only when pawn generation gives null.
 */
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace LanviTro
{
    public class IncidentWorker_TrueFanJoin : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = (Map)parms.target;

            ViewerPoolWorldComponent pool = ViewerPoolWorldComponent.Instance;
            // This default name is used when there is no pool or no viewer is picked.
            string viewerName = "神秘铁粉";
            ViewerIdentity viewer = null;
            if (pool != null)
            {
                viewer = pool.PickViewer(false, true);
                if (viewer != null) viewerName = viewer.name;
            }

            Pawn pawn = FanPawnGenerator.GenerateClothedFan();
            if (pawn == null) return false;

            string rimworldName = pawn.Name?.ToStringFull ?? "???";
            if (viewer != null) viewer.realName = rimworldName;

            // Each trait is added only when its def is found and the pawn does not already have
            // it.
            TraitDef trueFanTrait = TraitDef.Named("LanviTro_TrueFan");
            if (trueFanTrait != null && !pawn.story.traits.HasTrait(trueFanTrait))
                pawn.story.traits.GainTrait(new Trait(trueFanTrait, 0));

            TraitDef ironWill = TraitDef.Named("IronWill");
            if (ironWill != null && !pawn.story.traits.HasTrait(ironWill))
                pawn.story.traits.GainTrait(new Trait(ironWill, 0));

            foreach (SkillDef skill in DefDatabase<SkillDef>.AllDefs)
            {
                SkillRecord record = pawn.skills?.GetSkill(skill);
                if (record != null)
                {
                    // Levels are drawn from 10 to 16 inclusive, well above the stalker range of 2
                    // to 12.
                    int newLevel = Rand.RangeInclusive(10, 16);
                    record.Level = newLevel;
                }
            }

            // Worn apparel below Good is raised to Good; items already Good or better, and items
            // without a quality comp, are left unchanged.
            if (pawn.apparel != null)
            {
                foreach (Apparel ap in pawn.apparel.WornApparel)
                {
                    var comp = ap.TryGetComp<CompQuality>();
                    if (comp != null && comp.Quality < QualityCategory.Good)
                    {
                        comp.SetQuality(QualityCategory.Good, ArtGenerationContext.Colony);
                    }
                }
            }

            IntVec3 spawnCell;
            // With no reachable edge cell the incident fails rather than spawning at a corner.
            if (!RCellFinder.TryFindRandomPawnEntryCell(out spawnCell, map, CellFinder.EdgeRoadChance_Friendly, false, null))
                return false;
            GenSpawn.Spawn(pawn, spawnCell, map);

            // The letter shows "viewerName(Full Name)", the same format as the stalker letter.
            string displayName = viewerName + "(" + rimworldName + ")";
            string title = "LanviTro_TrueFanJoinTitle".Translate();
            string desc = "LanviTro_TrueFanJoinDesc".Translate(displayName);
            Find.LetterStack.ReceiveLetter(title, desc, LetterDefOf.PositiveEvent, new LookTargets(pawn));

            // Chat is skipped when there is no chat component; otherwise there is one green system
            // line and three praise reactions from random usernames.
            if (LiveChatGameComponent.Instance != null)
            {
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统", "[!] " + viewerName + " 是主播的铁粉！真实身份：" + rimworldName + "，带着一身好装备加入殖民地！",
                    new UnityEngine.Color(0.3f, 1f, 0.5f), category: "Event"));
                for (int i = 0; i < 3; i++)
                {
                    string reaction = Rand.Element("铁粉来了！", "这个观众太忠诚了", "主播终于被认可了", "这才是真爱粉", "欢迎铁粉！");
                    string reactorName = UsernameGenerator.GenerateUsername(out _);
                    LiveChatGameComponent.Instance.AddMessage(new ChatMessage(reactorName, reaction,
                        new UnityEngine.Color(0.6f, 0.8f, 0.6f), category: "Praise"));
                }
            }

            return true;
        }
    }
}
