/*
 * Produces the stream title shown on screen: either a player-set title passed through a word
 * filter, or a random template filled with facts from the current map. Templates and filter lists
 * come in a Chinese and an English set, chosen by whether the active language's English name
 * contains "Chinese". Generated titles are cached in static fields and either kept for the process
 * or refreshed on an in-game interval, so repeated GetDisplayTitle calls return the same text
 * between refreshes.
 */
using System;
using System.Text.RegularExpressions;
using RimWorld.Planet;
using Verse;
using RimWorld;

namespace LanviTro
{
    public static class StreamTitleManager
    {
        // 敏感词列表（可按需扩展）
        private static readonly string[] SensitiveWordsCN = new string[] {
            "傻逼", "操你", "他妈", "草泥马", "你妈", "畜生",
            "去死", "滚蛋", "杀你", "砍你", "打死",
            "强奸", "性侵", "嫖娼", "卖淫",
            "毒品", "吸毒", "贩毒",
            "赌博", "诈骗"
        };

        /// <summary>
        /// Matched as plain substrings without word boundaries, so "kill" also catches "skill".
        /// </summary>
        private static readonly string[] SensitiveWordsEN = new string[] {
            "fuck", "shit", "asshole", "bitch", "bastard",
            "damn", "kill", "murder", "rape", "drug", "cocaine"
        };

        // 每日标题模板（中文版）
        private static readonly string[] TitleTemplatesCN = new string[] {
            "{pawn}正在努力工作中",
            "第{day}天，殖民地还活着！",
            "{weather}天，心情{mood}",
            "财富{wealth}银，目标是生存",
            "{colonistCount}个殖民者的日常",
            "今天也有{threat}来袭？",
            "{pawn}的精神状态监测中",
            "环世界生存指南：第{day}天",
            "从零开始的殖民地建设",
            "肉 grinder 启动中...",
            "器官收集者{pawn}的直播间",
            "部落奇侠传",
            "机械族和它们的受害者们",
            "阿黑今天又崩溃了",
            "这是我们的殖民地（大概）",
            "天选之人的环世界之旅",
            "苟延残喘第{day}天",
            "今天也是和平的一天（笑）"
        };

        // 每日标题模板（英文版）
        private static readonly string[] TitleTemplatesEN = new string[] {
            "{pawn} is working hard",
            "Day {day}: Colony still alive!",
            "{weather} weather, mood is {mood}",
            "Wealth: {wealth} silver, goal is survival",
            "Daily life of {colonistCount} colonists",
            "Another {threat} incoming?",
            "{pawn}'s mental state monitoring",
            "RimWorld Survival Guide: Day {day}",
            "Colony building from scratch",
            "Meat grinder starting...",
            "Organ harvester {pawn}'s stream",
            "Tribal raider adventures",
            "Mechanoids and their victims",
            "Another day, another breakdown",
            "This is our colony (probably)",
            "The Chosen One's RimWorld journey",
            "Barely surviving Day {day}",
            "Another peaceful day (lol)"
        };

        /// <summary>
        /// Each listed word found case-insensitively is replaced by the same number of stars.
        /// Regex.Escape makes the word match literally; for example, "Damn day" becomes "**** day".
        /// Since word boundaries are ignored, "skill" becomes "s****". Null or empty titles are
        /// returned unchanged.
        /// </summary>
        public static string FilterTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return title;

            string result = title;
            var sensitiveWords = LanguageDatabase.activeLanguage?.FriendlyNameEnglish?.Contains("Chinese") == true
                ? SensitiveWordsCN : SensitiveWordsEN;

