/*
 * Builds a cached list of humanlike pawn kinds and uses it to create one fan pawn for the player
 * faction. The cache is split into human kinds and non-human kinds, and non-human kinds are picked
 * 80% of the time when any exist. The cache is static and shared by every caller. It is filled on
 * the first GenerateClothedFan call, or earlier by an explicit RebuildRaceCache call. If
 * generation throws, a plain Colonist request is tried instead, and null comes back only if that
 * also fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace LanviTro
{
    internal static class FanPawnGenerator
    {
        /// <summary>
        /// Human kinds are kept here; after a rebuild this list is never empty, because Colonist is
        /// added when nothing else qualified.
        /// </summary>
        private static List<PawnKindDef> baseGameKinds = new List<PawnKindDef>();
        private static List<PawnKindDef> alienKinds = new List<PawnKindDef>();
        /// <summary>
        /// Set only at the end of RebuildRaceCache; GenerateClothedFan rebuilds when it is false,
        /// and nothing here sets it back to false.
        /// </summary>
        private static bool cacheInitialized;

        /// <summary>
        /// Both lists are cleared first, so calling this again replaces the cache instead of adding
        /// duplicates.
        /// </summary>
        internal static void RebuildRaceCache()
        {
            baseGameKinds.Clear();
            alienKinds.Clear();

            // Keeps kinds whose race is humanlike, not mechanoid flesh and not an anomaly entity,
            // grouped by race ThingDef; the null-conditional chain drops kinds with no race.
            var groups = DefDatabase<PawnKindDef>.AllDefs
                .Where(k => k.race?.race?.Humanlike == true
                    && k.race.race.FleshType != FleshTypeDefOf.Mechanoid
                    && !k.race.race.IsAnomalyEntity)
                .GroupBy(k => k.race)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var kv in groups)
            {
                ThingDef race = kv.Key;
                List<PawnKindDef> kinds = kv.Value;

                // The Human race keeps only the first kind of its group, but other races keep
                // every kind, so a race with three kinds gets three times the pick weight of a
                // race with one.
                if (race == ThingDefOf.Human)
                    baseGameKinds.Add(kinds.First());
                else
                    alienKinds.AddRange(kinds);
            }

            // Scans pawns on loaded maps for humanlike races the first pass filtered out, adding
            // the first kind found for each such race; activeRaces makes each race count once per
            // rebuild.
            var allMaps = Find.Maps;
            if (allMaps != null)
            {
                var activeRaces = new HashSet<ThingDef>();
                foreach (Map map in allMaps)
                {
                    foreach (Pawn pawn in map.mapPawns.AllPawns)
                    {
                        if (pawn.def?.race?.Humanlike != true) continue;
                        if (!activeRaces.Add(pawn.def)) continue;
                        if (groups.ContainsKey(pawn.def)) continue;
                        var kind = DefDatabase<PawnKindDef>.AllDefs
                            .FirstOrDefault(k => k.race == pawn.def);
                        if (kind != null)
                        {
                            if (pawn.def == ThingDefOf.Human)
                                baseGameKinds.Add(kind);
                            else
                                alienKinds.Add(kind);
                        }
                    }
                }
            }

            // Keeps RandomElement in GenerateClothedFan from drawing from an empty list.
            if (baseGameKinds.Count == 0)
                baseGameKinds.Add(PawnKindDefOf.Colonist);

            cacheInitialized = true;
            Log.Message($"[LanviTro] Race cache: {baseGameKinds.Count} base kinds, {alienKinds.Count} alien kinds");
        }

        internal static Pawn GenerateClothedFan(Gender? fixedGender = null)
        {
            // Unless the caller fixes the gender, 20% of fans are male and 80% are female.
            Gender? gender = fixedGender ?? (Rand.Chance(0.2f) ? Gender.Male : Gender.Female);

            if (!cacheInitialized)
                RebuildRaceCache();

            PawnKindDef kindDef;
            if (alienKinds.Count > 0 && Rand.Chance(0.8f))
                kindDef = alienKinds.RandomElement();
            else
                kindDef = baseGameKinds.RandomElement();

            // The request puts the pawn in the player faction as an adult of the chosen gender and
            // passes a trait list holding Psychopath; the pawn is generated here and is not
            // spawned.
            PawnGenerationRequest request = new PawnGenerationRequest(
                kindDef, Faction.OfPlayer, PawnGenerationContext.NonPlayer, null,
                true, false, false, true, false, 0.1f,
                true, true, false, true, true,
                false, false, false, false,
                0f, 0f, null, 1f,
                null, null, null, new List<TraitDef> { TraitDefOf.Psychopath },
                null, null, null, gender,
                null, null, null, null,
                false, false, false, false,
                null, null, null, null, null,
                0f, DevelopmentalStage.Adult, null, null, null,
                false, false, false, -1, 0, false);

            // On an exception the kind is logged and a simpler Colonist request without the trait
            // list is tried; if that throws too, the result is null, which callers must check.
            try
            {
                return PawnGenerator.GeneratePawn(request);
            }
            catch (Exception ex)
            {
                Log.Warning($"[LanviTro] Failed to generate fan pawn ({kindDef?.defName}): {ex.Message}");
                try
                {
                    return PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                        PawnKindDefOf.Colonist, Faction.OfPlayer, PawnGenerationContext.NonPlayer, null,
                        true, false, false, true, false, 1f,
                        false, true, false, true, true,
                        false, false, false, false,
                        0f, 0f, null, 1f,
                        null, null, null, null,
                        null, null, null, gender,
                        null, null, null, null,
                        false, false, false, false,
                        null, null, null, null, null,
                        0f, DevelopmentalStage.Adult, null, null, null,
                        false, false, false, -1, 0, false));
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
