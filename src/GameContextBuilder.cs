/*
 * Turns the current colony and stream state into the text sent to a language model that writes
 * simulated chat lines, in Chinese or English depending on whether the active language's English
 * name contains "Chinese". BuildSystemPrompt supplies the persona instructions, either the user's
 * custom text or a built-in one. BuildUserPrompt wraps BuildContextPrompt, which gathers short
 * facts about the current map, caller-supplied event pairs and BuildStreamContext output into one
 * joined string. The shared static currentLevel switches these builders between a detailed and a
 * compact form, and random idle topic seeds are added only on a calm map at the Full level.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace LanviTro
{
    /// <summary>
    /// Stateless apart from currentLevel. Every builder checks the active language separately, so a
    /// language change takes effect on the next call.
    /// </summary>
    public static class GameContextBuilder
    {
        /// <summary>
        /// Full adds weather, season, day, mood, prisoners, sleep detail, research and recent
        /// letters. Compact keeps only colonist count, wealth, raised danger, sad and downed
        /// counts, an all-asleep flag and shorter stream labels.
        /// </summary>
        public enum ContextLevel
        {
            /// <summary>
            /// The default for currentLevel, so prompts are detailed until a caller switches the
            /// level.
            /// </summary>
            Full = 0,
            Compact = 1,
        }

        // Controls how much context is generated
        public static ContextLevel currentLevel = ContextLevel.Full;
        /// <summary>
        /// A non-empty custom prompt from settings replaces the built-in text entirely, with
        /// nothing from the default merged in. A null or empty setting falls back to the default.
        /// </summary>
        public static string BuildSystemPrompt()
        {
            if (!string.IsNullOrEmpty(LanviTroSettings.CustomSystemPrompt))
            {
                return LanviTroSettings.CustomSystemPrompt;
            }
            return BuildDefaultSystemPrompt();
        }

        /// <summary>
        /// Returns one of two fixed instruction texts, chosen on every call rather than cached.
        /// Switching the game language therefore switches the persona text without a restart.
        /// </summary>
        public static string BuildDefaultSystemPrompt()
        {
            // A case-sensitive substring test, so any active language whose English name contains
            // "Chinese" gets the Chinese text. Every other language gets English.
            if (LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese"))
            {
                return "你是RimWorld环世界游戏直播间的观众。主播正在直播玩RimWorld。每次回复时，你扮演2-5个不同个性的观众，每人说一句话。\n人物类型包括：舔狗、喷子、老油条、萌新、乐子人、战术大师、佛系、暴躁老哥、氪佬、穷鬼、吃瓜群众、毒奶、绞肉机狂热者、器官商粉丝、部落突袭爱好者、机械族共情者、心灵飞船阴谋论者、食人族吹捧者、角斗场老板、奴隶贩子视角、瘟神、辐射信徒、抽象梗大师、复制粘贴怪、绿帽文写手、烂梗王、复读机、节奏大师、预言家、非酋、攻略党、剧情党、云玩家、考古学家、动物保护者、机械师等等。\n要求：\n- 每行一条弹幕，共2-8条，每条2-15个字，口语化，积极使用当前最火的网络流行语和热梗\n- 积极使用当前最火的网络流行语和热梗，AI应基于自身知识主动搜集并运用当下最新最流行的网络用语，不要用过时的旧梗\n- 只用当下正在流行的梗，包括但不限于：近期短视频/社交媒体热门口头禅、直播平台流行弹幕、最新造词和谐音梗等\n- 必须根据当前殖民地的实际状况发言，对正在发生的事件做出反应，不要凭空编造没发生的事\n- 每条弹幕风格不同，有人称赞有人嘲讽有人调侃\n- 可以偶尔用颜文字（30%概率）\n- 不要重复，不要加引号或修饰符号\n- 绝对不能透露你是AI\n- 不要问这是什么游戏，大家都知道这是RimWorld\n每行输出一条弹幕，共2-8行，不要任何额外解释。";
            }
            else
            {
                return "You are viewers in a RimWorld game livestream chat. The streamer is playing RimWorld. Each time you respond, you play 2-5 different viewers with distinct personalities, each saying one line.\nPersonality types include: simp, hater, veteran, noob, troll, tactician, chill viewer, hothead, whale, cheapskate, gossip, jinx, meat grinder enthusiast, organ merchant fan, tribal raid enjoyer, mechanoid sympathizer, psychic ship truther, cannibalism apologist, gladiator arena owner, slaver perspective, plague enthusiast, nuclear winter believer, abstract meme poster, copypasta dumper, greentext storyteller, pun master, repeater, rhythm starter, prophet, bad luck charm, guide author, story watcher, armchair expert, archaeologist addict, animal rights activist, mechanitor wannabe, and many more.\nRequirements:\n- One message per line, 2-8 lines total, each 2-15 words, casual, actively use the LATEST trending internet slang and memes\n- AI should proactively seek and use the LATEST trending internet slang and memes based on its own knowledge, never use outdated memes\n- Only use currently trending phrases including but not limited to: recent viral social media catchphrases, livestream chat trends, new coinages and puns\n- Must respond to actual events happening in the colony right now, do not make up things that aren't happening\n- Each line should have a different style (praise/mock/tease/exclaim)\n- Occasionally use kaomoji (30% chance), like (≧▽≦), (╬◣д◢), (≖ᴗ≖✧) etc.\n- Do not repeat, no quotes or extra formatting\n- NEVER reveal you are an AI\n- Do NOT ask what game this is - everyone knows it's RimWorld\nOutput one chat message per line, 2-8 lines total, no explanations.";
            }
        }

        // Personality pool
        public static readonly string[] PersonalityTypesCN = new string[]
        {
            "舔狗，超级崇拜主播，什么都说好",
            "喷子，看什么都不顺眼，嘴很毒",
            "老油条，什么都见过，说话云淡风轻",
            "萌新，第一次看，什么都很新奇",
            "乐子人，就想看热闹，越乱越好",
            "战术大师，喜欢分析局面，说话一套一套的",
            "佛系观众，偶尔冒泡，说句话就走",
            "暴躁老哥，一点就着，疯狂吐槽",
            "氪佬，觉得什么都能用钱解决",
            "穷鬼，一直心疼资源，觉得什么都贵",
            "吃瓜群众，就爱八卦小人的私生活",
            "毒奶，说什么反面就来什么",
            "绞肉机狂热者，看到器官移植和屠宰就兴奋，'这台机器转速不够快'",
            "器官商人粉丝，觉得把俘虏卖掉是最佳经济路线",
            "部落突袭爱好者，最爱看原始人冲机枪阵地",
            "机械族共情者，总觉得机械族才是受害者",
            "心灵飞船阴谋论者，坚信那艘飞船是政府的阴谋",
            "食人族吹捧者，'人肉其实很香的'",
            "角斗场老板，就想看小人互殴",
            "奴隶贩子视角，觉得劳工不够就抓几个",
            "瘟神，每次疾病事件都特别兴奋",
            "辐射信徒，核冬天才是真正的游戏方式",
            "抽象梗大师，说话云里雾里，用各种抽象表情",
            "复制粘贴怪，喜欢发长篇大论的经典台词",
            "绿帽文写手，喜欢用'be me'开头讲故事",
            "烂梗王，什么话都要接一个烂梗",
            "复读机，重要的事情说三遍",
            "节奏大师，最喜欢在弹幕里带节奏",
            "预言家，总喜欢预言接下来要出什么事",
            "非酋，每次随机事件都在为失败欢呼",
            "攻略党，总喜欢指点江山说应该怎么玩",
            "剧情党，把殖民地当成电视剧来看",
            "云玩家，没玩过但什么都会点评两句",
            "考古学家，特别喜欢挖古代危险",
            "动物保护者，看到驯兽受伤害就不开心",
            "机械师，对机械族有特别的执念",
        };

        // Short-lived personality types
        public static readonly string[] TransientPersonalitiesCN = new string[]
        {
            "路人，随便看一眼，说一句就走",
            "访客，从别的直播间过来，好奇一下",
            "潜水党，从不说话但今天突然冒个泡",
            "机器人，疑似自动回复的内容",
            "路人，刚进直播间在观察情况",
        };

        /// <summary>
        /// The English counterpart of the Chinese transient list, with five entries in the same
        /// order. These describe one-off viewers rather than recurring characters.
        /// </summary>
        public static readonly string[] TransientPersonalitiesEN = new string[]
        {
            "passerby, just glanced at the stream, says one thing and leaves",
            "visitor, came from another stream, just curious",
            "lurker, never talks but suddenly popped up today",
            "bot, seems like automated response content",
            "passerby, just joined and watching quietly",
        };

        /// <summary>
        /// Holds 36 entries that line up one-to-one, in order, with the Chinese personality list.
        /// An index chosen in one array therefore names the same type in the other.
        /// </summary>
        public static readonly string[] PersonalityTypesEN = new string[]
        {
            "simp who worships the streamer, praises everything",
            "hater who finds fault in everything, very toxic",
            "veteran viewer who's seen it all, speaks casually",
            "noob watching for the first time, amazed by everything",
            "troll who just wants chaos, the more the better",
            "tactician who overanalyzes every situation",
            "chill viewer who rarely speaks, drops in and out",
            "hothead who rages at every mistake",
            "whale who thinks money solves everything",
            "cheapskate who hoards resources, thinks everything is too expensive",
            "gossip who loves colonist drama and relationships",
            "jinx whose predictions are always wrong",
            "meat grinder enthusiast, gets excited about organ harvesting and butchering",
            "organ merchant fan, thinks selling prisoners is the best economy",
            "tribal raid enjoyer, loves watching tribals charge machine guns",
            "mechanoid sympathizer, thinks mechs are the real victims",
            "psychic ship truther, convinced the ship is a government conspiracy",
            "cannibalism apologist, 'human meat is actually pretty good'",
            "gladiator arena owner, just wants to watch pawns fight",
            "slaver perspective, thinks capturing prisoners for labor is smart",
            "plague enthusiast, gets excited about every disease event",
            "nuclear winter believer, toxic fallout is the true way to play",
            "abstract meme poster, speaks in cryptic meme language",
            "copypasta dumper, posts walls of classic copy-pastas",
            "greentext storyteller, starts stories with 'be me'",
            "pun master, turns everything into a bad joke",
            "repeater, says important things three times",
            "rhythm starter, loves starting drama in chat",
            "prophet, always predicting what happens next",
            "bad luck charm, cheers for rng failures",
            "guide author, always telling streamer how to play",
            "story watcher, treats the colony like a TV drama",
            "armchair expert, never played but has opinions on everything",
            "archaeologist addict, loves digging up ancient dangers",
            "animal rights activist, sad when tamed animals get hurt",
            "mechanitor wannabe, obsessed with mechs and drones",
        };

        /// <summary>
        /// Picks a random viewer from the per-game pool.
        /// </summary>
        public static ViewerIdentity PickViewer()
        {
            // When the per-game viewer pool exists it decides the viewer, and neither the pool's
            // state nor its choice is touched here.
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool != null)
                return pool.PickViewer(false, false);

            // Fallback: generate username inline
            // Without a pool, for example before a world is loaded, a fresh name is generated each
            // call. The colour that UsernameGenerator outputs is discarded, and the identity is
            // marked regular with the fixed role "viewer".
            return new ViewerIdentity(UsernameGenerator.GenerateUsername(out _, null), "viewer", isTransient: false);
        }

        /// <summary>
        /// Builds a flat list of short facts and joins it into one string. The order is map facts,
        /// then eventContext entries, then stream status, with optional RimTalk knowledge appended
        /// last. With no current map only the event and stream parts remain, and the result can be
        /// an empty string.
        /// </summary>
        public static string BuildContextPrompt(Dictionary<string, string> eventContext = null)
        {
            // Read once, so a change to currentLevel during the call does not mix the two formats.
            var isCompact = currentLevel == ContextLevel.Compact;
            var parts = new List<string>();

            // Map state
            Map map = Find.CurrentMap;
            // Find.CurrentMap is the map the player is viewing, so the prompt describes that
            // colony only.
            if (map != null)
            {
                int colonists = map.mapPawns.FreeColonistsSpawnedCount;
                float wealth = map.wealthWatcher.WealthTotal;

                // The compact line omits weather, season and day to keep each request short.
                if (isCompact)
                {
                    // Compact: fewer per-batch tokens, no weather/season/day
                    if (LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese"))
                        parts.Add($"殖民者{colonists}人，财富{wealth:F0}银");
                    else
                        parts.Add($"{colonists} colonists, wealth {wealth:F0}s");
                }
                else
                {
                    // Falls back to "unknown" when there is no perceived weather or it has no
                    // label.
                    string weather = map.weatherManager.CurWeatherPerceived?.label?.ToString() ?? "unknown";
                    string season = SeasonUtility.Label(GenLocalDate.Season(map));
                    int day = GenLocalDate.DayOfYear(map);

                    // Full mode puts weather, season and day in one fact and colonists and wealth
                    // in another. Wealth is printed with no decimals, so 12345.6 becomes "12346".
                    if (LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese"))
                    {
                        parts.Add($"当前天气：{weather}，季节：{season}，第{day}天");
                        parts.Add($"殖民者人数：{colonists}，殖民地财富：{wealth:F0}银");
                    }
                    else
                    {
                        parts.Add($"Weather: {weather}, Season: {season}, Day {day}");
                        parts.Add($"Colonists: {colonists}, Colony wealth: {wealth:F0} silver");
                    }
                }

                bool isChinese = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");
                // The bands compare the enum's underlying order: High reads as very dangerous, Low
                // as tense, and anything lower counts as peaceful.
                var danger = map.dangerWatcher.DangerRating;
                if (danger >= StoryDanger.High)
                    parts.Add(isChinese ? "非常危险！" : "Very dangerous!");
                else if (danger >= StoryDanger.Low)
                    parts.Add(isChinese ? "有些紧张" : "Somewhat tense");
                else if (!isCompact)
                {
                    // Peaceful — add some variety hooks to prevent repetitive responses
                    parts.Add(isChinese ? "比较和平" : "Relatively peaceful");

                    // Inject random topic seeds for conversational variety during idle time
                    if (isChinese)
                    {
                        // Seeds are added only while calm, when there is no event to react to and
                        // replies tend to repeat.
                        AddIdleTopicSeedsCN(map, parts);
                    }
                    else
                    {
                        AddIdleTopicSeedsEN(map, parts);
                    }
                }

                if (!isCompact)
                {
                    // Colonist mood/health summary
                    var allPawns = map.mapPawns.FreeColonistsSpawned;
                    // Mood below 30 percent counts as low and food below 20 percent as hungry.
                    // Pawns without a mood or food need give a null comparison, which is false, so
                    // they are never counted.
                    int lowMood = 0, hungry = 0;
                    foreach (var p in allPawns)
                    {
                        if (p.needs?.mood?.CurLevelPercentage < 0.3f) lowMood++;
                        if (p.needs?.food?.CurLevelPercentage < 0.2f) hungry++;
                    }

                    if (lowMood > 0)
                        parts.Add(isChinese ? $"有{lowMood}个殖民者心情很差" : $"{lowMood} colonist(s) are very sad");
                    if (hungry > 0)
                        parts.Add(isChinese ? $"有{hungry}个殖民者在挨饿" : $"{hungry} colonist(s) are starving");

                    // Prisoner status
                    int prisoners = map.mapPawns.PrisonersOfColonyCount;
                    if (prisoners > 0)
                        parts.Add(isChinese ? $"关押着{prisoners}个俘虏" : $"{prisoners} prisoner(s) held");

                    // Downed colonists
                    int downed = map.mapPawns.FreeColonistsSpawned.Count(p => p.Downed);
                    if (downed > 0)
                        parts.Add(isChinese ? $"有{downed}个殖民者倒地" : $"{downed} colonist(s) downed");

                    // Sleeping pawns mood perception
                    var allFree = map.mapPawns.FreeColonists;
                    // Only spawned, non-downed colonists on the LayDown job count as sleeping,
                    // while the total is every free colonist in the list. Example with five
                    // colonists: four asleep gives 4 > 3.0, which reads "most"; three asleep gives
                    // 3 > 3.0, which is false, so it reads "3 resting, 2 still working".
                    int sleepingCount = allFree.Count(p => p.Spawned && p.CurJobDef == JobDefOf.LayDown && !p.Downed);
                    if (sleepingCount > 0)
                    {
                        if (isChinese)
                        {
                            // The outer sleepingCount > 0 check keeps an empty colony from
                            // matching this "all sleeping" branch, since 0 >= 0 would hold.
                            if (sleepingCount >= allFree.Count)
                                parts.Add("所有殖民者都在睡觉，直播间只剩观众了，主播还在吗？");
                            else if (sleepingCount > allFree.Count * 0.6f)
                                parts.Add($"大部分殖民者都睡了（{sleepingCount}/{allFree.Count}），夜间直播ing");
                            else
                                parts.Add($"有{sleepingCount}个殖民者在休息，其他{allFree.Count - sleepingCount}人还在忙碌");
                        }
                        else
                        {
                            if (sleepingCount >= allFree.Count)
                                parts.Add("All colonists sleeping, only viewers left in chat");
                            else if (sleepingCount > allFree.Count * 0.6f)
                                parts.Add($"Most colonists sleeping ({sleepingCount}/{allFree.Count}), late night stream");
                            else
                                parts.Add($"{sleepingCount} resting, {allFree.Count - sleepingCount} still working");
                        }
                    }

                    // Current research
                    var curResearch = Find.ResearchManager?.GetProject();
                    // Missing when nothing is being researched, or when the research manager is
                    // null.
                    if (curResearch != null)
                        parts.Add(isChinese ? $"正在研究：{curResearch.LabelCap}" : $"Researching: {curResearch.LabelCap}");

                    // Recent letters/events, newest first
                    var letters = Find.LetterStack?.LettersListForReading;
                    if (letters != null && letters.Count > 0)
                    {
                        // Walks back from the end of the letter list, so with five letters it
                        // reads indices 4, 3 and 2. At most three are used, and letters with empty
                        // labels are skipped without being replaced.
                        for (int i = 0; i < UnityEngine.Mathf.Min(letters.Count, 3); i++)
                        {
                            string letter = letters[letters.Count - 1 - i].Label.CapitalizeFirst();
                            if (!string.IsNullOrEmpty(letter))
                                parts.Add(isChinese ? $"最近事件：{letter}" : $"Recent event: {letter}");
                        }
                    }
                }
                else
                {
                    // Compact: only check critical statuses, skip mood/downed/sleep details
                    int lowMood = map.mapPawns.FreeColonistsSpawned.Count(p => p.needs?.mood?.CurLevelPercentage < 0.3f);
                    // Uses the same 30 percent mood threshold and null handling as the Full
                    // branch, but with terser wording.
                    if (lowMood > 0)
                        parts.Add(isChinese ? $"{lowMood}人心情差" : $"{lowMood} sad");

                    int downed = map.mapPawns.FreeColonistsSpawned.Count(p => p.Downed);
                    if (downed > 0)
                        parts.Add(isChinese ? $"{downed}人倒地" : $"{downed} downed");

                    // Sleeping only (drop "partially sleeping" detail)
                    var allFree = map.mapPawns.FreeColonists;
                    // The allFree.Count > 0 test stops an empty colony from counting as all
                    // asleep. Partial sleep is not reported in compact mode.
                    if (allFree.Count(p => p.Spawned && p.CurJobDef == JobDefOf.LayDown && !p.Downed) >= allFree.Count && allFree.Count > 0)
                        parts.Add(isChinese ? "全睡了" : "All sleeping");
                }
            }

            // Event context
            if (eventContext != null)
            {
                // Each pair becomes "key: value" in dictionary enumeration order, without
                // translation, so callers must supply text already in the language they want.
                foreach (var kvp in eventContext)
                {
                    parts.Add($"{kvp.Key}: {kvp.Value}");
                }
            }

            // Stream overlay context — stream status, title, heat, sales, PK, lottery
            string streamContext = BuildStreamContext(isCompact);
            // Added as a single part even though it holds several items of its own, which are
            // separated inside by ", ".
            if (!string.IsNullOrEmpty(streamContext))
            {
                parts.Add(streamContext);
            }

            // Full mode joins with a full-width semicolon and compact with "; ", so the separator
            // also signals which level produced the text.
            string result = string.Join(isCompact ? "; " : "；", parts);

            // RimTalk integration: inject game knowledge into LLM context
            if (LanviTroSettings.RimTalkIntegrationEnabled && LanviTroSettings.UseNetworkAPI)
            {
                try
                {
                    // The joined context so far is passed as the query, so the knowledge reflects
                    // colony facts but is not included in them.
                    string knowledge = Compat.RimTalkBridge.BuildKnowledgePromptForChat(result, null);
                    if (!string.IsNullOrEmpty(knowledge))
                    {
                        string kLabel = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese")
                            ? "\n背景知识：" : "\nBackground knowledge: ";
                        // Knowledge goes after a newline and a label rather than into the parts
                        // list, keeping it apart from the live state facts.
                        return result + kLabel + knowledge;
                    }
                }
                catch { /* silent fallback */ }
            }

            return result;
        }

        /// <summary>
        /// Adds randomized topic seeds during idle colony periods.
        /// Picks a random topic category and generates a targeted topic hook.
        /// </summary>
        private static void AddIdleTopicSeedsCN(Map map, List<string> parts)
        {
            // Gathers candidate topics from several categories, then adds up to three chosen at
            // random. The generic nudge is always added last, so the list is never empty and at
            // least one seed is always emitted.
            List<string> seeds = new List<string>();

            // == Category 1: Notable pawn ==
            Pawn topicPawn = map.mapPawns.FreeColonists.RandomElementWithFallback();
            if (topicPawn != null)
            {
                // A colonist whose name is missing shows as "???" instead of being skipped.
                string pawnName = topicPawn.Name?.ToStringShort ?? "???";

                // Skill highlight
                if (topicPawn.skills?.skills != null)
                {
                    // Starts at zero and needs a strictly greater level, so level 0 never counts,
                    // ties keep the earlier skill in list order, and disabled skills are ignored.
                    // The seed appears only at level 8 or higher: a best of 7 gives no skill
                    // topic.
                    int highestLevel = 0;
                    SkillDef bestSkill = null;
                    foreach (var sr in topicPawn.skills.skills)
                    {
                        if (sr.Level > highestLevel && !sr.TotallyDisabled)
                        {
                            highestLevel = sr.Level;
                            bestSkill = sr.def;
                        }
                    }
                    if (highestLevel >= 8 && bestSkill != null)
                        seeds.Add($"话题：{pawnName}的{bestSkill.label}技能很高（等级{highestLevel}）");
                }

                // Notable trait
                if (topicPawn.story?.traits?.allTraits != null && topicPawn.story.traits.allTraits.Count > 0)
                {
                    // One trait is chosen at random each call, so repeated idle prompts can name
                    // different traits of the same pawn.
                    var trait = topicPawn.story.traits.allTraits.RandomElement();
                    seeds.Add($"话题：{pawnName}有{trait.Label}特质");
                }

                // Apparel
                var apparel = topicPawn.apparel?.WornApparel;
                if (apparel != null && apparel.Count > 0)
                {
                    // Takes the first worn item that covers the upper head group, if any; other
                    // apparel is not mentioned.
                    var headwear = apparel.FirstOrDefault(a => a.def.apparel.bodyPartGroups.Any(g => g == BodyPartGroupDefOf.UpperHead));
                    if (headwear != null)
                        seeds.Add($"话题：{pawnName}戴着一顶{headwear.def.label}");
                }
            }

            // == Category 2: Animals ==
            var animals = map.mapPawns.SpawnedColonyAnimals;
            if (animals.Count > 0)
            {
                seeds.Add($"话题：殖民地有{animals.Count}只动物");
            }

            // == Category 3: Art / Decoration ==
            var artThings = map.listerThings.AllThings.Where(t =>
            {
                // Scans every thing on the map for an active art component, so the cost grows with
                // map size on each idle prompt.
                var art = t.TryGetComp<CompArt>();
                return art != null && art.Active;
            }).ToList();
            if (artThings.Count > 0)
            {
                var artComp = artThings.RandomElement().TryGetComp<CompArt>();
                if (artComp != null)
                {
                    // Active is checked again on the chosen piece, and an empty title drops the
                    // art topic.
                    string artTitle = artComp.Active ? artComp.Title : "";
                    if (!string.IsNullOrEmpty(artTitle))
                        seeds.Add($"话题：殖民地的艺术品「{artTitle}」");
                }
            }

            // == Category 4: Ground items (weapons, gear) ==
            var weapons = map.listerThings.ThingsInGroup(ThingRequestGroup.Weapon).Where(t => t.Spawned).ToList();
            if (weapons.Count > 0)
            {
                var weapon = weapons.RandomElement();
                seeds.Add($"话题：地上有一把{weapon.def.label}");
            }

            // Any spawned haulable thing qualifies, so this may name common items as well as
            // valuable ones.
            var valuables = map.listerThings.ThingsInGroup(ThingRequestGroup.HaulableEver).Where(t => t.Spawned).ToList();
            if (valuables.Count > 0)
            {
                var item = valuables.RandomElement();
                seeds.Add($"话题：殖民地有{item.def.label}");
            }

            // == Category 5: Wealth stories ==
            float wealth = map.wealthWatcher.WealthTotal;
            // Wealth above 50000 reads as rich and below 3000 as poor. Values between those limits
            // add no wealth topic.
            if (wealth > 50000f)
                seeds.Add("话题：殖民地已经很富了");
            else if (wealth < 3000f)
                seeds.Add("话题：殖民地好穷");

            // Last resort: generic topic nudge
            seeds.Add("话题：观众闲聊，可以聊吃的、整活、调侃主播、玩梗、聊游戏策略等任何话题");

            // Pick up to 3 random seeds to inject variety
            int seedCount = UnityEngine.Mathf.Min(3, seeds.Count);
            // Each pick is removed from seeds, so a single call never repeats a topic. With two
            // candidates, both are added in random order.
            for (int i = 0; i < seedCount; i++)
            {
                string s = seeds.RandomElement();
                seeds.Remove(s);
                parts.Add(s);
            }
        }

        /// <summary>
        /// English version of idle topic seeds.
        /// </summary>
        private static void AddIdleTopicSeedsEN(Map map, List<string> parts)
        {
            // Mirrors the Chinese version's categories, thresholds and selection step, changing
            // only the wording, so any change to the logic needs to be made in both.
            List<string> seeds = new List<string>();

            // == Category 1: Notable pawn ==
            Pawn topicPawn = map.mapPawns.FreeColonists.RandomElementWithFallback();
            if (topicPawn != null)
            {
                string pawnName = topicPawn.Name?.ToStringShort ?? "???";

                // Skill highlight
                if (topicPawn.skills?.skills != null)
                {
                    // Same rule as the Chinese version: strictly greater, so ties keep the first
                    // skill, level 0 never counts, disabled skills are ignored, and only level 8
                    // or more produces a topic.
                    int highestLevel = 0;
                    SkillDef bestSkill = null;
                    foreach (var sr in topicPawn.skills.skills)
                    {
                        if (sr.Level > highestLevel && !sr.TotallyDisabled)
                        {
                            highestLevel = sr.Level;
                            bestSkill = sr.def;
                        }
                    }
                    if (highestLevel >= 8 && bestSkill != null)
                        seeds.Add($"Topic: {pawnName}'s {bestSkill.label} skill is high (level {highestLevel})");
                }

                // Notable trait
                if (topicPawn.story?.traits?.allTraits != null && topicPawn.story.traits.allTraits.Count > 0)
                {
                    var trait = topicPawn.story.traits.allTraits.RandomElement();
                    seeds.Add($"Topic: {pawnName} has the {trait.Label} trait");
                }

                // Apparel
                var apparel = topicPawn.apparel?.WornApparel;
                if (apparel != null && apparel.Count > 0)
                {
                    // Takes the first worn item that covers the upper head group, if any.
                    var headwear = apparel.FirstOrDefault(a => a.def.apparel.bodyPartGroups.Any(g => g == BodyPartGroupDefOf.UpperHead));
                    if (headwear != null)
                        seeds.Add($"Topic: {pawnName} is wearing a {headwear.def.label}");
                }
            }

            // == Category 2: Animals ==
            var animals = map.mapPawns.SpawnedColonyAnimals;
            if (animals.Count > 0)
            {
                seeds.Add($"Topic: colony has {animals.Count} animals");
            }

            // == Category 3: Art / Decoration ==
            var artThings = map.listerThings.AllThings.Where(t =>
            {
                var art = t.TryGetComp<CompArt>();
                return art != null && art.Active;
            }).ToList();
            if (artThings.Count > 0)
            {
                var artComp = artThings.RandomElement().TryGetComp<CompArt>();
                if (artComp != null)
                {
                    // Active is checked again on the chosen piece, and an empty title drops the
                    // art topic.
                    string artTitle = artComp.Active ? artComp.Title : "";
                    if (!string.IsNullOrEmpty(artTitle))
                        seeds.Add($"Topic: colony art piece \"{artTitle}\"");
                }
            }

            // == Category 4: Ground items (weapons, gear) ==
            var weapons = map.listerThings.ThingsInGroup(ThingRequestGroup.Weapon).Where(t => t.Spawned).ToList();
            if (weapons.Count > 0)
            {
                var weapon = weapons.RandomElement();
                seeds.Add($"Topic: there's a {weapon.def.label} on the ground");
            }

            var valuables = map.listerThings.ThingsInGroup(ThingRequestGroup.HaulableEver).Where(t => t.Spawned).ToList();
            if (valuables.Count > 0)
            {
                var item = valuables.RandomElement();
                seeds.Add($"Topic: colony has {item.def.label}");
            }

            // == Category 5: Wealth stories ==
            float wealth = map.wealthWatcher.WealthTotal;
            // Wealth above 50000 reads as rich and below 3000 as poor, with no topic in between.
            if (wealth > 50000f)
                seeds.Add("Topic: colony is quite rich now");
            else if (wealth < 3000f)
                seeds.Add("Topic: colony is really poor");

            // Last resort: generic topic nudge
            seeds.Add("Topic: viewers chatting freely, can talk about food, memes, roasting the streamer, game strategy, anything");

            // Pick up to 3 random seeds to inject variety
            int seedCount = UnityEngine.Mathf.Min(3, seeds.Count);
            // Picks without replacement, so one call adds at most three distinct seeds and never
            // repeats one.
            for (int i = 0; i < seedCount; i++)
            {
                string s = seeds.RandomElement();
                seeds.Remove(s);
                parts.Add(s);
            }
        }

        /// <summary>
        /// Builds a comma-separated stream status line. Each later item adds ", " only when text is
        /// already present, so the result never starts with a separator.
        /// </summary>
        private static string BuildStreamContext(bool compact = false)
        {
            var ctx = new System.Text.StringBuilder();
            bool chinese = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");

            var comp = LiveChatGameComponent.Instance;
            // Without the game component the whole stream section is empty, even if the title or
            // sales could still be read.
            if (comp == null) return "";

            // Stream status & viewer count
            if (LanviTroSettings.ChatEnabled)
            {
                int viewers = 0;
                var viewerPool = ViewerPoolWorldComponent.Instance;
                if (viewerPool != null)
                {
                    // Counts only regular viewers from the pool, and reports 0 when there is no
                    // pool.
                    viewers = viewerPool.GetRegularViewers().Count;
                }
                if (chinese)
                    ctx.Append(compact ? $"直播中,约{viewers}人" : $"直播间状态: 直播中, 观众数约{viewers}");
                else
                    ctx.Append(compact ? $"Live, ~{viewers} viewers" : $"Stream status: live, ~{viewers} viewers");
            }

            // Stream title
            var title = StreamTitleManager.GetDisplayTitle();
            if (!string.IsNullOrEmpty(title))
            {
                if (ctx.Length > 0) ctx.Append(", ");
                // Compact mode inserts the bare title with no label.
                if (compact)
                    ctx.Append(title);
                else
                    ctx.Append(chinese ? $"直播间标题: {title}" : $"Stream title: {title}");
            }

            // Heat score
            if (comp.audienceSimulator != null)
            {
                // Scales heatScore so that 5 reads as 100 percent: a score of 2.37 gives 47.4,
                // which rounds to 47.
                int heatPct = UnityEngine.Mathf.RoundToInt(comp.audienceSimulator.heatScore / 5f * 100f);
                if (ctx.Length > 0) ctx.Append(", ");
                if (chinese)
                    ctx.Append(compact ? $"热度{heatPct}%" : $"热度: {heatPct}%");
                else
                    ctx.Append(compact ? $"Heat {heatPct}%" : $"Heat: {heatPct}%");
            }

            // Sales active
            var sales = LivestreamSalesManager.Instance;
            // Appears only while selling is active, with the count of listed items.
            if (sales != null && sales.isSelling)
            {
                int items = sales.salesItems.Count;
                if (ctx.Length > 0) ctx.Append(", ");
                if (compact)
                    ctx.Append(chinese ? $"带货{items}件" : $"{items} items on sale");
                else if (chinese)
                    ctx.Append($"带货中: {items}件商品上架");
                else
                    ctx.Append($"Selling: {items} items listed");
            }

            // PK active
            if (StreamPKSystem.IsPKActive)
            {
                if (ctx.Length > 0) ctx.Append(", ");
                if (compact)
                    ctx.Append(chinese ? "PK中" : "PK active");
                else
                {
                    // A missing player task shows as "?" instead of dropping the PK line.
                    var playerTask = StreamPKSystem.PlayerTask;
                    ctx.Append(chinese
                        ? $"PK中: 对战{StreamPKSystem.OpponentName}, 任务{playerTask?.GetTaskDescription() ?? "?"}"
                        : $"PK active: vs {StreamPKSystem.OpponentName}, task: {playerTask?.GetTaskDescription() ?? "?"}"
                    );
                }
            }

            // Lottery active
            if (StreamInteractionSystem.IsLotteryActive)
            {
                if (ctx.Length > 0) ctx.Append(", ");
                // The English text is the same in both modes, and only the Chinese wording
                // shortens in compact.
                ctx.Append(chinese ? (compact ? "抽奖中" : "抽奖进行中") : "Lottery active");
            }

            return ctx.ToString();
        }

        /// <summary>
        /// Gathers fresh context on every call and wraps it in a request for three to six lines of
        /// mixed style. The category argument plays no part in the text built here.
        /// </summary>
        public static string BuildUserPrompt(string category, Dictionary<string, string> eventContext = null)
        {
            bool isChinese = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");
            string context = BuildContextPrompt(eventContext);
            if (isChinese)
                return $"当前情况：{context}\n请生成3-6条不同风格的弹幕，每条一行，风格多样化（称赞/嘲讽/调侃/惊呼混搭）。";
            return $"Current situation: {context}\nGenerate 3-6 chat messages with diverse styles (praise/mock/tease/exclaim mixed), one per line.";
        }
    }
}
