/*
 * Stand-in of the RimTalk mod, not the mod itself: only the types and members that
 * Compat/RimTalkBridge looks up by reflection. The knowledge library keeps plain text entries and
 * answers a query with the entries that share a word with it; the settings hold the API fields
 * that the bridge reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimTalk.Memory
{
    public class CommonKnowledgeLibrary
    {
        public List<string> entries = new List<string>();

        /// <summary>Entries sharing a word (four letters or more) with the query, at most maxEntries, one per line; null when none match.</summary>
        public string InjectKnowledgeWithDetails(string query, int maxEntries, object details)
        {
            var words = new HashSet<string>((query ?? "").Split(new[] { ' ', ',', '.', ';', '；', ':', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 4).Select(w => w.ToLowerInvariant()));
            var hits = entries.Where(e => e.Split(' ').Any(w => words.Contains(w.Trim(',', '.').ToLowerInvariant()))).Take(maxEntries).ToList();
            return hits.Count == 0 ? null : string.Join("\n", hits);
        }
    }

    public static class MemoryManager
    {
        private static readonly CommonKnowledgeLibrary library = new CommonKnowledgeLibrary();
        public static CommonKnowledgeLibrary GetCommonKnowledge() => library;
    }
}

namespace RimTalk
{
    public class RimTalkSettings : ModSettings
    {
        public string ApiKey = "";
        public string EndpointUrl = "";
        public string ModelName = "";
        public string Provider = "";

        public override void ExposeData()
        {
            Scribe_Values.Look(ref ApiKey, "ApiKey", "");
            Scribe_Values.Look(ref EndpointUrl, "EndpointUrl", "");
            Scribe_Values.Look(ref ModelName, "ModelName", "");
            Scribe_Values.Look(ref Provider, "Provider", "");
        }
    }

    public class RimTalkMod : Mod
    {
        public RimTalkSettings settings;
        public RimTalkMod(ModContentPack content) : base(content) { settings = GetSettings<RimTalkSettings>(); }
    }
}
