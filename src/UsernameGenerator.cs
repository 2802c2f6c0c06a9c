/*
 * Makes random viewer names and colors for the chat and checks names against a block list.
 * GenerateUsername and GenerateUsernameThreadSafe follow the same steps; the second takes every
 * random choice from a caller-supplied System.Random instead of Verse's Rand. With a 30% chance,
 * and only while a shown map has free colonists, the name is built from a colonist's name;
 * otherwise it is an adjective plus a noun in Chinese or English. An optional faction badge is put
 * in front, and every result goes through SanitizeName.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine;
using RimWorld;
using Verse;

namespace LanviTro
{
    public static class UsernameGenerator
    {
        /// <summary>
        /// Words that FilterName masks and IsBlockedName detects.
        /// </summary>
        private static readonly string[] BlockedWords = new string[]
        {
            "习近平", "江泽民", "胡锦涛", "温家宝", "李克强", "毛泽东", "邓小平",
            "周恩来", "刘少奇", "朱镕基", "李鹏", "蒋介石", "蒋中正",
            "法轮功", "法轮", "六四", "天安门", "台独", "藏独", "疆独",
            "习近平", "习大大", "包子", "审查", "敏感词",
            "希特勒", "纳粹", "ISIS", "塔利班"
        };

        private static readonly string[] AdjectivesCN = new string[]
        {
            "快乐的", "优秀的", "沉默的", "疯狂的", "可爱的", "暴躁的",
            "温柔的", "神秘的", "无聊的", "饥饿的", "悠闲的", "勇敢的",
            "胆小的", "忠诚的", "狡猾的", "孤独的", "热情的", "冷漠的",
            "聪明的", "笨拙的", "优雅的", "帅气的", "漂亮的", "强壮的",
            "虚弱的", "富有的", "贫穷的", "高贵的", "卑微的", "浪漫的"
        };

        private static readonly string[] NounsCN = new string[]
        {
            "旅人", "商人", "猎人", "农夫", "学者", "骑士", "盗贼",
            "诗人", "铁匠", "渔夫", "浪子", "守望者", "探索者", "冒险家",
            "观察者", "预言家", "流浪猫", "星际客", "边缘客", "追梦人",
            "拾荒者", "酿酒师", "牧羊人", "夜行侠", "食客", "造梦师",
            "种田人", "矿工", "厨师", "医生"
        };

        private static readonly string[] AdjectivesEN = new string[]
        {
            "Happy", "Silent", "Crazy", "Cute", "Angry", "Gentle", "Mysterious",
            "Bored", "Hungry", "Brave", "Cowardly", "Loyal", "Clever", "Clumsy",
            "Elegant", "Cool", "Strong", "Rich", "Noble", "Romantic", "Lonely",
            "Passionate", "Cold", "Smart", "Wild", "Lazy", "Proud", "Shy", "Bold", "Fierce"
        };

        private static readonly string[] NounsEN = new string[]
        {
            "Traveler", "Merchant", "Hunter", "Farmer", "Scholar", "Knight",
            "Thief", "Poet", "Smith", "Fisher", "Wanderer", "Watcher",
            "Explorer", "Adventurer", "Observer", "Prophet", "Dreamer",
            "Pioneer", "Drifter", "Seeker", "Scavenger", "Brewer", "Shepherd",
            "NightOwl", "Diner", "Maker", "Miner", "Cook", "Doc", "Pilot"
        };

        /// <summary>
        /// Palette for name colors. The color is picked independently of the name.
        /// </summary>
        private static readonly Color[] UserColors = new Color[]
        {
            new Color(1f, 0.4f, 0.4f),
            new Color(0.4f, 1f, 0.4f),
            new Color(0.4f, 0.6f, 1f),
            new Color(1f, 1f, 0.4f),
            new Color(1f, 0.4f, 1f),
            new Color(0.4f, 1f, 1f),
            new Color(1f, 0.7f, 0.4f),
            new Color(0.7f, 0.4f, 1f)
        };

        private static List<string> usedUsernames = new List<string>();

        public static string GenerateUsername(out Color color, Faction factionBadge = null)
        {
            // The Chinese word lists are used whenever the active language's English name contains
            // "Chinese", which covers every Chinese variant.
            bool isCN = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");

            string username;

            // This path is taken only when a map is shown and has free colonists; otherwise the
            // word-list path below runs.
            if (Rand.Chance(0.3f) && Find.CurrentMap != null)
            {
                List<Pawn> pawns = Find.CurrentMap.mapPawns.FreeColonists;
                if (pawns.Count > 0)
                {
                    Pawn targetPawn = pawns.RandomElement();
                    username = GeneratePawnVariant(targetPawn, isCN);
                    color = UserColors[Rand.Range(0, UserColors.Length)];
                    // The badge is added before sanitizing, so tags or blocked words inside it are
                    // handled too.
                    if (factionBadge != null)
                    {
                        username = FactionFanSystem.GetFactionFanBadge(factionBadge) + username;
                    }
                    return SanitizeName(username);
                }
            }

            if (isCN)
            {
                string adj = AdjectivesCN[Rand.Range(0, AdjectivesCN.Length)];
                string noun = NounsCN[Rand.Range(0, NounsCN.Length)];
                // Chinese names get no number suffix. English ones run an adjective, a noun and a
                // number together.
                username = adj + noun;
            }
            else
            {
                string adj = AdjectivesEN[Rand.Range(0, AdjectivesEN.Length)];
                string noun = NounsEN[Rand.Range(0, NounsEN.Length)];
                int num = Rand.Range(1, 999);
                username = adj + noun + num.ToString();
            }

            color = UserColors[Rand.Range(0, UserColors.Length)];

            if (factionBadge != null)
            {
                username = FactionFanSystem.GetFactionFanBadge(factionBadge) + username;
            }

            return SanitizeName(username);
        }

        public static string GenerateUsernameThreadSafe(out Color color, System.Random rng, Faction factionBadge = null)
        {
            bool isCN = LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese");

            string username;

            if (rng.NextDouble() < 0.3 && Find.CurrentMap != null)
            {
                List<Pawn> pawns = Find.CurrentMap.mapPawns.FreeColonists;
                if (pawns.Count > 0)
                {
                    // Copied to an array so that rng can index it.
                    Pawn[] pawnArray = pawns.ToArray();
                    Pawn targetPawn = pawnArray[rng.Next(pawnArray.Length)];
                    username = GeneratePawnVariantThreadSafe(targetPawn, isCN, rng);
                    color = UserColors[rng.Next(UserColors.Length)];
                    if (factionBadge != null)
                    {
                        username = FactionFanSystem.GetFactionFanBadge(factionBadge) + username;
                    }
                    return SanitizeName(username);
                }
            }

            if (isCN)
            {
                string adj = AdjectivesCN[rng.Next(AdjectivesCN.Length)];
                string noun = NounsCN[rng.Next(NounsCN.Length)];
                username = adj + noun;
            }
            else
            {
                string adj = AdjectivesEN[rng.Next(AdjectivesEN.Length)];
                string noun = NounsEN[rng.Next(NounsEN.Length)];
                // System.Random.Next excludes its upper bound, so the suffix runs from 1 to 998.
                int num = rng.Next(1, 999);
                username = adj + noun + num.ToString();
            }

            color = UserColors[rng.Next(UserColors.Length)];

            if (factionBadge != null)
            {
                username = FactionFanSystem.GetFactionFanBadge(factionBadge) + username;
            }

            return SanitizeName(username);
        }

        private static string GeneratePawnVariant(Pawn pawn, bool isCN)
        {
            // A pawn without a name becomes "???". Chinese variants put a one-character prefix
            // before the full name; English ones append a fan word and a number.
            string name = pawn.Name?.ToStringFull ?? "???";
            if (isCN)
            {
                string[] variants = new string[] { "小", "大", "老", "阿", "胖", "瘦", "帅" };
                return SanitizeName(variants.RandomElement() + name);
            }
            else
            {
                string[] variants = new string[] { "_fan", "Fan", "Lover", "Simp", "Stan", "Hater" };
                return SanitizeName(name + variants.RandomElement() + Rand.Range(1, 99));
            }
        }

        /// <summary>
        /// Mirror of GeneratePawnVariant that takes the variant and the number from rng.
        /// </summary>
        private static string GeneratePawnVariantThreadSafe(Pawn pawn, bool isCN, System.Random rng)
        {
            string name = pawn.Name?.ToStringFull ?? "???";
            if (isCN)
            {
                string[] variants = new string[] { "小", "大", "老", "阿", "胖", "瘦", "帅" };
                return SanitizeName(variants[rng.Next(variants.Length)] + name);
            }
            else
            {
                string[] variants = new string[] { "_fan", "Fan", "Lover", "Simp", "Stan", "Hater" };
                // Next(1, 99) gives 1 to 98.
                return SanitizeName(name + variants[rng.Next(variants.Length)] + rng.Next(1, 99).ToString());
            }
        }

        /// <summary>
        /// Case-insensitive containment check; null or empty names count as not blocked.
        /// </summary>
        public static bool IsBlockedName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string lower = name.ToLower();
            foreach (string word in BlockedWords)
            {
                if (lower.Contains(word.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces each occurrence of a blocked word with as many asterisks as it has characters.
        /// Matching here is case-sensitive, unlike IsBlockedName. Null or empty input comes back
        /// unchanged.
        /// </summary>
        public static string FilterName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            foreach (string word in BlockedWords)
            {
                if (name.Contains(word))
                {
                    name = name.Replace(word, new string('*', word.Length));
                }
            }
            return name;
        }

        /// <summary>
        /// Strips anything between "&lt;" and "&gt;", such as rich-text tags, before filtering, so
        /// "&lt;b&gt;Name&lt;/b&gt;" becomes "Name". Trimming runs last, after masking.
        /// </summary>
        private static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            name = Regex.Replace(name, @"<[^>]+>", string.Empty);
            name = FilterName(name);
            return name.Trim();
        }
    }
}
