/*
 * Def classes read from XML: tip tiers with silver ranges, bonus item lists and global cooldowns,
 * and chat templates grouped by category.
 */
using System.Collections.Generic;
using Verse;
using RimWorld;

namespace LanviTro
{
    /// <summary>
    /// 小费档位 Def
    /// </summary>
    public class LiveChatTipTierDef : Def
    {
        public float baseChance = 0.5f;

        /// <summary>
        /// 基础白银掉落范围（会根据地图财富动态放大）
        /// </summary>
        public IntRange silverRange = new IntRange(5, 20);

        /// <summary>
        /// 额外奖励物品列表
        /// </summary>
        public List<TipBonusItem> bonusThings = new List<TipBonusItem>();

        /// <summary>
        /// 全局冷却时间（单位：游戏日）
        /// </summary>
        public float globalCooldownDays = 0f;
    }

    /// <summary>
    /// 小费奖励物品
    /// </summary>
    public class TipBonusItem
    {
        public ThingDef thingDef;
        /// <summary>
        /// Rolled once per drop, then multiplied by the wealth multiplier in DeliverTip and floored
        /// at 1.
        /// </summary>
        public IntRange countRange = new IntRange(1, 1);
        /// <summary>
        /// Rolled as weight / 100, so the default of 1 gives a 1% chance.
        /// </summary>
        public float weight = 1f; // 掉落概率（百分比）
    }

    /// <summary>
    /// 聊天模板 Def
    /// </summary>
    public class LiveChatTemplateDef : Def
    {
        public string category = "Praise"; // Praise, Curse, Warning, Funny, Info, Question, Tip

        public List<string> templates = new List<string>();
    }
}
