/*
 * Race checks for fan events when other mods add races: a fan must be a humanlike pawn.
 */
using Verse;

namespace LanviTro.Compat
{
    internal static class ModCompatHelper
    {
        private static bool initialized = false;

        public static void Init()
        {
            if (initialized) return;
            initialized = true;
            Log.Message("[LanviTro] Mod compatibility checks ready");
        }

        public static bool IsValidRaceForFanEvent(Pawn pawn)
        {
            return pawn?.RaceProps != null && pawn.RaceProps.Humanlike;
        }
    }
}
