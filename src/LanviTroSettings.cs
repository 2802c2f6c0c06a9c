/*
 * Keeps every mod option in public static fields, so the chat, tip, title and window code can read
 * them without holding a settings instance. ExposeData runs the same Scribe calls both to write
 * and to read them. Only in LoadingVars mode does it add steps that carry values from older keys
 * into current ones. GetPlayerName returns PlayerName and, when that is empty, falls back to the
 * current map's first free colonist.
 */
using Verse;
using UnityEngine;
using System.Linq;

namespace LanviTro
{
    /// <summary>
    /// LanviTro MOD 設置類
    /// 儲存Mod的配置選項
    /// </summary>
    public class LanviTroSettings : ModSettings
    {
        // 功能開關
        public static bool ChatEnabled = true;
        public static bool TipsEnabled = true;
        public static int WindowOpacity = 70;
        public static int MaxMessagesOnScreen = 10;
        public static float TipChance = 0.3f; // 發送投幣的機率
        public static float ChatDensity = 1.0f; // 彈幕密度倍率
        public static bool TransparentBackground = true; // 彈幕背景透明
        
        // API 相關
        public static bool UseNetworkAPI = false; // 是否使用API，預設為否
        public static bool PlayerChatEnabled = true;
        public static int LocalTemplateMode = 1;
        public static string CustomKaomoji = "";
        public static LanviTroProvider APIProvider = LanviTroProvider.Google; // API提供商
        public static string APIKey = "";
        public static string APIModel = "";
        public static string EndpointUrl = ""; // 通用端點 URL
        public static string CustomSystemPrompt = ""; // 自定義系統初始提示詞
        public static string PlayerName = ""; // 玩家名稱（空值時自動使用第一個Pawn）

        // ── AI 整合捕獲的閒聊氣泡 ──
        public static bool RimTalkIntegrationEnabled = true;
        public static bool RimChatIntegrationEnabled = true;
        // 整合氣泡讀取間隔（秒）
        public static float AIRequestInterval = 8f;

        // 直播間標題
        public static string StreamTitle = "";

        // 自動換標題功能設定（預設 6 小時）
        public static bool AutoChangeTitle = true;
        public static float AutoChangeTitleHours = 6f;

        // 聊天視窗字體大小
        public static int ChatFontSize = 1;

        // 送給 AI 的遊戲上下文等級
        public static int AIContextLevel = 0;

        // 聊天視窗位置與大小 (持久化)
        public static float ChatWindowX = -1f;
        public static float ChatWindowY = -1f;
        public static float ChatWindowW = 0f;
        public static float ChatWindowH = 0f;

        /// <summary>
        /// 序列化/反序列化設置
        /// </summary>
        public override void ExposeData()
        {
            // Each Look pairs a field with a key and a default, and a file that lacks the key
            // loads that default into the field.
            Scribe_Values.Look(ref ChatEnabled, "ChatEnabled", true);
            Scribe_Values.Look(ref TipsEnabled, "TipsEnabled", true);
            Scribe_Values.Look(ref WindowOpacity, "WindowOpacity", 70);
            Scribe_Values.Look(ref MaxMessagesOnScreen, "MaxMessagesOnScreen", 10);

            // TipChance 现在为 0–1 标准化概率；舊版儲存的是倍率，換算為 倍率 × 0.3。
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                // The old multiplier is read only during loading and scaled to a probability: 2.0
                // becomes 0.6, while 5.0 gives 1.5, which Clamp01 cuts to 1.
                float oldLinear = 1.0f;
                Scribe_Values.Look(ref oldLinear, "TipChanceMultiplier", 1.0f);
                TipChance = Mathf.Clamp01(oldLinear * 0.3f);
            }
            // This read comes after the migration step, so a saved TipChance key decides the final
            // value; without one, the migrated value stays.
            Scribe_Values.Look(ref TipChance, "TipChance", Scribe.mode == LoadSaveMode.LoadingVars ? TipChance : 0.3f);

            Scribe_Values.Look(ref ChatDensity, "ChatDensity", 1.0f);
            Scribe_Values.Look(ref TransparentBackground, "TransparentBackground", true);
            Scribe_Values.Look(ref UseNetworkAPI, "UseNetworkAPI", false);
            
