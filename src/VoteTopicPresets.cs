/*
 * Holds a fixed list of audience vote topics, each a question with its answer choices.
 */
using System.Collections.Generic;

namespace LanviTro
{
    public static class VoteTopicPresets
    {
        /// <summary>
        /// Title-plus-options pair. Being a struct, it is copied on assignment, but every copy
        /// shares the same options list.
        /// </summary>
        public struct VotePreset
        {
            public string title;
            public List<string> options;
            public VotePreset(string title, List<string> options)
            {
                this.title = title;
                this.options = options;
            }
        }

        /// <summary>
        /// Fifteen presets, each with exactly four options, all written in Chinese with no language
        /// switch. readonly fixes only the array reference, so its entries and their option lists
        /// can still be changed.
        /// </summary>
        public static readonly VotePreset[] AllPresets = new VotePreset[]
        {
            new VotePreset("袭击来了——怎么应对？", new List<string> { "正面硬刚", "龟缩防守", "谈判", "诱敌伏击" }),
            new VotePreset("俘虏抓到了——怎么处置？", new List<string> { "招募", "处决", "释放", "卖掉" }),
            new VotePreset("商人来了——买什么？", new List<string> { "药品", "武器", "零部件", "食物" }),
            new VotePreset("殖民者崩溃了！", new List<string> { "安抚", "让他冷静", "逮捕", "不管" }),
            new VotePreset("危险动物出没！", new List<string> { "猎杀", "驯服", "绕开", "做陷阱" }),
            new VotePreset("新人想加入殖民地！", new List<string> { "欢迎！", "拒绝", "观察期", "看能力再说" }),
            new VotePreset("基地脏乱差！", new List<string> { "立即打扫", "先干活", "搞美化", "无视" }),
            new VotePreset("食物快吃完了！", new List<string> { "打猎", "种地", "交易", "抢劫" }),
            new VotePreset("研究方向选哪个？", new List<string> { "武器", "医疗", "农业", "建筑" }),
            new VotePreset("要不要扩建？", new List<string> { "盖新房", "往地下挖", "暂不扩建", "先加固" }),
            new VotePreset("有人生病了——怎么办？", new List<string> { "全力治疗", "草药即可", "交给命运", "安乐死" }),
            new VotePreset("主播接下来干什么？", new List<string> { "建造", "打猎", "研究", "交易" }),
            new VotePreset("谁该拿最好的装备？", new List<string> { "射手", "医生", "厨师", "工匠" }),
            new VotePreset("敌对派系求和了！", new List<string> { "接受", "要贡品", "拒绝", "谈条件" }),
            new VotePreset("着火了！", new List<string> { "灭火", "抢救物资", "封锁区域", "让它烧" })
        };
    }
}
