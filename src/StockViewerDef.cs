/*
 * A viewer preset defined in XML. ConfigErrors reports a missing nickname or personality and a
 * spawnChance outside 0-1. GetShortId produces a '#'-prefixed display id.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace LanviTro
{
    public class StockViewerDef : Def
    {
        public string nickname;
        public string shortId;
        public string viewerType;
        public string personality;
        public ViewerFrequency frequency = ViewerFrequency.Normal;
        public float spawnChance = 1f;

        public override IEnumerable<string> ConfigErrors()
        {
            foreach (var e in base.ConfigErrors())
                yield return e;
            if (string.IsNullOrEmpty(nickname))
                yield return "StockViewerDef has no nickname";
            if (string.IsNullOrEmpty(personality))
                yield return "StockViewerDef " + defName + " has no personality";
            if (spawnChance < 0f || spawnChance > 1f)
                yield return "StockViewerDef " + defName + " spawnChance must be between 0 and 1";
        }

        /// <summary>
        /// An explicit shortId gains '#' if missing ("42" gives "#42"). Otherwise both known
        /// prefixes are stripped from defName and the rest is cut to six characters:
        /// "StockViewer_Moonlight" gives "#Moonli". A null defName yields "#???".
        /// </summary>
        public string GetShortId()
        {
            if (!string.IsNullOrEmpty(shortId)) return shortId.StartsWith("#") ? shortId : ("#" + shortId);
            string suffix = defName?.Replace("StockViewer_", "").Replace("StockCharacter_", "") ?? "???";
            return "#" + (suffix.Length > 6 ? suffix.Substring(0, 6) : suffix);
        }
    }
}
