/*
 * Enums and the small data class that the rest of the mod names: viewer pacing and rank, game
 * event kinds, tip tiers, PK task kinds, AI providers, chat message kinds and a social post.
 */
using RimWorld;

namespace LanviTro
{
    /// <summary>The value is the viewer's weight (ViewerFrequencyHelper.GetWeight).</summary>
    public enum ViewerFrequency
    {
        Quiet = 0,
        Rare = 1,
        Normal = 2,
        Active = 3,
        Spammer = 4
    }

    /// <summary>Ordered from lowest to highest; saved as its integer value.</summary>
    public enum ViewerRank
    {
        Normal = 0,
        Fan = 1,
        Captain = 2,
        Commander = 3,
        Governor = 4
    }

    public enum GameEventType
    {
        StreamStart,
        RaidStarted,
        RaidDefeated,
        PawnDied,
        PawnRescued,
        MentalBreak,
        Marriage,
        SocialInteract,
        PartyFinished,
        ResearchCompleted,
        TrainingSuccess,
        SeasonChanged,
        WeatherChanged,
        ColonyFamine,
        LetterReceived,
        SpamMode
    }

    /// <summary>Ordered by size; saved as its integer value.</summary>
    public enum TipTierType
    {
        None,
        Small,
        Medium,
        Large,
        Carnival,
        SuperRocket
    }

    public enum PKTaskType
    {
        GrowCrops,
        CraftItem,
        MineOre,
        CookMeals
    }

    /// <summary>Saved by name, so the order does not matter.</summary>
    public enum LanviTroProvider
    {
        None,
        OpenAI,
        DeepSeek,
        Google,
        Grok,
        GLM,
        OpenRouter,
        Player2,
        SiliconFlow
    }

    public enum ChatMessageType
    {
        Normal,
        Tip,
        OnCall
    }

    /// <summary>A post read from the social feed of RimChatBridge.</summary>
    public class SocialPostInfo
    {
        public Faction sourceFaction;
        public string summary;
        /// <summary>Above 30 reads as hot, below -30 as cynical.</summary>
        public int sentiment;
    }
}
