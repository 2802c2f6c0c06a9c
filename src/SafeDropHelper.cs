/*
 * Chooses a map cell for delivering goods and places them there. Things go by drop pod when the
 * chosen cell is unroofed and has a drop spot nearby, and are placed on the ground otherwise.
 * GetBestDropCell tries the trade drop spot first, then the livestream display, then a random
 * powered orbital trade beacon, and returns IntVec3.Invalid if all of these fail. SafeDropThing
 * and SafeDropSilver both pass their goods on to SafeDropThings.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace LanviTro
{
    public static class SafeDropHelper
    {
        /// <summary>
        /// Same display lookup as the middle step of GetBestDropCell: it takes the manager's
        /// display if it is on this map, else the first display of that def found on the map.
        /// </summary>
        public static IntVec3 GetLivestreamDropCell(Map map)
        {
            var mgr = LivestreamSalesManager.Instance;
            if (mgr?.display != null && mgr.display.Map == map)
                return mgr.display.Position;
            
            var displays = map.listerThings.ThingsOfDef(
                DefDatabase<ThingDef>.GetNamed("LanviTro_LivestreamDisplay"));
            if (displays.Count > 0)
                return displays[0].Position;
            
            return IntVec3.Invalid;
        }

        public static IntVec3 GetBestDropCell(Map map)
        {
            // If the trade-spot lookup throws, the exception is swallowed and the search falls
            // through to the display and beacon fallbacks.
            try
            {
                var tradeSpot = DropCellFinder.TradeDropSpot(map);
                if (tradeSpot.IsValid)
                {
                    // A proper drop spot near the trade spot is preferred, but the raw trade spot
                    // is still returned when none is found.
                    if (DropCellFinder.TryFindDropSpotNear(tradeSpot, map, out IntVec3 spot, false, false, false))
                        return spot;
                    return tradeSpot;
                }
            }
            catch
            {
            }

            var mgr = LivestreamSalesManager.Instance;
            if (mgr?.display != null && mgr.display.Map == map)
                return mgr.display.Position;
            
            var displays = map.listerThings.ThingsOfDef(
                DefDatabase<ThingDef>.GetNamed("LanviTro_LivestreamDisplay"));
            if (displays.Count > 0)
                return displays[0].Position;
            
            try
            {
                var beacons = Building_OrbitalTradeBeacon.AllPowered(map).ToList();
                if (beacons.Count > 0)
                {
                    var beacon = beacons.RandomElement();
                    if (DropCellFinder.TryFindDropSpotNear(beacon.Position, map, out IntVec3 spot, false, false, false))
                        return spot;
                    return beacon.Position;
                }
            }
            catch
            {
            }
            
            return IntVec3.Invalid;
        }

        public static void SafeDropThings(Map map, List<Thing> things, IntVec3 preferredCell = default)
        {
            if (map == null || things == null || things.Count == 0) return;
            
            IntVec3 dropCell = GetBestDropCell(map);
            // A default preferredCell is (0,0,0), the map corner, which IsValid accepts; it counts
            // as no preference, so the map centre is used.
            if (!dropCell.IsValid && preferredCell != default(IntVec3))
                dropCell = preferredCell;
            if (!dropCell.IsValid)
                dropCell = map.Center;
            
            // A roofed cell, or one with no drop spot nearby, skips the pods and goes to ground
            // placement at dropCell.
            RoofDef roof = dropCell.GetRoof(map);
            if (roof == null)
            {
                if (DropCellFinder.TryFindDropSpotNear(dropCell, map, out IntVec3 spot, false, false, false))
                {
                    // 110 is passed as the pod open delay, and forbid false leaves the goods
                    // unforbidden as soon as they land.
                    DropPodUtility.DropThingsNear(
                        spot,
                        map,
                        things,
                        110,
                        canInstaDropDuringInit: false,
                        leaveSlag: false,
                        canRoofPunch: true,
                        forbid: false,
                        allowFogged: true
                    );
                    return;
                }
            }
            
            SpawnThingsOnGround(map, things, dropCell);
        }

        public static void SafeDropThing(Map map, Thing thing, IntVec3 nearCell = default)
        {
            SafeDropThings(map, new List<Thing> { thing }, nearCell);
        }

        /// <summary>
        /// Uses preferredCell only if it is valid and walkable. Otherwise it looks for a walkable,
        /// unfogged cell near the map centre, and uses the centre itself if none is found. Each
        /// thing is placed Near that cell, so occupied cells push stacks onto neighbours.
        /// </summary>
        private static void SpawnThingsOnGround(Map map, List<Thing> things, IntVec3 preferredCell)
        {
            IntVec3 spawnCell = preferredCell;
            if (!spawnCell.IsValid || !spawnCell.Walkable(map))
            {
                if (!RCellFinder.TryFindRandomCellNearTheCenterOfTheMapWith(
                    (IntVec3 c) => c.Walkable(map) && !c.Fogged(map),
                    map,
                    out spawnCell))
                {
                    spawnCell = map.Center;
                }
            }
            
            foreach (var thing in things)
            {
                GenPlace.TryPlaceThing(thing, spawnCell, map, ThingPlaceMode.Near);
            }
        }

        public static void SafeDropSilver(Map map, int amount, IntVec3 nearCell = default)
        {
            // Zero or negative amounts and a null map do nothing; otherwise one silver stack of
            // the full amount is made and sent down the single-thing path.
            if (amount <= 0 || map == null) return;
            
            var silver = ThingMaker.MakeThing(ThingDefOf.Silver);
            silver.stackCount = amount;
            SafeDropThing(map, silver, nearCell);
        }
    }
}
