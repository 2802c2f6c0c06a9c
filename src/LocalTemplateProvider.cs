/*
 * Picks canned chat lines from translated templates. GetRandomMessage maps a game event to a
 * category and picks a template from a cache that EnsureCached builds once from
 * LiveChatTemplateDef defs. It then fills caller-supplied placeholders, then map placeholders such
 * as weather and season, and sometimes appends an emoticon. The cache is static and never rebuilt,
 * so changes to defs or language after the first call are not picked up.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace LanviTro
{
    public static class LocalTemplateProvider
    {
        private static readonly string[] KaomojiPool = new string[]
        {
            "(≧▽≦)", "(╬◣д◢)", "(≖ᴗ≖✧)", "(ﾟДﾟ)", "(◍•ᴗ•◍)",
            "(๑•̀ㅂ•́)و✧", "(*≧▽≦)", "(°▽°)ﾉ", "(ง •_•)ง", "( ̄▽ ̄)ノ",
            "(；´Д`)", "(◞‸◟)", "(✧∀✧)", "(⊙_⊙)", "(≧∇≦)ﾉ",
            "(´・ω・`)", "(つД`)", "(๑˃̵ᴗ˂̵)و", "(°Д°)", "(●'◡'●)",
            "Σ(゜△゜;)", "(ﾟ∀ﾟ)σ", "(¬‿¬)", "(✧ω✧)", "(≧∇≦)/"
        };

        /// <summary>
        /// Maps each category name to its translated lines; null until EnsureCached first runs.
        /// </summary>
        private static Dictionary<string, List<string>> cachedTemplates;

        public static string GetRandomMessage(GameEventType eventType, Dictionary<string, string> context = null)
        {
            EnsureCached();

            string category = EventToCategory(eventType);

            List<string> options;
            if (cachedTemplates.TryGetValue(category, out options) && options.Count > 0)
            {
                string msg = options.RandomElement();

                // Caller context is applied before InjectGameContext, so a context entry with key
                // "pawn" fills {pawn} before a random colonist could. Placeholders with no value
                // stay as literal text.
                if (context != null)
                {
                    foreach (KeyValuePair<string, string> pair in context)
                    {
                        msg = msg.Replace("{" + pair.Key + "}", pair.Value);
                    }
                }

                msg = InjectGameContext(msg);
                msg = MaybeAppendKaomoji(msg);

                return msg;
            }

            // Returned when the category is missing or its list is empty, for example a def whose
            // keys all lack translations.
            return "...";
        }

        /// <summary>
        /// Same as GetRandomMessage, but takes a category name directly and has no caller context.
        /// </summary>
        public static string GetRandomMessageForCategory(string category)
        {
            EnsureCached();
            List<string> options;
            if (cachedTemplates.TryGetValue(category, out options) && options.Count > 0)
            {
                return MaybeAppendKaomoji(InjectGameContext(options.RandomElement()));
            }
            return "...";
        }

        private static string MaybeAppendKaomoji(string text)
        {
            // About three calls in ten get a space and an emoticon appended.
            if (Rand.Chance(0.3f))
            {
                string[] pool = GetKaomojiPool();
                if (pool.Length > 0)
                {
                    string kaomoji = pool.RandomElement();
                    text = text + " " + kaomoji;
                }
            }
            return text;
        }

        private static string[] GetKaomojiPool()
        {
            // A custom setting replaces the built-in pool entirely. It is split on spaces, commas
            // and full-width commas, so a custom emoticon cannot contain a space, and "a,,b" gives
            // two entries. A setting made only of separators falls back to the built-in pool.
            if (!string.IsNullOrEmpty(LanviTroSettings.CustomKaomoji))
            {
                string[] custom = LanviTroSettings.CustomKaomoji.Split(
                    new char[] { ' ', ',', '，' },
                    System.StringSplitOptions.RemoveEmptyEntries);
                if (custom.Length > 0)
                {
                    return custom;
                }
            }
            return KaomojiPool;
        }

        private static string InjectGameContext(string template)
        {
            Map map = Find.CurrentMap;
            // With no map shown, map placeholders are left as they are.
            if (map == null)
            {
                return template;
            }

            if (template.Contains("{weather}"))
            {
                string weatherName = map.weatherManager.CurWeatherPerceived?.label?.ToString() ?? "???";
                template = template.Replace("{weather}", weatherName);
            }

            if (template.Contains("{season}"))
            {
                string seasonName = GenLocalDate.Season(map).Label();
                template = template.Replace("{season}", seasonName);
            }

            if (template.Contains("{colonistCount}"))
            {
                int count = map.mapPawns.FreeColonistsSpawnedCount;
                template = template.Replace("{colonistCount}", count.ToString());
            }

            if (template.Contains("{event}"))
            {
                // {event} has no source here and always becomes "???".
                template = template.Replace("{event}", "???");
            }

            // A pawn is drawn even when the template has no {pawn}. With no spawned free colonists
            // it is null, and the name becomes "???".
            Pawn randomPawn = map.mapPawns.FreeColonistsSpawned.RandomElementWithFallback();
            if (template.Contains("{pawn}"))
            {
                string pawnName = randomPawn?.Name?.ToStringShort ?? "???";
                template = template.Replace("{pawn}", pawnName);
            }

            return template;
        }

        private static string EventToCategory(GameEventType eventType)
        {
            return EventToCategoryPublic(eventType);
        }

        public static string EventToCategoryPublic(GameEventType eventType)
        {
            // Several events share a category. Events not listed get one of four categories at
            // random on each call, so the same event can be answered from different categories.
            switch (eventType)
            {
                case GameEventType.RaidDefeated:
                case GameEventType.TrainingSuccess:
                case GameEventType.ResearchCompleted:
                case GameEventType.PawnRescued:
                    return "Praise";
                case GameEventType.PawnDied:
                case GameEventType.ColonyFamine:
                    return "Mock";
                case GameEventType.MentalBreak:
                case GameEventType.SocialInteract:
                case GameEventType.PartyFinished:
                    return "Tease";
                case GameEventType.RaidStarted:
                case GameEventType.LetterReceived:
                case GameEventType.WeatherChanged:
                    return "Exclaim";
                case GameEventType.SpamMode:
                    return "Spam";
                case GameEventType.StreamStart:
                    return "Greeting";
                default:
                    return new List<string> { "Praise", "Mock", "Tease", "Exclaim" }.RandomElement();
            }
        }

        private static void EnsureCached()
        {
            if (cachedTemplates != null)
            {
                return;
            }

            // Each template key is translated, and keys with no translation, seen as an empty
            // result or one equal to the key, are dropped. A later def with the same category
            // replaces the earlier list instead of merging with it.
            cachedTemplates = new Dictionary<string, List<string>>();
            foreach (LiveChatTemplateDef def in DefDatabase<LiveChatTemplateDef>.AllDefs)
            {
                List<string> translated = new List<string>();
                foreach (string key in def.templates)
                {
                    string tmpl = key.Translate();
                    if (!string.IsNullOrEmpty(tmpl) && tmpl != key)
                    {
                        translated.Add(tmpl);
                    }
                }
                cachedTemplates[def.category] = translated;
            }

            // The English fallback lines are used only when no LiveChatTemplateDef exists at all.
            // A def whose list came out empty still counts and keeps the fallback out.
            if (cachedTemplates.Count == 0)
            {
                cachedTemplates["Praise"] = new List<string> { "Nice!", "GG!", "Awesome!" };
                cachedTemplates["Mock"] = new List<string> { "LOL", "Git gud!", "Classic." };
                cachedTemplates["Tease"] = new List<string> { "Hmm...", "Interesting...", "Oh really?" };
                cachedTemplates["Exclaim"] = new List<string> { "!!!", "What?!", "Oh no!" };
                cachedTemplates["Spam"] = new List<string> { "111", "222", "!!!" };
                cachedTemplates["Greeting"] = new List<string> { "Hello!", "Hi!", "Hey!" };
            }
        }
    }
}