            foreach (string word in sensitiveWords)
            {
                if (result.ToLower().Contains(word.ToLower()))
                {
                    string stars = new string('*', word.Length);
                    result = Regex.Replace(result, Regex.Escape(word), stars, RegexOptions.IgnoreCase);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first list word found in the title, in list order, or null when none matches
        /// or the title is empty.
        /// </summary>
        public static string HasSensitiveWord(string title)
        {
            if (string.IsNullOrEmpty(title)) return null;

            var sensitiveWords = LanguageDatabase.activeLanguage?.FriendlyNameEnglish?.Contains("Chinese") == true
                ? SensitiveWordsCN : SensitiveWordsEN;

            foreach (string word in sensitiveWords)
            {
                if (title.ToLower().Contains(word.ToLower()))
                {
                    return word;
                }
            }

            return null;
        }

        public static string GenerateRandomTitle()
        {
            var templates = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese")
                ? TitleTemplatesCN
                : TitleTemplatesEN;

            string template = templates.RandomElement();
            return FillTemplate(template);
        }

        /// <summary>
        /// Placeholders are filled only when a current map exists. {day} is the day of the year and
        /// {wealth} is total wealth without decimals. {threat} picks one of three words by
        /// DangerRating: High the strongest, Low the middle one. {pawn} and {mood} come from
        /// one random free colonist; mood above 0.7 counts as good and above 0.4 as middling. The
        /// words are English unless the active language is Chinese.
        /// Without a map or a colonist, {pawn}, {mood} and {threat} get fixed defaults, while
        /// {day}, {wealth}, {weather} and {colonistCount} stay as literal text.
        /// </summary>
        private static string FillTemplate(string template)
        {
            var map = Find.CurrentMap;
            var result = new System.Text.StringBuilder(template);
            bool isCN = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");

            if (map != null)
            {
                result.Replace("{day}", GenLocalDate.DayOfYear(map).ToString());
                result.Replace("{colonistCount}", map.mapPawns.FreeColonistsSpawnedCount.ToString());
                result.Replace("{wealth}", map.wealthWatcher.WealthTotal.ToString("F0"));
                string weatherStr = map.weatherManager.CurWeatherPerceived?.label?.ToString() ?? "unknown";
                result.Replace("{weather}", weatherStr);
                var season = GenLocalDate.Season(map);
                string seasonStr = SeasonUtility.Label(season);
                result.Replace("{season}", seasonStr);

                var danger = map.dangerWatcher.DangerRating;
                string threatStr = danger >= StoryDanger.High ? (isCN ? "强敌" : "strong enemy") : (danger >= StoryDanger.Low ? (isCN ? "敌人" : "enemy") : (isCN ? "和平" : "peace"));
                result.Replace("{threat}", threatStr);

                var pawn = map.mapPawns.FreeColonistsSpawned.RandomElementWithFallback();
                if (pawn != null)
                {
                    result.Replace("{pawn}", pawn.Name?.ToStringShort ?? "???");
                    // A colonist with no mood need counts as 0.5, which falls in the middle band.
                    float mood = pawn.needs?.mood?.CurLevelPercentage ?? 0.5f;
                    string moodStr = mood > 0.7f ? (isCN ? "不错" : "good") : (mood > 0.4f ? (isCN ? "一般" : "okay") : (isCN ? "很差" : "bad"));
                    result.Replace("{mood}", moodStr);
                }
            }

            if (result.ToString().Contains("{pawn}"))
                result.Replace("{pawn}", isCN ? "主播" : "streamer");
            if (result.ToString().Contains("{mood}"))
                result.Replace("{mood}", isCN ? "一般" : "okay");
            if (result.ToString().Contains("{threat}"))
                result.Replace("{threat}", isCN ? "敌人" : "enemy");

            return result.ToString();
        }

        private static string cachedDefaultTitle = null;
        private static int cachedDefaultTitleTick = 0;

        /// <summary>
        /// A non-empty player title always wins and is filtered on every call, not cached.
        /// Otherwise the cached title is used: with auto-change off it is made once and kept for
        /// the process. With auto-change on, it is regenerated once more than AutoChangeTitleHours
        /// × 2500 ticks have passed; for example, 6 hours gives 15000 ticks. The cache is static,
        /// so it is not saved with the game.
        /// </summary>
        public static string GetDisplayTitle()
        {
            // 玩家自定义标题优先
            if (!string.IsNullOrEmpty(LanviTroSettings.StreamTitle))
            {
                return FilterTitle(LanviTroSettings.StreamTitle);
            }

            // 不自动换 → 用缓存的随机标题（进程内保持一致）
            if (!LanviTroSettings.AutoChangeTitle)
            {
                if (string.IsNullOrEmpty(cachedDefaultTitle))
                {
                    cachedDefaultTitle = GenerateRandomTitle();
                    cachedDefaultTitleTick = Find.TickManager?.TicksGame ?? 0;
                }
                return cachedDefaultTitle;
            }

            // 自动换 → 按间隔刷新（游戏内时间）
            int currentTick = Find.TickManager?.TicksGame ?? 0;
            float pollIntervalTicks = LanviTroSettings.AutoChangeTitleHours * GenDate.TicksPerDay / 24f;
            if (string.IsNullOrEmpty(cachedDefaultTitle) || (currentTick - cachedDefaultTitleTick) > pollIntervalTicks)
            {
                cachedDefaultTitle = GenerateRandomTitle();
                cachedDefaultTitleTick = currentTick;
            }
            return cachedDefaultTitle;
        }
    }
}
