/*
 * Turns a ViewerFrequency into chat pacing numbers, covering the gap between messages, burst size
 * and spacing, and a simulated typing delay. It also supplies a display colour and label,
 * conversions to and from a 0-3 index, and a weighted random roll. Durations are game ticks, at 60
 * per second as in CalcTypingTicks.
 */
using UnityEngine;
using Verse;

namespace LanviTro
{
    public static class ViewerFrequencyHelper
    {
        /// <summary>
        /// The weight is the enum's underlying integer, so it depends entirely on the numbers
        /// assigned in the enum declaration.
        /// </summary>
        public static int GetWeight(ViewerFrequency freq)
        {
            return (int)freq;
        }

        /// <summary>
        /// At 60 ticks per second: Rare 60 s, Normal 20 s, Active 8 s, Spammer about 3.3 s.
        /// Unlisted values get Normal's figure.
        /// </summary>
        public static int GetCooldownTicks(ViewerFrequency freq)
        {
            switch (freq)
            {
                case ViewerFrequency.Rare: return 3600;
                case ViewerFrequency.Normal: return 1200;
                case ViewerFrequency.Active: return 480;
                case ViewerFrequency.Spammer: return 200;
                default: return 1200;
            }
        }

        /// <summary>
        /// Verse's integer Rand.Range excludes its upper bound, so Active sends 1-2 messages and
        /// Spammer 2-4. Normal sends 2 about one time in five.
        /// </summary>
        public static int GetBurstCount(ViewerFrequency freq)
        {
            switch (freq)
            {
                case ViewerFrequency.Rare: return 1;
                case ViewerFrequency.Normal: return Rand.Chance(0.2f) ? 2 : 1;
                case ViewerFrequency.Active: return Rand.Range(1, 3);
                case ViewerFrequency.Spammer: return Rand.Range(2, 5);
                default: return 1;
            }
        }

        /// <summary>
        /// Base gap is 60 ticks for Active, 30 for Spammer and 90 otherwise, plus 30-120 inclusive.
        /// Example: Spammer ranges 60-150 ticks, Rare and Normal 120-210.
        /// </summary>
        public static int GetBurstInterval(ViewerFrequency freq)
        {
            int baseInterval = freq == ViewerFrequency.Active ? 60 : (freq == ViewerFrequency.Spammer ? 30 : 90);
            return baseInterval + Rand.RangeInclusive(30, 120);
        }

        /// <summary>
        /// Length times 0.15 s plus 0.5-2 s random, scaled by frequency, then converted at 60 ticks
        /// per second. Example: 20 chars with a roll of 1.0 gives 4 s, and Active's 0.8 makes that
        /// 3.2 s, or 192 ticks. message must be non-null.
        /// </summary>
        public static int CalcTypingTicks(string message, ViewerFrequency freq)
        {
            float charsPerSec = 0.15f;
            float baseTime = message.Length * charsPerSec + Rand.Range(0.5f, 2f);
            float multiplier = freq == ViewerFrequency.Active ? 0.8f : (freq == ViewerFrequency.Rare ? 1.5f : (freq == ViewerFrequency.Spammer ? 0.6f : 1f));
            baseTime *= multiplier;
            return Mathf.RoundToInt(baseTime * 60f);
        }

        public static Color GetColor(this ViewerFrequency freq)
        {
            switch (freq)
            {
                case ViewerFrequency.Rare: return new Color(0.5f, 0.7f, 1.0f);
                case ViewerFrequency.Normal: return new Color(0.5f, 0.85f, 0.5f);
                case ViewerFrequency.Active: return new Color(1f, 0.8f, 0.3f);
                case ViewerFrequency.Spammer: return new Color(1f, 0.45f, 0.45f);
                default: return Color.white;
            }
        }

        public static string ToLabel(this ViewerFrequency freq)
        {
            switch (freq)
            {
                case ViewerFrequency.Rare: return "LanviTro_FreqRare".Translate();
                case ViewerFrequency.Normal: return "LanviTro_FreqNormal".Translate();
                case ViewerFrequency.Active: return "LanviTro_FreqActive".Translate();
                case ViewerFrequency.Spammer: return "LanviTro_FreqSpammer".Translate();
                default: return "LanviTro_FreqNormal".Translate();
            }
        }

        /// <summary>
        /// Clamping makes any out-of-range index safe, e.g. -5 maps to Rare and 9 to Spammer. The
        /// default branch is never reached.
        /// </summary>
        public static ViewerFrequency FromIndex(int index)
        {
            switch (Mathf.Clamp(index, 0, 3))
            {
                case 0: return ViewerFrequency.Rare;
                case 1: return ViewerFrequency.Normal;
                case 2: return ViewerFrequency.Active;
                case 3: return ViewerFrequency.Spammer;
                default: return ViewerFrequency.Normal;
            }
        }

        public static int ToIndex(ViewerFrequency freq)
        {
            switch (freq)
            {
                case ViewerFrequency.Rare: return 0;
                case ViewerFrequency.Normal: return 1;
                case ViewerFrequency.Active: return 2;
                case ViewerFrequency.Spammer: return 3;
                default: return 1;
            }
        }

        /// <summary>
        /// Cumulative thresholds give Rare 30%, Normal 40%, Active 20% and Spammer 10%.
        /// </summary>
        public static ViewerFrequency RollRandom()
        {
            float roll = Rand.Value;
            if (roll < 0.3f) return ViewerFrequency.Rare;
            if (roll < 0.7f) return ViewerFrequency.Normal;
            if (roll < 0.9f) return ViewerFrequency.Active;
            return ViewerFrequency.Spammer;
        }
    }
}
