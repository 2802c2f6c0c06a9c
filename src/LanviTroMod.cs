/*
 * Draws this mod's settings window as three tabs: general display and tip options, AI provider and
 * prompt options, and viewer management. The constructor stores the singleton and loads settings.
 * On every GUI frame DoSettingsWindowContents draws the tab strip and then hands the body area to
 * one tab's draw method. Most widgets read and write static LanviTroSettings fields directly, so a
 * change applies as soon as the widget returns. Editor state that must outlive one frame lives in
 * instance fields: the prompt buffer, the add-viewer form, the preview cache and the test result
 * text. The connection test runs on a pool thread and writes its result into a field that the next
 * frame draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanviTro.Compat;
using RimWorld;
using UnityEngine;
using Verse;

namespace LanviTro
{
    public class LanviTroMod : Mod
    {
        /// <summary>
        /// Set by the constructor. ToggleSettingsWindow passes it to the new dialog, and the prompt
        /// Save and Reset buttons call WriteSettings through it.
        /// </summary>
        public static LanviTroMod Instance;

        /// <summary>
        /// The order of these keys defines the tab index used in DoSettingsWindowContents: 0 is
        /// general, 1 is AI, and any other value is viewers. Their count also sets each tab's
        /// width.
        /// </summary>
        private static readonly string[] TabKeys = new[]
        {
            "LanviTro_TabGeneral",
            "LanviTro_TabAI",
            "LanviTro_TabViewers"
        };

        /// <summary>
        /// Selecting index 1 through the tab strip also triggers the first fill of
        /// customPromptBuffer.
        /// </summary>
        private int selectedTab = 0;
        /// <summary>
        /// All three tabs share this one scroll offset, even though their view heights differ (800,
        /// 1600 and 2400). Switching tabs therefore keeps the previous tab's offset.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;
        /// <summary>
        /// Status line on the AI tab. A value starting with "[OK]" is drawn green and any other
        /// non-empty value red. The prompt Save and Reset buttons, the provider menu (which clears
        /// it) and the connection-test thread all write to it.
        /// </summary>
        private string testResultText = "";
        /// <summary>
        /// Null means the prompt has not been loaded yet. Edits stay here, and are not copied to
        /// settings, until the Save button is pressed.
        /// </summary>
        private string customPromptBuffer = null;

        // Template preview cache
        private List<string> cachedPreviewTemplates;
        /// <summary>
        /// Time.frameCount at the last rebuild of cachedPreviewTemplates. DrawTemplatePreview
        /// compares it with the current frame to decide when to resample.
        /// </summary>
        private int previewRefreshFrame;

        // Connection test in progress
        private bool testInProgress;

        // Custom viewer editor state
        private Vector2 stockViewerScrollPos = Vector2.zero;
        /// <summary>
        /// The fields from here through newViewerType hold the add-viewer row's input across
        /// frames. A successful add resets each of them to the initial value shown here.
        /// </summary>
        private string newViewerName = "";
        private ViewerFrequency newViewerFrequency = ViewerFrequency.Normal;
        /// <summary>
        /// The same index is used with whichever personality array DrawCustomViewerList picks for
        /// the active language.
        /// </summary>
        private int newViewerPersonalityIndex = 0; // index into PersonalityTypesCN/EN
        private string newViewerCustomPrompt = "";
        private bool newViewerIsCustom = false;
        private bool showCustomPromptEditor = false;
        private string newViewerType = ""; // 观众类型（自定义，AI参考）

        /// <summary>
        /// Instance is assigned before the settings are loaded, so it is set by the time any other
        /// member here runs. GetSettings&lt;LanviTroSettings&gt;() loads the saved settings through
        /// the Mod base class.
        /// </summary>
        public LanviTroMod(ModContentPack content) : base(content)
        {
            Instance = this;
            GetSettings<LanviTroSettings>();
        }

        /// <summary>
        /// Returns the translated label under which the game lists this mod's settings.
        /// </summary>
        public override string SettingsCategory()
        {
            return "LanviTro_SettingsCategory".Translate();
        }

        /// <summary>
        /// Called by the settings dialog on each GUI frame. The icon is drawn first, so the
        /// 32-pixel tab strip that follows paints its semi-transparent boxes over it.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            // Draw mod icon in top-left corner
            Texture2D icon = LanviTroIcons.StreamLive;
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(inRect.x, inRect.y, 22f, 22f), icon);
            }

            float headerHeight = 32f;
            Rect headerRect = new Rect(inRect.x, inRect.y, inRect.width, headerHeight);
            DrawTabs(headerRect);

            // The body starts 4 pixels below the header. For an inRect height of 600, the body
            // begins 36 pixels down and is 564 pixels tall.
            Rect bodyRect = new Rect(inRect.x, inRect.y + headerHeight + 4f, inRect.width, inRect.height - headerHeight - 4f);

            // Only 0 and 1 are tested explicitly. Every other selectedTab value draws the viewers
            // tab.
            if (selectedTab == 0)
                DrawGeneralTab(bodyRect);
            else if (selectedTab == 1)
                DrawAITab(bodyRect);
            else
                DrawViewersTab(bodyRect);

            // The base call runs after the custom content, so anything it draws ends up on top.
            base.DoSettingsWindowContents(inRect);
        }

        /// <summary>
        /// Splits the header evenly across TabKeys. A width of 900 with three keys gives 300-pixel
        /// tabs at x offsets of 0, 300 and 600.
        /// </summary>
        private void DrawTabs(Rect rect)
        {
            float tabWidth = rect.width / TabKeys.Length;
            for (int i = 0; i < TabKeys.Length; i++)
            {
                Rect tabRect = new Rect(rect.x + i * tabWidth, rect.y, tabWidth, rect.height);
                // GUI.color is global IMGUI state. It is saved here and restored at the end of
                // each iteration so the tab tints do not leak into later widgets.
                Color originalColor = GUI.color;

                if (i == selectedTab)
                {
                    // Active tab: highlighted background with white text
                    GUI.color = new Color(0.3f, 0.5f, 0.8f, 0.7f);
                    Widgets.DrawBoxSolid(tabRect, GUI.color);
                    GUI.color = Color.white;
                }
                else
                {
                    // Inactive tab: dim background with gray text
                    GUI.color = new Color(0.2f, 0.2f, 0.2f, 0.5f);
                    Widgets.DrawBoxSolid(tabRect, GUI.color);
                    GUI.color = Color.gray;
                }

                // Text.Anchor and Text.Font are also global. The label is centred, then the anchor
                // is reset to UpperLeft so later listing labels stay left-aligned.
                Text.Anchor = TextAnchor.MiddleCenter;
                Text.Font = GameFont.Small;
                Widgets.Label(tabRect, TabKeys[i].Translate());
                Text.Anchor = TextAnchor.UpperLeft;
                Text.Font = GameFont.Small;

                // An invisible button covers the whole tab, so a click anywhere on it selects the
                // tab. Selecting the AI tab while the prompt buffer is null fills the buffer
                // before that tab's first draw.
                if (Widgets.ButtonInvisible(tabRect))
                {
                    selectedTab = i;
                    if (i == 1 && customPromptBuffer == null)
                    {
                        InitPromptBuffer();
                    }
                }

                GUI.color = originalColor;
            }
        }

        /// <summary>
        /// Toggles the settings dialog. If a Dialog_ModSettings is on the window stack, the first
        /// one found is removed; otherwise a new one is opened for this mod. Repeated calls
        /// therefore alternate between open and closed.
        /// </summary>
        public void ToggleSettingsWindow()
        {
            var existing = Find.WindowStack.Windows.OfType<Dialog_ModSettings>().FirstOrDefault();
            if (existing != null)
            {
                Find.WindowStack.TryRemove(existing);
            }
            else
            {
                Find.WindowStack.Add(new Dialog_ModSettings(Instance));
            }
        }

        /// <summary>
        /// A null or empty saved prompt means the default is in use. In that case the editor shows
        /// the generated default text, while the saved value stays empty until Save stores the
        /// buffer.
        /// </summary>
        private void InitPromptBuffer()
        {
            if (string.IsNullOrEmpty(LanviTroSettings.CustomSystemPrompt))
            {
                customPromptBuffer = GameContextBuilder.BuildDefaultSystemPrompt();
            }
            else
            {
                customPromptBuffer = LanviTroSettings.CustomSystemPrompt;
            }
        }

        // ======== General Tab ========
        private void DrawGeneralTab(Rect inRect)
        {
            // The scroll content height is fixed at 800 pixels. The view is 20 pixels narrower
            // than the area to leave room for the vertical scrollbar.
            Rect viewRect = new Rect(0f, 0f, inRect.width - 20f, 800f);
            Widgets.BeginScrollView(inRect, ref scrollPosition, viewRect);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(viewRect);

            // The flag is copied to a local variable so a change can be detected. The chat window
            // is then opened or closed only on the frame the value flips, not on every frame. The
            // ?. skips the call when no game component exists, such as at the main menu.
            bool enabled = LanviTroSettings.ChatEnabled;
            listing.CheckboxLabeled("LanviTro_ChatEnabled".Translate(), ref enabled);
            if (enabled != LanviTroSettings.ChatEnabled)
            {
                LanviTroSettings.ChatEnabled = enabled;
                if (enabled)
                    LiveChatGameComponent.Instance?.OpenChatWindow();
                else
                    LiveChatGameComponent.Instance?.CloseChatWindow();
            }

            // Each label is drawn before its slider, so it shows the value as it was at the start
            // of this frame.
            listing.Label("LanviTro_WindowOpacity".Translate(LanviTroSettings.WindowOpacity));
            // Slider returns a float, and the cast truncates it, so 57.8 is stored as 57. The
            // range is 10 to 100.
            LanviTroSettings.WindowOpacity = (int)listing.Slider(LanviTroSettings.WindowOpacity, 10f, 100f);

            listing.Label("LanviTro_MaxMessages".Translate(LanviTroSettings.MaxMessagesOnScreen));
            // Same truncating cast as the opacity slider, over a range of 5 to 30 messages.
            LanviTroSettings.MaxMessagesOnScreen = (int)listing.Slider(LanviTroSettings.MaxMessagesOnScreen, 5f, 30f);

            // Density stays a float, and F1 shows one decimal place, so 0.84 is labelled "0.8".
            // The range is 0.2 to 3.
            listing.Label("LanviTro_ChatDensity".Translate(LanviTroSettings.ChatDensity.ToString("F1")));
            LanviTroSettings.ChatDensity = listing.Slider(LanviTroSettings.ChatDensity, 0.2f, 3f);

            // Transparent background toggle
            listing.CheckboxLabeled("透明背景", ref LanviTroSettings.TransparentBackground);

            listing.Gap();

            // Auto-change title settings
            listing.CheckboxLabeled("自动更换直播标题", ref LanviTroSettings.AutoChangeTitle,
                "开启后会根据设定时长自动随机更换标题，关闭则保持当前标题不变");
            // The interval slider is hidden while auto-change is off. The stored hours value is
            // kept for when the option is turned on again.
            if (LanviTroSettings.AutoChangeTitle)
            {
                listing.Label($"标题更换间隔: {LanviTroSettings.AutoChangeTitleHours:F1}小时");
                // The interval in hours stays a float between 1 and 24 and is shown to one decimal
                // place.
                LanviTroSettings.AutoChangeTitleHours = listing.Slider(LanviTroSettings.AutoChangeTitleHours, 1F, 24F);
            }

            listing.Gap();

            // Chat font size
            string[] fontNames = new[] { "极小", "小", "中" };
            // The 0 to 2 slider is truncated to an int, so 1.9 becomes 1 and 2 is reached only at
            // the right end. Unlike the other sliders, a change here is saved to disk straight
            // away.
            int chatFont = (int)listing.Slider(LanviTroSettings.ChatFontSize, 0f, 2f);
            if (chatFont != LanviTroSettings.ChatFontSize)
            {
                LanviTroSettings.ChatFontSize = chatFont;
                WriteSettings();
            }
            // The label is drawn after the slider, so it names the new size. The stored value is
            // used as an index into the three font names.
            listing.Label("弹幕字体大小: " + fontNames[LanviTroSettings.ChatFontSize]);

            listing.GapLine();
            listing.Label("<b>打赏设置</b>");
            listing.GapLine();

            listing.CheckboxLabeled("LanviTro_TipsEnabled".Translate(), ref LanviTroSettings.TipsEnabled);

            // TipChance is stored as a fraction from 0 to 1 and shown as a rounded percentage, so
            // 0.237 is labelled 24.
            int tipPercent = Mathf.RoundToInt(LanviTroSettings.TipChance * 100f);
            listing.Label("LanviTro_TipChance".Translate(tipPercent));
            LanviTroSettings.TipChance = listing.Slider(LanviTroSettings.TipChance, 0f, 1f);

            listing.GapLine();
            listing.Label("<b>" + "LanviTro_TemplateInfo".Translate() + "</b>");
            listing.GapLine();
            // Shows one sample message per template category. The samples come from a cache so
            // they do not change on every frame.
            DrawTemplatePreview(listing);

            listing.End();
            Widgets.EndScrollView();
        }

        private void DrawQuickActions(Listing_Standard listing)
        {
            Rect rect = listing.GetRect(28f);
            Rect btnSalesRect = new Rect(rect.x, rect.y, rect.width / 2f - 4f, rect.height);
            Rect btnLottery = new Rect(rect.x + rect.width / 2f + 4f, rect.y, rect.width / 2f - 4f, rect.height);

            if (Widgets.ButtonText(btnSalesRect, "LanviTro_OpenSalesManager".Translate()))
            {
                Find.WindowStack.Add(new Window_SalesManager());
            }

            if (Widgets.ButtonText(btnLottery, "LanviTro_StartLottery".Translate()))
            {
                Find.WindowStack.Add(new Window_Lottery());
            }

            // Show lottery status below
            if (StreamInteractionSystem.IsLotteryActive)
            {
                int remaining = StreamInteractionSystem.LotteryRemainingSeconds;
                listing.Label($"  {"LanviTro_LotteryActive".Translate()} {"LanviTro_LotteryRemaining".Translate(remaining)}");
            }
        }

        // ======== AI Tab ========
        private void DrawAITab(Rect inRect)
        {
            // The AI tab gets a 1600-pixel scroll content area. It shares scrollPosition with the
            // other tabs.
            Rect viewRect = new Rect(0f, 0f, inRect.width - 20f, 1600f);
            Widgets.BeginScrollView(inRect, ref scrollPosition, viewRect);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(viewRect);

            // The template mode, the provider, key, endpoint and model fields, the connection test
            // and the prompt editor are drawn only while this option is on. The RimTalk checkbox
            // between them, the kaomoji field and the status block are drawn either way.
            listing.CheckboxLabeled("LanviTro_UseNetworkAPI".Translate(), ref LanviTroSettings.UseNetworkAPI, "LanviTro_UseNetworkAPI_Tip".Translate());

            // Local Template Mode (only when network API is enabled)
            if (LanviTroSettings.UseNetworkAPI)
            {
                var modeRect = listing.GetRect(30f);
                Widgets.Label(new Rect(modeRect.x, modeRect.y, 120f, modeRect.height), "本地模板弹幕:");
                Rect modeButtonRect = new Rect(modeRect.x + 125f, modeRect.y, modeRect.width - 125f, modeRect.height);
                string[] modeNames = new[] { "双源混合", "AI优先+保底", "仅AI+应急", "仅AI无保底" };
                // A stored mode outside 0 to 3 shows index 1's label, but the stored value is only
                // changed when a menu option is picked. The four menu options write 0 to 3 in
                // order.
                string currentMode = LanviTroSettings.LocalTemplateMode >= 0 && LanviTroSettings.LocalTemplateMode < modeNames.Length
                    ? modeNames[LanviTroSettings.LocalTemplateMode] : modeNames[1];
                if (Widgets.ButtonText(modeButtonRect, currentMode))
                {
                    var options = new List<FloatMenuOption>
                    {
                        new FloatMenuOption("双源混合 - AI和本地模板同时生成，弹幕最密集", () => { LanviTroSettings.LocalTemplateMode = 0; }, MenuOptionPriority.Default),
                        new FloatMenuOption("AI优先+保底 (推荐) - AI生成为主，闲时偶有本地，等待/冷却时保底", () => { LanviTroSettings.LocalTemplateMode = 1; }, MenuOptionPriority.Default),
                        new FloatMenuOption("仅AI+应急 - 纯AI生成，仅等待AI或AI冷却时用本地应急填补", () => { LanviTroSettings.LocalTemplateMode = 2; }, MenuOptionPriority.Default),
                        new FloatMenuOption("仅AI无保底 - 完全不用本地模板，AI冷却时弹幕会暂停", () => { LanviTroSettings.LocalTemplateMode = 3; }, MenuOptionPriority.Default)
                    };
                    Find.WindowStack.Add(new FloatMenu(options));
                }
            }

            // RimTalk Memory Expansion Integration (optional)
            listing.CheckboxLabeled("RimTalk记忆拓展集成 (可选)", ref LanviTroSettings.RimTalkIntegrationEnabled,
                "将RimTalk记忆拓展中的常识注入到AI提示词中");

            // The interval slider below keeps a float between 2 and 30 seconds, shown to one
            // decimal place.
            if (LanviTroSettings.UseNetworkAPI)
            {
                DrawProviderSelector(listing);

                listing.Label("AI请求间隔: " + LanviTroSettings.AIRequestInterval.ToString("F1") + "秒");
                LanviTroSettings.AIRequestInterval = listing.Slider(LanviTroSettings.AIRequestInterval, 2f, 30f);

                // AI Context Level
                var contextRect = listing.GetRect(30f);
                Widgets.Label(new Rect(contextRect.x, contextRect.y, 120f, contextRect.height), "AI上下文详细度:");
                Rect contextButtonRect = new Rect(contextRect.x + 125f, contextRect.y, contextRect.width - 125f, contextRect.height);
                string[] contextLevels = new[] { "详细 (推荐)", "精简 (省token)" };
                // Only a value of 2 shows the compact label; every other value shows the detailed
                // one. The menu writes only 0 or 2.
                string currentContext = LanviTroSettings.AIContextLevel == 2 ? contextLevels[1] : contextLevels[0];
                if (Widgets.ButtonText(contextButtonRect, currentContext))
                {
                    var options = new List<FloatMenuOption>
                    {
                        new FloatMenuOption("详细 (完整上下文，弹幕更有料)", () => { LanviTroSettings.AIContextLevel = 0; }, MenuOptionPriority.Default),
                        new FloatMenuOption("精简 (省token，便宜模型适用)", () => { LanviTroSettings.AIContextLevel = 2; }, MenuOptionPriority.Default)
                    };
                    Find.WindowStack.Add(new FloatMenu(options));
                }

                // One provider gets an information line instead of a key field. For the others,
                // the key field appears only when the registry reports that the provider needs a
                // key.
                if (LanviTroSettings.APIProvider == LanviTroProvider.Player2)
                {
                    listing.Label("LanviTro_Player2Info".Translate());
                }
                else if (LanviTroProviderRegistry.GetRequiresApiKey(LanviTroSettings.APIProvider))
                {
                    listing.Label("LanviTro_APIKey".Translate());
                    // The ?? "" hands TextEntry a non-null string, so an unset key is stored as an
                    // empty string after the first frame.
                    LanviTroSettings.APIKey = listing.TextEntry(LanviTroSettings.APIKey ?? "");
                }

                listing.Label("LanviTro_EndpointUrl".Translate());
                // Pre-fill endpoint if empty when provider was just changed
                if (string.IsNullOrEmpty(LanviTroSettings.EndpointUrl))
                {
                    // This check runs on every frame. Clearing the endpoint field therefore puts
                    // the registry's endpoint back on the next frame, unless the registry returns
                    // null, in which case the field stays empty.
                    LanviTroSettings.EndpointUrl = LanviTroProviderRegistry.GetEndpointUrl(LanviTroSettings.APIProvider) ?? "";
                }
                LanviTroSettings.EndpointUrl = listing.TextEntry(LanviTroSettings.EndpointUrl);

                // The default-model hint is added only when the registry has a non-empty default
                // for the current provider. The registry is queried twice: once for the test and
                // once for the text.
                string modelHint = string.IsNullOrEmpty(LanviTroProviderRegistry.GetDefaultModel(LanviTroSettings.APIProvider)) ? ""
                    : " [" + "LanviTro_Default".Translate() + ": " + LanviTroProviderRegistry.GetDefaultModel(LanviTroSettings.APIProvider) + "]";
                listing.Label("LanviTro_APIModel".Translate() + modelHint);
                LanviTroSettings.APIModel = listing.TextEntry(LanviTroSettings.APIModel ?? "");

                // A click starts the test on a pool thread. Clicks while a test is running are
                // ignored inside StartTestConnection.
                if (Widgets.ButtonText(listing.GetRect(30f), "LanviTro_TestConnection".Translate()))
                {
                    StartTestConnection();
                }

                // The colour is chosen by the text's prefix, so save, reset and test messages
                // share one status line and one colour rule.
                if (!string.IsNullOrEmpty(testResultText))
                {
                    Color originalColor = GUI.color;
                    GUI.color = testResultText.StartsWith("[OK]") ? new Color(0.3f, 0.9f, 0.3f) : new Color(1f, 0.3f, 0.3f);
                    listing.Label(testResultText);
                    GUI.color = originalColor;
                }

                listing.GapLine();
                listing.Label("<b>" + "LanviTro_PromptEditor".Translate() + "</b>");
                listing.GapLine();

                // Covers the case where this tab is drawn without going through the tab-strip
                // click that normally fills the buffer.
                if (customPromptBuffer == null) InitPromptBuffer();

                Rect promptRect = listing.GetRect(120f);
                Widgets.DrawBoxSolid(promptRect, new Color(0.1f, 0.1f, 0.1f, 0.5f));
                // The edited text goes back into the buffer only. Settings change only when Save
                // is pressed.
                customPromptBuffer = Widgets.TextArea(promptRect, customPromptBuffer);

                var btnPromptRowRect = listing.GetRect(30f);
                Rect btnPromptRect = new Rect(btnPromptRowRect.x, btnPromptRowRect.y, btnPromptRowRect.width / 2f - 4f, btnPromptRowRect.height);
                Rect btnResetRect = new Rect(btnPromptRowRect.x + btnPromptRowRect.width / 2f + 4f, btnPromptRowRect.y, btnPromptRowRect.width / 2f - 4f, btnPromptRowRect.height);

                // Save copies the buffer into settings and writes the settings to disk through the
                // singleton, which is this same object.
                if (Widgets.ButtonText(btnPromptRect, "LanviTro_SavePrompt".Translate()))
                {
                    LanviTroSettings.CustomSystemPrompt = customPromptBuffer;
                    LanviTroMod.Instance?.WriteSettings();
                    testResultText = "[OK] " + "LanviTro_PromptSaved".Translate();
                }

                // Reset stores an empty prompt, which InitPromptBuffer reads as "use default". It
                // then refills the editor with the generated default and writes the settings to
                // disk.
                if (Widgets.ButtonText(btnResetRect, "LanviTro_ResetPrompt".Translate()))
                {
                    LanviTroSettings.CustomSystemPrompt = "";
                    customPromptBuffer = GameContextBuilder.BuildDefaultSystemPrompt();
                    LanviTroMod.Instance?.WriteSettings();
                    testResultText = "[OK] " + "LanviTro_PromptReset".Translate();
                }
            }

            listing.GapLine();
            listing.Label("<b>颜文字设置</b>");
            listing.GapLine();
            listing.Label("LanviTro_KaomojiHint".Translate());
            // The ?? "" keeps TextEntry from receiving null. Whatever text is returned is stored
            // as the custom kaomoji setting.
            LanviTroSettings.CustomKaomoji = listing.TextEntry(LanviTroSettings.CustomKaomoji ?? "");

            listing.GapLine();
            listing.Label("<b>集成状态</b>");
            listing.GapLine();

            // The integration status block uses the tiny font and its own colours. Both are
            // restored to white and small after the last status line.
            Text.Font = GameFont.Tiny;

            // Check providers once each
            bool phinixInstalled = PhinixBridge.IsPhinixLoaded();
            // Phinix has three states. It is shown as connected (green, with the player name if
            // one is returned) only when it is loaded, available and connected. It is amber when
            // loaded but not connected, and grey when not loaded.
            bool phinixConnected = false;
            if (phinixInstalled)
            {
                phinixConnected = PhinixBridge.IsAvailable() && PhinixBridge.IsPhinixConnected();
            }

            if (phinixConnected)
            {
                string playerName = PhinixBridge.GetPlayerDisplayName();
                GUI.color = new Color(0.5f, 1f, 0.5f);
                if (!string.IsNullOrEmpty(playerName))
                    listing.Label($"* Phinix: 已连接 ({playerName})");
                else
                    listing.Label("* Phinix: 已连接");
            }
            else if (phinixInstalled)
            {
                GUI.color = new Color(0.8f, 0.7f, 0.5f);
                listing.Label("o Phinix: 已安装 (未连接)");
            }
            else
            {
                GUI.color = new Color(0.7f, 0.7f, 0.7f);
                listing.Label("o Phinix: 未安装");
            }

            // RimTalk Memory Expansion
            bool rimtalkInstalled = RimTalkBridge.IsRimTalkInstalled();
            // RimTalk counts as active only when the integration checkbox above is ticked and the
            // bridge reports it available. Being installed alone gives the amber line.
            bool rimtalkActive = LanviTroSettings.RimTalkIntegrationEnabled && RimTalkBridge.IsAvailable();
            GUI.color = rimtalkActive ? new Color(0.5f, 1f, 0.5f) :
                        rimtalkInstalled ? new Color(0.8f, 0.7f, 0.5f) : new Color(0.7f, 0.7f, 0.7f);
            if (rimtalkActive)
                listing.Label("[OK] RimTalk记忆拓展: 已连接知识库");
            else if (rimtalkInstalled)
                listing.Label("○ RimTalk记忆拓展: 已安装，需在上方启用");
            else
                listing.Label("○ RimTalk记忆拓展: 未安装");
            if (rimtalkInstalled && listing.ButtonText("Sync RimTalk settings"))
                SyncFromRimTalk();

            // RimChat Social Integration
            bool rimChatInstalled = RimChatBridge.IsRimChatInstalled();
            // The same three-state rule applies to RimChat, but its enabling checkbox is on the
            // viewers tab, not here.
            bool rimChatActive = LanviTroSettings.RimChatIntegrationEnabled && RimChatBridge.IsAvailable();
            GUI.color = rimChatActive ? new Color(0.5f, 1f, 0.5f) :
                        rimChatInstalled ? new Color(0.8f, 0.7f, 0.5f) : new Color(0.7f, 0.7f, 0.7f);
            if (rimChatActive)
                listing.Label("[OK] RimChat边缘对话: 已连接 (派系粉丝团+社交圈)");
            else if (rimChatInstalled)
                listing.Label("○ RimChat边缘对话: 已安装，需在观众页启用");
            else
                listing.Label("○ RimChat边缘对话: 未安装（派系粉丝团基于原版好感度运行）");

            // Resets the colour left by the last status line so the widgets drawn after this
            // method are not tinted.
            GUI.color = Color.white;
            Text.Font = GameFont.Small;

            listing.End();
            Widgets.EndScrollView();
        }

        // ======== Viewers Tab ========
        private void DrawViewersTab(Rect inRect)
        {
            // The viewers tab uses the tallest content area, 2400 pixels, to fit the viewer table
            // and the pool statistics.
            Rect viewRect = new Rect(0f, 0f, inRect.width - 20f, 2400f);
            Widgets.BeginScrollView(inRect, ref scrollPosition, viewRect);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(viewRect);

            // Quick actions
            listing.Label("<b>快捷操作</b>");
            // Three buttons share the row, each a third of the width minus 4 pixels. On a
            // 600-pixel row each button is 196 wide, at x offsets of 0, 200 and 400.
            var actionsRect = listing.GetRect(28f);
            float btnW = actionsRect.width / 3f - 4f;
            if (Widgets.ButtonText(new Rect(actionsRect.x, actionsRect.y, btnW, actionsRect.height), "带货管理"))
                Find.WindowStack.Add(new Window_SalesManager());
            if (Widgets.ButtonText(new Rect(actionsRect.x + btnW + 4f, actionsRect.y, btnW, actionsRect.height), "发起抽奖"))
                Find.WindowStack.Add(new Window_Lottery());
            if (Widgets.ButtonText(new Rect(actionsRect.x + (btnW + 4f) * 2, actionsRect.y, btnW, actionsRect.height), "发起投票"))
                Find.WindowStack.Add(new Window_VotePicker());
            // While a lottery runs, the seconds left are read again each frame, so the countdown
            // updates while the window stays open.
            if (StreamInteractionSystem.IsLotteryActive)
            {
                int remaining = StreamInteractionSystem.LotteryRemainingSeconds;
                Text.Font = GameFont.Tiny;
                listing.Label($"  抽奖进行中，剩余 {remaining} 秒");
                Text.Font = GameFont.Small;
            }
            listing.GapLine();

            // Player identity setting (player = streamer)
            listing.Label("<b>" + "LanviTro_PlayerChat".Translate() + "</b>");
            listing.GapLine();

            Text.Font = GameFont.Tiny;
            GUI.color = new Color(0.8f, 0.8f, 1f);
            listing.Label("(玩家即主播，此处设置主播的昵称和是否参与弹幕互动)");
            GUI.color = Color.white;
            Text.Font = GameFont.Small;

            listing.CheckboxLabeled("LanviTro_PlayerChatEnabled".Translate(), ref LanviTroSettings.PlayerChatEnabled);
            // The name field and its hints appear only while player chat is enabled.
            if (LanviTroSettings.PlayerChatEnabled)
            {
                listing.Label("LanviTro_PlayerName".Translate());
                // The ?? "" gives TextEntry a non-null starting value when no name has been saved.
                string buffer = LanviTroSettings.PlayerName ?? "";
                LanviTroSettings.PlayerName = listing.TextEntry(buffer);
                Text.Font = GameFont.Tiny;
                listing.Label("LanviTro_PlayerNameHint".Translate());
                // The extra hint appears only while the name is null or empty.
                if (string.IsNullOrEmpty(LanviTroSettings.PlayerName))
                {
                    GUI.color = new Color(0.7f, 0.85f, 1f);
                    listing.Label("  (留空则使用殖民地第一位居首小人的名字)");
                    GUI.color = Color.white;
                }
                Text.Font = GameFont.Small;
            }

            // RimChat social integration
            listing.CheckboxLabeled("RimChat联动 (派系粉丝团+社交圈热搜)",
                ref LanviTroSettings.RimChatIntegrationEnabled,
                "启用后观众将根据派系好感度分配粉丝团，安装RimChat后可读取社交圈动态");

            listing.GapLine();

            // Custom viewer management
            listing.Label("<b>" + "LanviTro_CustomViewers".Translate() + "</b>");
            listing.GapLine();

            // Draws the add-viewer form, the combined custom and stock viewer table, and the
            // clipboard buttons.
            DrawCustomViewerList(listing);

            listing.GapLine();

            // Viewer pool stats
            listing.Label("<b>" + "LanviTro_ViewerPool".Translate() + "</b>");
            listing.GapLine();

            // Prints the world component's statistics text line by line, or a placeholder when
            // there is no pool.
            DrawViewerPoolStats(listing);

            listing.End();
            Widgets.EndScrollView();
        }

        private void SyncFromRimTalk()
        {
            // Force reload RimTalk settings
            RimTalkBridge.ForceReloadSettings();
            RimTalkBridge.LoadRimTalkSettings();

            string rimKey = RimTalkBridge.GetRimTalkApiKey();
            string rimEndpoint = RimTalkBridge.GetRimTalkEndpoint();
            string rimModel = RimTalkBridge.GetRimTalkModel();
            string rimProvider = RimTalkBridge.GetRimTalkProvider();

            bool synced = false;

            // Sync provider
            if (!string.IsNullOrEmpty(rimProvider))
            {
                if (rimProvider.IndexOf("OpenAI", StringComparison.OrdinalIgnoreCase) >= 0)
                { LanviTroSettings.APIProvider = LanviTroProvider.OpenAI; LanviTroSettings.EndpointUrl = "https://api.openai.com/v1"; synced = true; }
                else if (rimProvider.IndexOf("DeepSeek", StringComparison.OrdinalIgnoreCase) >= 0)
                { LanviTroSettings.APIProvider = LanviTroProvider.DeepSeek; LanviTroSettings.EndpointUrl = "https://api.deepseek.com"; synced = true; }
                else if (rimProvider.IndexOf("Google", StringComparison.OrdinalIgnoreCase) >= 0)
                { LanviTroSettings.APIProvider = LanviTroProvider.Google; synced = true; }
                else if (rimProvider.IndexOf("Grok", StringComparison.OrdinalIgnoreCase) >= 0)
                { LanviTroSettings.APIProvider = LanviTroProvider.Grok; synced = true; }
                else if (rimProvider.IndexOf("GLM", StringComparison.OrdinalIgnoreCase) >= 0)
                { LanviTroSettings.APIProvider = LanviTroProvider.GLM; synced = true; }
                else if (rimProvider.IndexOf("OpenRouter", StringComparison.OrdinalIgnoreCase) >= 0)
                { LanviTroSettings.APIProvider = LanviTroProvider.OpenRouter; synced = true; }
                else if (rimProvider.IndexOf("Player2", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    LanviTroSettings.APIProvider = LanviTroProvider.Player2;
                    LanviTroSettings.EndpointUrl = "http://127.0.0.1:4315/v1/chat/completions";
                    testResultText = "[!] 已同步Player2设置，请点击测试连接进行授权";
                    synced = true;
                }
                else if (rimProvider.IndexOf("SiliconFlow", StringComparison.OrdinalIgnoreCase) >= 0)
                { LanviTroSettings.APIProvider = LanviTroProvider.SiliconFlow; synced = true; }
            }

            if (!string.IsNullOrEmpty(rimKey)) { LanviTroSettings.APIKey = rimKey; synced = true; }
            if (!string.IsNullOrEmpty(rimEndpoint) && LanviTroSettings.APIProvider != LanviTroProvider.Player2)
            { LanviTroSettings.EndpointUrl = rimEndpoint; synced = true; }
            if (!string.IsNullOrEmpty(rimModel)) { LanviTroSettings.APIModel = rimModel; synced = true; }

            if (synced)
            {
                WriteSettings();
                testResultText = "[OK] Synced RimTalk settings (Provider: " + LanviTroProviderRegistry.GetLabel(LanviTroSettings.APIProvider) + ")";
            }
            else
            {
                testResultText = "[FAIL] Could not read RimTalk settings - please fill in manually";
            }
        }

        /// <summary>
        /// A running test blocks a second one. The flag is cleared in finally, so it is reset even
        /// when the test throws, and the button works again afterwards.
        /// </summary>
        private void StartTestConnection()
        {
            if (testInProgress) return;
            testInProgress = true;
            testResultText = "LanviTro_Testing".Translate();

            // The request runs on a thread-pool thread. The returned string, or "[FAIL] " plus the
            // exception message, becomes the status text, and the AI tab draws it on a later frame
            // with its colour chosen by the prefix.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string result = AIProviderManager.TestConnection();
                    testResultText = result;
                }
                catch (Exception ex)
                {
                    testResultText = "[FAIL] " + ex.Message;
                }
                finally
                {
                    testInProgress = false;
                }
            });
        }

        /// <summary>
        /// The menu lists every LanviTroProvider value except None. Picking one replaces the
        /// endpoint with the registry's value, or an empty string if there is none. It fills the
        /// model only when no model is set, forces the model to "Default" for the one provider
        /// tested here, and clears the old test result.
        /// </summary>
        private void DrawProviderSelector(Listing_Standard listing)
        {
            var rowRect = listing.GetRect(32f);
            Widgets.Label(new Rect(rowRect.x, rowRect.y, 140f, rowRect.height), "LanviTro_APIProvider".Translate());
            Rect buttonRect = new Rect(rowRect.x + 145f, rowRect.y, rowRect.width - 145f, rowRect.height);
            string currentLabel = LanviTroProviderRegistry.GetLabel(LanviTroSettings.APIProvider);
            if (Widgets.ButtonText(buttonRect, currentLabel))
            {
                var options = new List<FloatMenuOption>();
                foreach (LanviTroProvider provider in Enum.GetValues(typeof(LanviTroProvider)))
                {
                    if (provider == LanviTroProvider.None) continue;
                    // The lambda captures the foreach variable. Each foreach iteration has its own
                    // variable in C# 5 and later, so each option sets its own provider.
                    var opt = new FloatMenuOption(LanviTroProviderRegistry.GetLabel(provider), () =>
                    {
                        LanviTroSettings.APIProvider = provider;
                        LanviTroSettings.EndpointUrl = LanviTroProviderRegistry.GetEndpointUrl(provider) ?? "";
                        // Fill in the provider's default model when none is set
                        if (string.IsNullOrEmpty(LanviTroSettings.APIModel))
                        {
                            LanviTroSettings.APIModel = LanviTroProviderRegistry.GetDefaultModel(provider);
                        }
                        if (provider == LanviTroProvider.Player2)
                        {
                            LanviTroSettings.APIModel = "Default";
                        }
                        testResultText = "";
                    }, MenuOptionPriority.Default);
                    options.Add(opt);
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
        }

        /// <summary>
        /// Keeps one random sample from each of six categories. The cache is rebuilt when it is
        /// null or when more than 300 frames have passed, roughly every five seconds at 60 frames
        /// per second. Without the cache, the samples would change on every frame.
        /// </summary>
        private void DrawTemplatePreview(Listing_Standard listing)
        {
            string[] categories = new[] { "Praise", "Mock", "Tease", "Exclaim", "Spam", "Greeting" };

            // Refresh cache every 300 frames
            if (cachedPreviewTemplates == null || Time.frameCount - previewRefreshFrame > 300)
            {
                cachedPreviewTemplates = new List<string>();
                foreach (string category in categories)
                {
                    string sample = LocalTemplateProvider.GetRandomMessageForCategory(category);
                    cachedPreviewTemplates.Add($"  [{category}] {sample}");
                }
                previewRefreshFrame = Time.frameCount;
            }

            Text.Font = GameFont.Tiny;
            foreach (var line in cachedPreviewTemplates)
            {
                listing.Label(line);
            }
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// A null pool, such as when no world is loaded, shows a placeholder and returns. Otherwise
        /// the statistics text is split on '\n', blank lines are dropped and each remaining line is
        /// indented two spaces.
        /// </summary>
        private void DrawViewerPoolStats(Listing_Standard listing)
        {
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null)
            {
                listing.Label("  " + "LanviTro_NoViewerPool".Translate());
                return;
            }

            string stats = pool.GetViewerStats();
            Text.Font = GameFont.Tiny;
            string[] lines = stats.Split('\n');
            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    listing.Label("  " + line);
            }
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// The column fractions add up to 1.0. The table is drawn in this order: a header, the add
        /// row, an optional custom-personality editor, a scroll list with custom viewers first and
        /// stock viewers after, then the export and import buttons.
        /// </summary>
        private void DrawCustomViewerList(Listing_Standard listing)
        {
            // Hint text
            Text.Font = GameFont.Tiny;
            listing.Label("(观众角色会根据发言频率随机出现在弹幕中)");
            Text.Font = GameFont.Small;
            listing.Gap(12f);

            // === Preset viewers list (scrollable, shown first) ===
            listing.Label("<b>预设观众:</b>");

            float cName = 0.25f;
            float cId = 0.10f;
            float cType = 0.16f;
            float cFreq = 0.10f;
            float cPers = 0.28f;
            float cDel = 0.11f;

            // With no world component, an empty list stands in for the stock viewers. The combined
            // count sets the scroll content height further down.
            var stockViewers = ViewerPoolWorldComponent.Instance?.GetStockViewers() ?? new List<ViewerIdentity>();
            var customViewers = CustomViewerManager.CustomViewers;
            int totalCount = stockViewers.Count + customViewers.Count;

            // A ColumnWidth of 600 gives column widths of 150, 60, 96, 60, 168 and 66 for name,
            // ID, type, frequency, personality and delete.
            float colW = listing.ColumnWidth;
            float wName = colW * cName;
            float wId = colW * cId;
            float wType = colW * cType;
            float wFreq = colW * cFreq;
            float wPers = colW * cPers;
            float wDel = colW * cDel;

            // Header row
            Rect headerRect = listing.GetRect(18f);
            // Only five headers are drawn. The last column holds the add and delete buttons and
            // has no header.
            Text.Font = GameFont.Tiny;
            GUI.color = new Color(0.8f, 0.85f, 1f);
            float hx = headerRect.x;
            Widgets.Label(new Rect(hx, headerRect.y, wName, headerRect.height), "昵称");
            hx += wName;
            Widgets.Label(new Rect(hx, headerRect.y, wId, headerRect.height), "ID");
            hx += wId;
            Widgets.Label(new Rect(hx, headerRect.y, wType, headerRect.height), "类型");
            hx += wType;
            Widgets.Label(new Rect(hx, headerRect.y, wFreq, headerRect.height), "频率");
            hx += wFreq;
            Widgets.Label(new Rect(hx, headerRect.y, wPers, headerRect.height), "人格");
            GUI.color = Color.white;
            Text.Font = GameFont.Small;

            // Add-new-viewer row
            Rect addRow = listing.GetRect(26f);
            Text.Font = GameFont.Tiny;

            // This cursor advances by the same widths as the header, so each input sits under its
            // heading.
            float hx2 = addRow.x;

            // Name field
            float nameFieldW = wName - 2f;
            // The name field is 2 pixels narrower than its column to leave a gap. The typed text
            // is kept across frames in newViewerName.
            newViewerName = Widgets.TextField(new Rect(hx2, addRow.y + 2f, nameFieldW, 22f), newViewerName);
            hx2 += wName;

            // ID field (disabled - auto-generated)
            Widgets.Label(new Rect(hx2, addRow.y + 4f, wId - 2f, 18f), "");
            // The ID column is left empty in the add row.
            hx2 += wId;

            // Viewer type text field (custom, AI uses this for character context)
            newViewerType = Widgets.TextField(new Rect(hx2, addRow.y + 2f, wType - 2f, 22f), newViewerType);
            hx2 += wType;

            // Frequency dropdown
            if (Widgets.ButtonText(new Rect(hx2, addRow.y + 2f, wFreq - 2f, 22f), newViewerFrequency.ToLabel()))
            {
                // The menu lists every ViewerFrequency value.
                var options = new List<FloatMenuOption>();
                foreach (ViewerFrequency freq in Enum.GetValues(typeof(ViewerFrequency)))
                {
                    options.Add(new FloatMenuOption(freq.ToLabel(), () => { newViewerFrequency = freq; }, MenuOptionPriority.Default));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
            hx2 += wFreq;

            // Personality dropdown
            var personalities = GameContextBuilder.PersonalityTypesCN;
            // The personality list is chosen by checking whether the active language's English
            // name contains "Chinese". Both arrays are indexed with the same stored index.
            if (LanguageDatabase.activeLanguage.FriendlyNameEnglish.Contains("Chinese"))
                personalities = GameContextBuilder.PersonalityTypesCN;
            else
                personalities = GameContextBuilder.PersonalityTypesEN;

            // While the custom flag is set, the custom label is shown instead of an array entry.
            string currentPers = newViewerIsCustom ? "自定义" : personalities[newViewerPersonalityIndex];
            if (Widgets.ButtonText(new Rect(hx2, addRow.y + 2f, wPers - 2f, 22f), currentPers))
            {
                var persOptions = new List<FloatMenuOption>();
                for (int pi = 0; pi < personalities.Length; pi++)
                {
                    // A for-loop variable is shared across iterations, so each lambda captures the
                    // copy idx. Without it, every option would set the index to
                    // personalities.Length.
                    int idx = pi;
                    persOptions.Add(new FloatMenuOption(personalities[idx], () => { newViewerPersonalityIndex = idx; newViewerIsCustom = false; }, MenuOptionPriority.Default));
                }
                // Choosing the custom option sets the custom flag and opens the editor below the
                // row.
                persOptions.Add(new FloatMenuOption("自定义人格...", () => { newViewerIsCustom = true; showCustomPromptEditor = true; }, MenuOptionPriority.Default));
                Find.WindowStack.Add(new FloatMenu(persOptions));
            }
            hx2 += wPers;

            // Add button
            if (Widgets.ButtonText(new Rect(hx2, addRow.y + 2f, wDel - 2f, 22f), "+ 添加") && !string.IsNullOrEmpty(newViewerName.Trim()))
            {
                // The add runs only when the click lands and the trimmed name is not empty. The
                // stored personality is either the custom label, with the typed description as its
                // custom prompt, or the chosen entry. The name and type are trimmed, and then the
                // whole form returns to its defaults.
                string personality = newViewerIsCustom ? "自定义" : personalities[newViewerPersonalityIndex];
                CustomViewerManager.AddViewer(newViewerName.Trim(), personality, newViewerType.Trim(), newViewerFrequency, newViewerIsCustom ? newViewerCustomPrompt.Trim() : null);
                newViewerName = "";
                newViewerType = "";
                newViewerPersonalityIndex = 0;
                newViewerFrequency = ViewerFrequency.Normal;
                newViewerIsCustom = false;
                newViewerCustomPrompt = "";
                showCustomPromptEditor = false;
            }

            Text.Font = GameFont.Small;

            // Custom personality prompt editor (shown when custom is selected)
            if (newViewerIsCustom && showCustomPromptEditor)
            {
                // The editor appears only while both the custom flag and the editor flag are set.
                // A successful add clears both.
                listing.Gap(4f);
                Text.Font = GameFont.Tiny;
                listing.Label("自定义人格设定 (300字内):");
                Rect customRect = listing.GetRect(60f);
                Widgets.DrawBoxSolid(customRect, new Color(0.1f, 0.1f, 0.1f, 0.5f));
                newViewerCustomPrompt = Widgets.TextArea(customRect, newViewerCustomPrompt);
                Text.Font = GameFont.Small;
            }

            // Scrollable preset viewer list
            int maxVisible = 8;
            // Each row is 20 pixels tall, and the visible area is capped at 8 rows, or 160 pixels.
            // With 25 viewers the content is 500 pixels inside a 162-pixel area and scrolls; with
            // 3 viewers the area is 62 pixels.
            float rowH = 20f;
            float contentH = totalCount * rowH;
            float visibleH = Mathf.Min(contentH, maxVisible * rowH);
            Rect scrollArea = listing.GetRect(visibleH + 2f);
            Widgets.DrawBoxSolid(scrollArea, new Color(0.08f, 0.08f, 0.1f, 0.4f));

            // The content is 16 pixels narrower than the area to leave room for the scrollbar. Its
            // height matches the row count exactly.
            Rect viewContent = new Rect(0f, 0f, scrollArea.width - 16f, contentH);
            Widgets.BeginScrollView(scrollArea, ref stockViewerScrollPos, viewContent);
            float y = 0f;

            // Custom viewers (with delete buttons)
            for (int i = 0; i < customViewers.Count; i++)
            {
                // Custom viewers come first, drawn in the custom colour with an empty ID and an X
                // button in the rightmost 36 pixels of the row.
                CustomViewerEntry entry = customViewers[i];
                Rect rowRect = new Rect(viewContent.x, y, viewContent.width, rowH);
                DrawViewerRow(rowRect, entry.name, "", entry.viewerType, entry.frequency, entry.personality, wName, wId, wType, wFreq, wPers, isCustom: true);

                // Delete button for custom viewers only
                Rect delRect = new Rect(rowRect.xMax - 36f, rowRect.y + 1f, 32f, 18f);
                Text.Font = GameFont.Tiny;
                if (Widgets.ButtonText(delRect, "X"))
                {
                    // The X button passes this row's position in CustomViewerManager.CustomViewers
                    // to RemoveViewer.
                    CustomViewerManager.RemoveViewer(i);
                }
                Text.Font = GameFont.Tiny;

                y += rowH;
            }

            // Stock viewers (no delete button)
            for (int i = 0; i < stockViewers.Count; i++)
            {
                ViewerIdentity viewer = stockViewers[i];
                Rect rowRect = new Rect(viewContent.x, y, viewContent.width, rowH);

                // The stripe parity uses the row's overall position, customViewers.Count + i, so
                // it continues through the whole table. With 3 custom viewers, stock row 0 is
                // overall row 3 and gets a stripe.
                if ((customViewers.Count + i) % 2 == 1)
                    Widgets.DrawBoxSolid(rowRect, new Color(0.15f, 0.15f, 0.2f, 0.3f));

                // Stock viewers show their ShortId and get no delete button.
                DrawViewerRow(rowRect, viewer.name, viewer.ShortId, viewer.viewerType, viewer.frequency, viewer.personality, wName, wId, wType, wFreq, wPers, isCustom: false);
                y += rowH;
            }

            Widgets.EndScrollView();

            // Export/Import buttons
            listing.Gap(12f);
            var buttonRect = listing.GetRect(24f);
            Rect exportRect = new Rect(buttonRect.x, buttonRect.y, buttonRect.width / 2f - 4f, buttonRect.height);
            Rect importRect = new Rect(buttonRect.x + buttonRect.width / 2f + 4f, buttonRect.y, buttonRect.width / 2f - 4f, buttonRect.height);

            Text.Font = GameFont.Tiny;
            if (Widgets.ButtonText(exportRect, "导出观众到剪贴板"))
            {
                // Puts the string returned by ExportToString on the system clipboard, where the
                // import button can read it back.
                GUIUtility.systemCopyBuffer = CustomViewerManager.ExportToString();
                Messages.Message("已复制观众列表到剪贴板", MessageTypeDefOf.PositiveEvent);
            }
            if (Widgets.ButtonText(importRect, "从剪贴板导入"))
            {
                // Passes the current clipboard text to ImportFromString. The confirmation message
                // is posted after that call returns.
                CustomViewerManager.ImportFromString(GUIUtility.systemCopyBuffer);
                Messages.Message("已从剪贴板导入观众列表", MessageTypeDefOf.PositiveEvent);
            }
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// The width parameters are absolute pixel widths, not fractions. Names longer than 8
        /// characters show 8 characters plus ".." with the full name as a tooltip, so "Stargazer42"
        /// appears as "Stargaze..". Types are cut at 6 characters with no tooltip, and
        /// personalities at 10 with a tooltip. An empty type or personality shows "-".
        /// </summary>
        private void DrawViewerRow(Rect rowRect, string name, string shortId, string viewerType, ViewerFrequency frequency, string personality, float wName, float wId, float wType, float wFreq, float wPers, bool isCustom)
        {
            Text.Font = GameFont.Tiny;

            float x = rowRect.x + 4f;
            GUI.color = isCustom ? new Color(0.9f, 0.85f, 0.5f) : new Color(0.7f, 0.7f, 0.7f);
            // Truncate name so it doesn't overflow
            string displayName = name.Length > 8 ? name.Substring(0, 8) + ".." : name;
            var nameRect = new Rect(x, rowRect.y, wName - 4f, rowRect.height);
            Widgets.Label(nameRect, displayName);
            if (name.Length > 8)
            {
                TooltipHandler.TipRegion(nameRect, name);
            }
            x += wName;

            GUI.color = new Color(0.5f, 0.5f, 0.5f);
            Widgets.Label(new Rect(x, rowRect.y, wId, rowRect.height), shortId);
            x += wId;

            GUI.color = new Color(0.6f, 0.7f, 0.8f);
            string typeDisplay = !string.IsNullOrEmpty(viewerType) ? (viewerType.Length > 6 ? viewerType.Substring(0, 6) + ".." : viewerType) : "-";
            Widgets.Label(new Rect(x, rowRect.y, wType, rowRect.height), typeDisplay);
            x += wType;

            GUI.color = frequency.GetColor();
            Widgets.Label(new Rect(x, rowRect.y, wFreq, rowRect.height), frequency.ToLabel());
            x += wFreq;

            GUI.color = new Color(0.45f, 0.55f, 0.65f);
            string pDisplay = !string.IsNullOrEmpty(personality) ? (personality.Length > 10 ? personality.Substring(0, 10) + ".." : personality) : "-";
            var persRect = new Rect(x, rowRect.y, wPers - 4f, rowRect.height);
            Widgets.Label(persRect, pDisplay);
            if (!string.IsNullOrEmpty(personality) && personality.Length > 10)
            {
                TooltipHandler.TipRegion(persRect, personality);
            }

            GUI.color = Color.white;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// Delegates to Mod.WriteSettings, which saves the settings object loaded in the
        /// constructor. The font slider and the prompt buttons call it as soon as their value
        /// changes.
        /// </summary>
        public override void WriteSettings()
        {
            base.WriteSettings();
        }
    }
}