            // 以字串方式儲存提供商，避免 enum 定義順序影響已存配置
            string providerStr = APIProvider.ToString();
            // On save, providerStr holds the current provider's name. On load, the saved text
            // overwrites it. The next line then assigns the parsed provider in both modes.
            Scribe_Values.Look(ref providerStr, "APIProvider", "Google");
            APIProvider = LanviTroProviderRegistry.FromString(providerStr);
            Scribe_Values.Look(ref APIKey, "APIKey", "");
            Scribe_Values.Look(ref APIModel, "APIModel", "");
            Scribe_Values.Look(ref EndpointUrl, "EndpointUrl", "");
            // 向後相容（舊版 CustomEndpointUrl 欄位）
            if (Scribe.mode == LoadSaveMode.LoadingVars && string.IsNullOrEmpty(EndpointUrl))
            {
                // This only runs when no current URL was loaded. A non-empty value under the old
                // key is copied across, while an empty one leaves EndpointUrl empty.
                string oldCustomUrl = "";
                Scribe_Values.Look(ref oldCustomUrl, "CustomEndpointUrl", "");
                if (!string.IsNullOrEmpty(oldCustomUrl))
                    EndpointUrl = oldCustomUrl;
            }
            Scribe_Values.Look(ref CustomSystemPrompt, "CustomSystemPrompt", "");
            Scribe_Values.Look(ref PlayerName, "PlayerName", "");
            Scribe_Values.Look(ref PlayerChatEnabled, "PlayerChatEnabled", true);
            
            // 本地排隊系統設定
            Scribe_Values.Look(ref LocalTemplateMode, "LocalTemplateMode", 1);
            Scribe_Values.Look(ref CustomKaomoji, "CustomKaomoji", "");
            
            // AI 整合捕獲
            Scribe_Values.Look(ref RimTalkIntegrationEnabled, "RimTalkIntegrationEnabled", true);
            Scribe_Values.Look(ref RimChatIntegrationEnabled, "RimChatIntegrationEnabled", true);
            Scribe_Values.Look(ref AIRequestInterval, "AIRequestInterval", 8.0f);
            // Any loaded value of exactly 10 is treated as the old default and becomes 8,
            // including one a user chose on purpose. Other values, such as 12, are kept.
            if (Scribe.mode == LoadSaveMode.LoadingVars && AIRequestInterval == 10.0f)
                AIRequestInterval = 8.0f; // 舊 config 預設值移行
            
            // 直播間標題
            Scribe_Values.Look(ref StreamTitle, "StreamTitle", "");
            
            // 自動換標題設定
            Scribe_Values.Look(ref AutoChangeTitle, "AutoChangeTitle", true);
            Scribe_Values.Look(ref AutoChangeTitleHours, "AutoChangeTitleHours", 6.0f);
            
            // 聊天視窗字體大小
            Scribe_Values.Look(ref ChatFontSize, "ChatFontSize", 1);
            
            // AI上下文等級
            Scribe_Values.Look(ref AIContextLevel, "AIContextLevel", 0);
            
            // 聊天視窗位置與大小
            Scribe_Values.Look(ref ChatWindowX, "ChatWindowX", -1f);
            Scribe_Values.Look(ref ChatWindowY, "ChatWindowY", -1f);
            Scribe_Values.Look(ref ChatWindowW, "ChatWindowW", 0f);
            // The custom viewer manager reads or writes its own values within this same pass,
            // before the base class call.
            Scribe_Values.Look(ref ChatWindowH, "ChatWindowH", 0f);
            
            // 自訂觀看人數管理
            CustomViewerManager.ExposeData();
            
            base.ExposeData();
        }

        /// <summary>
        /// 取得玩家名稱。若未設定則使用第一個自由殖民者名稱。
        /// </summary>
        public static string GetPlayerName()
        {
            // A name set in the options is returned as is, with no check that a matching pawn
            // exists.
            if (!string.IsNullOrEmpty(PlayerName)) return PlayerName;
            
            // 使用第一個自由殖民者
            var firstPawn = Find.CurrentMap?.mapPawns?.FreeColonists?.FirstOrDefault();
            // With no current map, as on the main menu, or with no free colonists, the chain
            // yields null and the fixed fallback below is returned. A colonist whose Name is null
            // also gets that fallback here.
            if (firstPawn != null) return firstPawn.Name?.ToStringShort ?? "主播";
            
            return "主播";
        }
    }
}
