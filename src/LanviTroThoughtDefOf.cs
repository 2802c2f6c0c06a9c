/*
 * The mood memories that StreamThoughtHelper gives colonists, bound by defName when the game
 * loads the mod's Defs.
 */
using RimWorld;

namespace LanviTro
{
    [DefOf]
    public static class LanviTroThoughtDefOf
    {
        public static ThoughtDef LanviTro_StreamActive;
        public static ThoughtDef LanviTro_GotBigTip;
        public static ThoughtDef LanviTro_PKWon;
        public static ThoughtDef LanviTro_PKLost;
        public static ThoughtDef LanviTro_ViewersSurge;
        public static ThoughtDef LanviTro_ViewersDropped;
        public static ThoughtDef LanviTro_HaterRaid;

        static LanviTroThoughtDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(LanviTroThoughtDefOf));
        }
    }
}
