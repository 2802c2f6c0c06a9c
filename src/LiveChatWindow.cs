/*
 * Draws a floating, draggable, resizable game-UI overlay each frame from the state held by
 * LiveChatGameComponent and its companion systems. DoWindowContents either draws the collapsed bar
 * through DrawMinimized, or stacks the status bar, header, optional sales strip, optional PK bar,
 * message area with heat gauge, optional vote bar and the input row, passing a running y offset
 * from one section to the next. Text the player sends goes through SendPlayerMessage, which may
 * cast a vote instead, or else posts the message and asks for one to three viewer replies from
 * either AI or local templates. WindowUpdate runs alongside the drawing: it clamps the size,
 * unfocuses the input on clicks outside the rect cached by the previous DrawPlayerInput call, and
 * writes the position and size into LanviTroSettings. ToggleMinimize swaps windowRect between the
 * collapsed size and a saved copy of the full rect.
 */
using RimWorld;
using System;
using System.Linq;
using UnityEngine;
using Verse;

namespace LanviTro
{
    /// <summary>
    /// Main floating live chat window: status bar, header, sales strip, PK bar, messages and input row
    /// </summary>
    public class LiveChatWindow : Window
    {
        /// <summary>
        /// Chooses which drawing path DoWindowContents takes and which size rule WindowUpdate
        /// enforces. Only ToggleMinimize flips it.
        /// </summary>
        private bool isMinimized = false;
        /// <summary>
        /// True only while the player has deliberately focused the text field. DrawPlayerInput sets
        /// it when focus is gained. Sending, collapsing or a click elsewhere in WindowUpdate clears
        /// it. While it is false, DrawPlayerInput drops any focus the field still holds.
        /// </summary>
        private bool inputFieldFocused = false;

        // Cache the input field rect from OnGUI so WindowUpdate can check next frame
        private bool inputRectCached = false;
        /// <summary>
        /// Holds the input rect in window-content coordinates. WindowUpdate reads it only after
        /// inputRectCached becomes true, which happens the first time DrawPlayerInput runs.
        /// </summary>
        private Rect inputRectCachedValue = default(Rect);

        /// <summary>
        /// Applied by WindowUpdate only while the window is expanded. Width has a lower bound only,
        /// while height is kept between MinHeight and MaxHeight.
        /// </summary>
        private const float MinWidth = 200f;
        private const float MinHeight = 150f;
        private const float MaxHeight = 900f;

        /// <summary>
        /// Keeps the typed text between frames, because IMGUI redraws the field from this value
        /// each frame. Widgets.TextField caps it at 200 characters, and it is cleared after each
        /// successful send.
        /// </summary>
        private string inputText = "";

        public LiveChatWindow()
        {
            // Draws on the game UI layer. Dragging, resizing and one-instance-only are enabled,
            // and there are no open or close sounds.
            layer = WindowLayer.GameUI;
            this.draggable = true;
            this.resizeable = true;
            // Clicks around the window and camera movement are left to the game, so the overlay
            // does not block play.
            this.absorbInputAroundWindow = false;
            this.preventCameraMotion = false;
            // Escape and Enter must not close the window, because Enter is used by DrawPlayerInput
            // to send chat.
            this.closeOnCancel = false;
            this.closeOnAccept = false;
            this.focusWhenOpened = false;
            this.doCloseX = false;
            this.soundAppear = null; // No sound on open
            this.soundClose = null;  // No sound on close
            this.onlyOneOfTypeAllowed = true;

            // Restore saved position/size, fallback to defaults
            float x = LanviTroSettings.ChatWindowX >= 0 ? LanviTroSettings.ChatWindowX : (UI.screenWidth - 840f);
            // A negative saved coordinate means nothing has been saved yet. With no saved X on a
            // 1920-wide screen, x = 1920 − 840 = 1080, so a default-width window sits flush with
            // the right edge. With no saved Y on a 1080-high screen, y = 216, which is 20% down.
            // Width and height use > 0 instead, since a zero size is not usable.
            float y = LanviTroSettings.ChatWindowY >= 0 ? LanviTroSettings.ChatWindowY : (UI.screenHeight * 0.2f);
            float w = LanviTroSettings.ChatWindowW > 0 ? LanviTroSettings.ChatWindowW : 840f;
            float h = LanviTroSettings.ChatWindowH > 0 ? LanviTroSettings.ChatWindowH : 410f;
            // The rect gets the restored position and size. InitialSize repeats the same size
            // fallback.
            this.windowRect = new Rect(x, y, w, h);
        }

        // Room for status bar + header + message area + input row
        public override Vector2 InitialSize => new Vector2(
            LanviTroSettings.ChatWindowW > 0 ? LanviTroSettings.ChatWindowW : 840f,
            LanviTroSettings.ChatWindowH > 0 ? LanviTroSettings.ChatWindowH : 410f);

        /// <summary>
        /// Toggle minimize - shrinks to small summary bar
        /// </summary>
        public void ToggleMinimize()
        {
            // Focus is cleared before the rect changes, so keystrokes do not keep going to a field
            // that may no longer be drawn.
            isMinimized = !isMinimized;
            UI.UnfocusCurrentControl();
            if (isMinimized)
            {
                // Save current size, then shrink
                preMinimizeRect = windowRect;
                // Collapses to a fixed 360×56 bar at the current top-left corner. WindowUpdate
                // re-applies this size every update, so resizing the bar has no lasting effect.
                this.windowRect = new Rect(windowRect.x, windowRect.y, 360f, 56f);
            }
            else
            {
                // Restore previous size
                if (preMinimizeRect.width > 0)
                    this.windowRect = preMinimizeRect;
                else
                    this.windowRect = new Rect(windowRect.x, windowRect.y, 840f, 410f);
            }
        }

        /// <summary>
        /// Read-only view of the collapsed state. It changes only through ToggleMinimize.
        /// </summary>
        public bool IsMinimized => isMinimized;

        /// <summary>
        /// Filled by ToggleMinimize just before collapsing, including x and y. Restoring therefore
        /// brings back both the old size and the old position, even if the collapsed bar was
        /// dragged in between. Its default width of 0 selects the 840×410 fallback.
        /// </summary>
        private Rect preMinimizeRect = default(Rect);

        /// <summary>
        /// Lays out the sections top to bottom. Each optional section returns the height it used,
        /// or 0, and that value is added to the next section's y. The message area takes whatever
        /// space is left above the reserved input band.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            var comp = LiveChatGameComponent.Instance;
            // When the component instance is null, nothing is drawn this frame.
            if (comp == null) return;

            // Background and shadow are re-read from settings every frame, so toggling
            // transparency applies at once. The collapsed bar always turns both off.
            doWindowBackground = !LanviTroSettings.TransparentBackground;
            drawShadow = doWindowBackground;

            if (isMinimized)
            {
                doWindowBackground = false;
                drawShadow = false;
                // Clear input focus when collapsing
                if (GUI.GetNameOfFocusedControl() == "LanviTroInput")
                {
                    // The collapsed layout has no text field. Dropping focus and the flag here
                    // stops a hidden field from keeping keyboard input.
                    UI.UnfocusCurrentControl();
                    inputFieldFocused = false;
                }
                DrawMinimized(inRect);
                // Only word wrap is reset on this early return, since DrawMinimized resets font,
                // anchor and color itself.
                Text.WordWrap = true;
                return;
            }

            // WindowOpacity is a percentage turned into a 0–1 multiplier, so 75 becomes 0.75. The
            // helpers multiply their alpha values by it.
            float bgAlpha = LanviTroSettings.WindowOpacity / 100f;
            // When player chat is on, 8 extra pixels are reserved in the bottom band.
            float playerInputH = LanviTroSettings.PlayerChatEnabled ? 8f : 0f;

            // Voting system status
            bool voteActive = ChatVoteSystem.Instance.IsVoteActive;

            // ====== Status bar (top of window, outside header) ======
            float statusBarH = StatusBarRenderer.DrawStatusBar(inRect, LiveChatGameComponent.Instance.audienceSimulator);

            // ====== Header ======
            Rect headerRect = new Rect(inRect.x, inRect.y + statusBarH, inRect.width - 8, 24f);
            // The header is 24 px tall and sits right under the status bar, whose height comes
            // back from StatusBarRenderer.
            DrawHeader(headerRect);

            // ====== Sales strip ======
            float salesSectionH = 0f;
            var salesMgr = LivestreamSalesManager.Instance;
            // The strip is drawn only when at least one sales item exists, and its height feeds
            // the PK bar's y.
            if (salesMgr != null && salesMgr.salesItems.Count > 0)
            {
                salesSectionH = DrawSalesSection(inRect, bgAlpha, headerRect.yMax);
            }

            // ====== PK Progress Bar ======
            float pkBarH = 0f;
            if (StreamPKSystem.IsPKActive)
            {
                // DrawPKBar returns 0 when either task is missing, so no space is taken in that
                // case.
                pkBarH = DrawPKBar(inRect, bgAlpha, headerRect.yMax + salesSectionH);
            }

            // Worked example: if the status bar returns 20, the header ends at inRect.y + 44. Two
            // sales items add 56 and an active PK adds 48, so messages start at inRect.y + 148.
            float messageY = headerRect.yMax + salesSectionH + pkBarH;

            float voteStatusH = voteActive ? 22f : 0f;
            // The bottom band is 28 px for the input row, plus 8 when player chat is on, plus 22
            // during a vote. With both it is 58 px.
            float inputBarH = 28f + playerInputH + voteStatusH;

            // ====== Message area (center) ======
            float msgHeight = inRect.yMax - messageY - inputBarH;
            // In short windows msgHeight can drop below 50 or go negative. The Max keeps at least
            // a 50 px message area even if it then overlaps the bottom band.
            Rect msgRect = new Rect(inRect.x, messageY, inRect.width - 8, Mathf.Max(msgHeight, 50f));

            if (LanviTroSettings.TransparentBackground)
            {
                // A dim backing is drawn only in transparent mode, where no window background is
                // drawn behind the messages.
                Widgets.DrawBoxSolid(msgRect, new Color(0.05f, 0.05f, 0.1f, 0.4f * bgAlpha));
            }

            // Messages are drawn first and the heat gauge afterwards over the same rect, so the
            // gauge ends up on top of the message text.
            ChatRenderer.DrawMessages(msgRect, LiveChatGameComponent.Instance.messages, bgAlpha);

            // Heat bar overlay (right side)
            HeatBarRenderer.DrawVerticalHeatBar(
                new Rect(inRect.x, messageY, inRect.width, Mathf.Max(msgHeight, 50f)),
                LiveChatGameComponent.Instance.audienceSimulator, bgAlpha);

            // ====== Input bar ======
            float barY = inRect.yMax - 28f;
            // The same button size and gap are used by DrawPlayerInput for the cart and gift
            // buttons.
            float cartBtnSize = 22f;
            float btnGap = 3f;

            // ====== Vote status bar (above input bar) ======
            if (voteActive)
            {
                // The vote bar starts where the unclamped message area ends, which puts it at the
                // top of the band reserved by inputBarH.
                DrawVoteStatusBar(inRect, bgAlpha, messageY + msgHeight);
            }

            // Shared button layout
            float btnY = barY + (24f - cartBtnSize) / 2f;
            // The buttons are right-aligned, leaving 8 px plus 20 px at the right edge. With
            // inRect.width 800, btnX = inRect.x + 800 − 8 − 20 − 44 − 3 = inRect.x + 725. btnY
            // centres the 22 px buttons in a 24 px row, an offset of 1 px.
            float btnX = inRect.x + inRect.width - 8 - 20f - cartBtnSize * 2 - btnGap;

            // With chat enabled, DrawPlayerInput places its own cart, gift and send buttons to the
            // right of the text field.
            if (LanviTroSettings.PlayerChatEnabled)
            {
                // Side by side: input + cart + gift + send
                DrawPlayerInput(inRect, bgAlpha, btnX, cartBtnSize, btnGap);
            }
            else
            {
                // Only cart + lottery buttons
                DrawCartButton(new Rect(btnX, btnY, cartBtnSize, cartBtnSize));
                DrawGiftButton(new Rect(btnX + cartBtnSize + btnGap, btnY, cartBtnSize, cartBtnSize));
                // A shared tooltip spans both buttons, on top of each button's own tooltip.
                TooltipHandler.TipRegion(new Rect(btnX, btnY, cartBtnSize * 2 + btnGap, cartBtnSize), "带货管理 / 抽奖");
            }

            // Font, anchor, wrap and color are global IMGUI state that the helpers change. They
            // are restored here so that later GUI drawing starts from the defaults.
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            Text.WordWrap = true;
            GUI.color = Color.white;
        }

        private void DrawCartButton(Rect rect)
        {
            // The tint is set before the image button and reset afterwards, so it does not bleed
            // into later controls.
            GUI.color = new Color(1f, 0.85f, 0.2f, 0.9f);
            if (Widgets.ButtonImage(rect, LanviTroIcons.SellCart, new Color(1f, 0.9f, 0.4f), new Color(1f, 0.75f, 0.1f)))
            {
                // Each click adds a new Window_SalesManager to the window stack.
                Find.WindowStack.Add(new Window_SalesManager());
            }
            GUI.color = Color.white;
            TooltipHandler.TipRegion(rect, "带货管理");
        }

        private void DrawGiftButton(Rect rect)
        {
            // The same pattern as the cart button, with a pink tint; a click opens Window_Lottery.
            GUI.color = new Color(1f, 0.4f, 0.7f, 0.9f);
            if (Widgets.ButtonImage(rect, LanviTroIcons.GiftBox, new Color(1f, 0.6f, 0.85f), new Color(0.9f, 0.3f, 0.6f)))
            {
                Find.WindowStack.Add(new Window_Lottery());
            }
            GUI.color = Color.white;
            TooltipHandler.TipRegion(rect, "弹幕抽奖");
        }

        /// <summary>
        /// Draw PK progress bar between player and opponent with task labels and countdown.
        /// </summary>
        private float DrawPKBar(Rect inRect, float bgAlpha, float y)
        {
            // Returns the 48 px row height that the caller adds to the message offset, or 0 when
            // either task is null.
            PKTask playerTask = StreamPKSystem.PlayerTask;
            PKTask opponentTask = StreamPKSystem.OpponentTask;
            if (playerTask == null || opponentTask == null) return 0f;

            // Each half bar is 18 px short of half the width to leave room around the VS box. For
            // inRect.width 800: barWidth = 792, centerX = x + 396, halfBarW = 378. The left bar
            // spans x + 18 to x + 396, and the right bar spans x + 414 to x + 792.
            float barWidth = inRect.width - 8;
            float rowH = 48f;
            float labelH = 16f;
            float centerX = inRect.x + barWidth / 2f;
            float halfBarW = barWidth / 2f - 18f;
            // Progress is clamped to 0–1 so a fill never runs past its bar.
            float progressP = Mathf.Clamp01(playerTask.Progress);
            float progressO = Mathf.Clamp01(opponentTask.Progress);

            Rect bgRect = new Rect(inRect.x, y, barWidth, rowH);
            Widgets.DrawBoxSolid(bgRect, new Color(0.06f, 0.06f, 0.1f, 0.85f * bgAlpha));

            // Task labels
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = new Color(0.6f, 0.8f, 1f, bgAlpha);
            // The player's task description goes on the left. The right label starts 20 px past
            // the centre and shows the opponent's name.
            Widgets.Label(new Rect(inRect.x + 2f, y + 2f, halfBarW, labelH), playerTask.GetTaskDescription());

            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = new Color(1f, 0.65f, 0.65f, bgAlpha);
            Widgets.Label(new Rect(centerX + 20f, y + 2f, halfBarW, labelH), StreamPKSystem.OpponentName);

            // Progress bars with counts (no overlap with labels)
            float barY = y + 20f;
            float barH = 16f;
            Color blueBarColor = new Color(0.2f, 0.55f, 1f, 0.85f * bgAlpha);
            Color redBarColor = new Color(1f, 0.3f, 0.3f, 0.85f * bgAlpha);

            // Player bar left
            Rect leftOuter = new Rect(centerX - halfBarW, barY, halfBarW, barH);
            Widgets.DrawBoxSolid(leftOuter, new Color(0.12f, 0.12f, 0.18f, 0.6f * bgAlpha));
            // The player's fill is anchored to the inner, right end of the left bar and grows
            // toward the centre. With progress 0.25 and halfBarW 378, the fill is 94.5 px wide and
            // starts 283.5 px into the bar.
            float leftFill = halfBarW * progressP;
            if (leftFill > 0)
                Widgets.DrawBoxSolid(new Rect(leftOuter.x + (halfBarW - leftFill), leftOuter.y, leftFill, leftOuter.height), blueBarColor);

            // AI bar right
            Rect rightOuter = new Rect(centerX + 18f, barY, halfBarW, barH);
            Widgets.DrawBoxSolid(rightOuter, new Color(0.12f, 0.12f, 0.18f, 0.6f * bgAlpha));
            // The opponent's fill starts at the inner, left edge of the right bar and grows
            // outward, mirroring the player side.
            float rightFill = halfBarW * progressO;
            if (rightFill > 0)
                Widgets.DrawBoxSolid(new Rect(rightOuter.x, rightOuter.y, rightFill, rightOuter.height), redBarColor);

            // Counts on bars (but not covering task labels above)
            Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = new Color(0.8f, 0.9f, 1f, bgAlpha);
            // The counts are drawn centred over each bar as current/required, in the 16 px bar row
            // below the labels.
            Widgets.Label(new Rect(leftOuter.x, barY + 1f, halfBarW, barH), $"{playerTask.currentCount}/{playerTask.requiredCount}");
            GUI.color = new Color(1f, 0.8f, 0.8f, bgAlpha);
            Widgets.Label(new Rect(rightOuter.x, barY + 1f, halfBarW, barH), $"{opponentTask.currentCount}/{opponentTask.requiredCount}");

            // VS divider
            Text.Anchor = TextAnchor.MiddleCenter;
            Color vsBgColor = new Color(0.15f, 0.1f, 0.2f, 0.9f * bgAlpha);
            // The 32 px VS box is centred on centerX and is 4 px taller than the bars.
            Rect vsRect = new Rect(centerX - 16f, barY, 32f, barH + 4f);
            Widgets.DrawBoxSolid(vsRect, vsBgColor);
            GUI.color = new Color(1f, 1f, 1f, bgAlpha);
            // Shows days when any remain, otherwise hours, otherwise the player's RemainingTicks
            // divided by 60 with an "m" suffix. For example, 0 days, 0 hours and 1500 ticks gives
            // "25m". A negative tick count shows as 0.
            string countdown = StreamPKSystem.RemainingDays > 0
                ? $"{StreamPKSystem.RemainingDays}d"
                : StreamPKSystem.RemainingHours > 0
                    ? $"{StreamPKSystem.RemainingHours}h"
                    : $"{Mathf.Max(0, StreamPKSystem.PlayerTask.RemainingTicks / 60)}m";
            Widgets.Label(vsRect, countdown);

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;

            // The tooltip over the whole row gives both tasks with clamped progress as whole
            // percentages.
            TooltipHandler.TipRegion(bgRect, $"[PK] 你: {playerTask.GetTaskDescription()} {progressP * 100f:F0}%\n对手({StreamPKSystem.OpponentName}): {opponentTask.GetTaskDescription()} {progressO * 100f:F0}%");

            return rowH;
        }

        /// <summary>
        /// Draw voting status bar above the input bar when vote is active.
        /// Shows the vote status text and a timer progress highlight.
        /// </summary>
        private void DrawVoteStatusBar(Rect inRect, float bgAlpha, float y)
        {
            // Nothing is drawn when the status text is null or empty.
            string status = ChatVoteSystem.Instance.GetVoteStatusBarText();
            if (string.IsNullOrEmpty(status)) return;

            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            Text.WordWrap = true;
            float maxWidth = inRect.width - 16f;
            // The height follows the wrapped text at 16 px less than the window width, plus 4 px,
            // with a 20 px minimum.
            float h = Mathf.Max(Text.CalcHeight(status, maxWidth) + 4f, 20f);
            Rect bgRect = new Rect(inRect.x, y, inRect.width - 8, h);

            // Background bar with vote progress highlight
            Widgets.DrawBoxSolid(bgRect, new Color(0.1f, 0.15f, 0.25f, 0.8f * bgAlpha));

            // Highlight bar for timer progress
            float progress = ChatVoteSystem.Instance.VoteProgress;
            // VoteProgress scales a translucent overlay across the bar; 0.4 on a 792 px bar fills
            // 316.8 px. Nothing is drawn at 0 or below.
            float barW = bgRect.width * progress;
            if (barW > 0)
            {
                Widgets.DrawBoxSolid(new Rect(bgRect.x, bgRect.y, barW, bgRect.height), new Color(0.2f, 0.5f, 0.8f, 0.3f * bgAlpha));
            }

            GUI.color = new Color(0.6f, 0.85f, 1f, bgAlpha);
            Widgets.Label(new Rect(bgRect.x + 4f, bgRect.y + 1f, maxWidth, bgRect.height), status);

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            // Word wrap is left off here. DoWindowContents turns it back on at the end of the
            // frame.
            Text.WordWrap = false;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the text field, placeholder, vote prompt and the cart, gift and send buttons on
        /// the bottom 28 px row. It also tracks focus changes and sends on Enter or on a click of
        /// the send button.
        /// </summary>
        private void DrawPlayerInput(Rect inRect, float bgAlpha, float cartX, float btnSize, float btnGap)
        {
            bool voteActive = ChatVoteSystem.Instance.IsVoteActive;

            // Input bar is always at the bottom (bottom bar base Y)
            float barY = inRect.yMax - 28f;

            if (voteActive)
            {
                // The prompt depends on whether the player has already voted. It sits 18 px above
                // the input row, inside the band DoWindowContents reserved for the vote.
                string inputPrompt = ChatVoteSystem.Instance.PlayerVoted
                    ? "  [已投票，等待结果...]"
                    : "  [投票进行中！输入1-4投票]";
                Text.Font = GameFont.Tiny;
                Text.Anchor = TextAnchor.MiddleLeft;
                GUI.color = new Color(0.5f, 0.8f, 1f, bgAlpha);
                Widgets.Label(new Rect(inRect.x, barY - 18f, inRect.width - 8, 16f), inputPrompt);
                GUI.color = Color.white;
                Text.Font = GameFont.Small;
                Text.Anchor = TextAnchor.UpperLeft;
            }

            // Shared button layout
            float totalBtnW = btnSize * 2 + btnGap;
            float sendW = 30f;
            float gap2 = 4f;
            // Space kept right of the field: 22·2 + 3 for cart and gift, then 3, then 30 for send,
            // then 4, which is 84 px.
            float rightBtnW = totalBtnW + btnGap + sendW + gap2;

            // With inRect.width 800, the field is 800 − 12 − 84 = 704 px wide.
            float inputW = inRect.width - 12f - rightBtnW;
            Rect inputRect = new Rect(inRect.x, barY, inputW, 24f);

            // Draw input field background
            Widgets.DrawBoxSolid(inputRect, new Color(0.1f, 0.1f, 0.12f, 0.8f * bgAlpha));

            string playerName = LanviTroSettings.GetPlayerName();

            // Set the control name first so the text field gets it
            GUI.SetNextControlName("LanviTroInput");
            // Draw hint text first so text cursor renders on top
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            Color oldColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, bgAlpha);

            // The placeholder comes from a translation key that is given the player name.
            string hintText = "LanviTro_InputHint".Translate(playerName);
            if (string.IsNullOrEmpty(inputText))
            {
                // The dim placeholder is drawn only while the field is empty, and under the field
                // so the cursor renders above it.
                GUI.color = new Color(0.5f, 0.5f, 0.5f, bgAlpha * 0.6f);
                Widgets.Label(new Rect(inputRect.x + 4f, inputRect.y + 2f, inputRect.width - 8f, inputRect.height), hintText);
                GUI.color = new Color(1f, 1f, 1f, bgAlpha);
            }

            // Store the input rect so WindowUpdate can check it next frame
            // This allows click-outside unfocus to work (input registers AFTER us in OnGUI, so we can't check in the same frame)
            inputRectCachedValue = inputRect;
            // The rect is in window-content coordinates, the same space WindowUpdate maps the
            // mouse into.
            inputRectCached = true;

            bool wasFocused = GUI.GetNameOfFocusedControl() == "LanviTroInput";

            // Draw text field on top of hint
            inputText = Widgets.TextField(inputRect.ContractedBy(2f), inputText, 200);

            // Comparing focus before and after the TextField call detects a gain this frame, which
            // sets the flag. If the field still holds focus while the flag is false, for example
            // after WindowUpdate saw an outside click, the focus is dropped.
            bool isFocused = GUI.GetNameOfFocusedControl() == "LanviTroInput";
            // Track if focus was gained this frame or lost
            if (!wasFocused && isFocused)
            {
                inputFieldFocused = true;
            }
            if (!inputFieldFocused && isFocused)
            {
                UI.UnfocusCurrentControl();
            }

            // Send on Enter key
            if (Event.current.type == EventType.KeyDown
                && Event.current.keyCode == KeyCode.Return
                && !string.IsNullOrEmpty(inputText.Trim()))
            {
                // Enter sends the trimmed text. Blank or whitespace-only input is ignored and
                // stays in the field.
                SendPlayerMessage(inputText.Trim());
                inputText = "";
                inputFieldFocused = false;
                UI.UnfocusCurrentControl();
                // The event is marked used so later GUI code in this frame does not also act on
                // the Return key.
                Event.current.Use();
            }

            // Cart button right of the input field
            float cartBtnX = inputRect.xMax + 2f;
            // The cart button sits 2 px right of the field, vertically centred in the 24 px row.
            // Gift follows after the gap, and send after both plus 2 px.
            float cartBtnY = barY + (24f - btnSize) / 2f;
            DrawCartButton(new Rect(cartBtnX, cartBtnY, btnSize, btnSize));

            // Gift button
            DrawGiftButton(new Rect(cartBtnX + btnSize + btnGap, cartBtnY, btnSize, btnSize));

            // Send Button
            if (Widgets.ButtonText(new Rect(cartBtnX + totalBtnW + 2f, barY, sendW, 24f), "发送")
                && !string.IsNullOrEmpty(inputText.Trim()))
            {
                // A click on send with blank text does nothing, and the field keeps focus.
                SendPlayerMessage(inputText.Trim());
                inputText = "";
                inputFieldFocused = false;
                UI.UnfocusCurrentControl();
            }

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            // Restores the caller's color, along with default font and anchor.
            GUI.color = oldColor;
        }

        private void SendPlayerMessage(string text)
        {
            // Nothing happens when the component instance is null.
            if (LiveChatGameComponent.Instance == null) return;

            // If voting, try to parse as vote first
            if (ChatVoteSystem.Instance.IsVoteActive && ChatVoteSystem.Instance.TryCastPlayerVote(text))
            {
                // During a vote, text that TryCastPlayerVote accepts is consumed as a vote. No
                // chat line, heat or replies are produced here for it.
                return; // vote cast — player message shown as vote result
            }

            string playerName = LanviTroSettings.GetPlayerName();
            // The player's line is gold, flagged isPlayer, and filed under category "Player".
            var playerMsg = new ChatMessage(
                playerName,
                text,
                new Color(1f, 0.85f, 0.3f),
                isPlayer: true,
                category: "Player");
            LiveChatGameComponent.Instance.AddMessage(playerMsg);

            // heat +
            LiveChatGameComponent.Instance.audienceSimulator.AddHeat(0.05f);
            // Each sent message adds 0.05 heat and triggers between 1 and 3 replies, both ends
            // included.
            int replyCount = Rand.RangeInclusive(1, 3);
            for (int i = 0; i < replyCount; i++)
            {
                // A category is picked for each reply separately, so one message can draw replies
                // of different kinds.
                string category = PickReactionCategory(text);
                // AI mode is used only when the setting is on and a provider is available. In that
                // branch this method adds no message itself; it passes the category and context to
                // AIProviderManager.
                if (LanviTroSettings.UseNetworkAPI && AIProviderManager.IsAvailable)
                {
                    // AI mode needs pawn + playerMessage for context
                    var vars = new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["pawn"] = playerName,
                        ["playerMessage"] = text,
                    };
                    AIProviderManager.RequestMessage(category, vars);
                }
                else
                {
                    // Local mode — random template for the category
                    string replyText = LocalTemplateProvider.GetRandomMessageForCategory(category);
                    Color avatarColor;
                    // The generator returns a username and, through the out parameter, that
                    // viewer's avatar color.
                    string avatarName = UsernameGenerator.GenerateUsername(out avatarColor);
                    // The reply color is an even blend of the avatar color and the category color.
                    Color replyColor = Color.Lerp(avatarColor, LiveChatGameComponent.GetCategoryColor(category), 0.5f);
                    var reply = new ChatMessage(avatarName, replyText, replyColor, isPlayer: false, category: category);
                    LiveChatGameComponent.Instance.AddMessage(reply);
                }
            }
        }

        /// <summary>
        /// Pick a natural reaction category based on player's message content.
        /// </summary>
        private string PickReactionCategory(string playerMessage)
        {
            // Lowercasing lets the English keywords match any case. The checks run in order and
            // the first match wins, so "nice?" counts as a question, not praise.
            string lower = playerMessage.ToLower();
            // Questions, marked by either question mark or one of the listed words, get Tease,
            // Exclaim or Mock.
            if (lower.Contains("?") || lower.Contains("？") || lower.Contains("吗") || lower.Contains("怎么"))
                return Rand.Element("Tease", "Exclaim", "Mock");
            // Approval words get Praise or Tease.
            if (lower.Contains("好") || lower.Contains("棒") || lower.Contains("厉害") || lower.Contains("nice") || lower.Contains("good"))
                return Rand.Element("Praise", "Tease");
            // This keyword group gets Mock or Exclaim.
            if (lower.Contains("惨") || lower.Contains("完") || lower.Contains("gg") || lower.Contains("寄"))
                return Rand.Element("Mock", "Exclaim");
            // This keyword group gets Tease or Exclaim.
            if (lower.Contains("笑") || lower.Contains("哈哈") || lower.Contains("lol") || lower.Contains("233"))
                return Rand.Element("Tease", "Exclaim");
            // Default neutral reaction
            return Rand.Element("Praise", "Mock", "Tease", "Exclaim");
        }

        /// <summary>
        /// Draw an inline sales section between header and message area.
        /// Shows current sales items + settings button.
        /// Returns the height consumed (0 if no items).
        /// </summary>
        private float DrawSalesSection(Rect inRect, float bgAlpha, float startY)
        {
            // Returns 0 when there is no manager or no items, matching the caller's own check.
            var salesMgr = LivestreamSalesManager.Instance;
            if (salesMgr == null || salesMgr.salesItems.Count == 0)
                return 0f;

            // At most 3 items are listed, however many exist.
            int maxRows = Mathf.Min(salesMgr.salesItems.Count, 3);
            float rowHeight = 18f;
            // The height is a 20 px header plus 18 px per shown row. Two items give 56, and five
            // items give 74 because only 3 rows are shown.
            float totalH = 20f + maxRows * rowHeight; // header + rows

            Rect sectionRect = new Rect(inRect.x, startY, inRect.width - 8, totalH);
            Widgets.DrawBoxSolid(sectionRect, new Color(0.08f, 0.08f, 0.12f, 0.7f * bgAlpha));

            // Section header
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = new Color(1f, 0.85f, 0.3f, bgAlpha);
            float headerIconSize = 14f;
            GUI.DrawTexture(new Rect(sectionRect.x + 4f, sectionRect.y + 1f, headerIconSize, headerIconSize), LanviTroIcons.SellCart);
            Widgets.Label(new Rect(sectionRect.x + 4f + headerIconSize + 2f, sectionRect.y, sectionRect.width - 8f - headerIconSize - 2f, 16f), "LanviTro_SalesSection".Translate());

            // Items
            GUI.color = new Color(0.9f, 0.9f, 0.9f, bgAlpha);
            for (int i = 0; i < maxRows; i++)
            {
                SalesItem item = salesMgr.salesItems[i];
                // Rows start 18 px below the section top and step by 18 px.
                float rowY = sectionRect.y + 18f + i * rowHeight;

                // Icon
                var def = item.thingDef;
                // The icon is skipped when the def or its icon is missing, and the text column
                // stays at x + 24 either way.
                if (def?.uiIcon != null)
                {
                    Rect iconRect = new Rect(sectionRect.x + 6f, rowY, 16f, 16f);
                    GUI.DrawTexture(iconRect, def.uiIcon);
                }

                // Info
                string priceStr = item.pricePerUnit == 0 ? "LanviTro_Free".Translate() : $"¥{item.pricePerUnit}";
                // A price of 0 shows the translated free text. A remaining stock of 2 or less is
                // wrapped in red rich-text tags.
                string remainStr = item.Remaining <= 2 ? $"<color=red>x{item.Remaining}</color>" : $"x{item.Remaining}";
                // A missing def shows "???" as the label.
                string info = $"  {def?.label ?? "???"} {remainStr} - {priceStr}";
                GUI.color = new Color(0.85f, 0.85f, 0.85f, bgAlpha);
                Widgets.Label(new Rect(sectionRect.x + 24f, rowY, sectionRect.width - 60f, 16f), info);
            }

            // Settings button (top-right of section)
            if (Widgets.ButtonText(new Rect(sectionRect.xMax - 40f, sectionRect.y + 2f, 36f, 16f), "⋯"))
            {
                // The "⋯" button opens the same Window_SalesManager as the cart button.
                Find.WindowStack.Add(new Window_SalesManager());
            }

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;

            return totalH;
        }

        /// <summary>
        /// Draws the title plus four buttons laid out right to left from the header's right edge,
        /// and puts the caller's GUI color back at the end.
        /// </summary>
        private void DrawHeader(Rect rect)
        {
            Color oldColor = GUI.color;

            // Background
            Widgets.DrawBoxSolid(rect, new Color(0.1f, 0.1f, 0.15f, 0.6f));

            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = Color.white;

            // Stream Title (clickable to edit)
            string title = StreamTitleManager.GetDisplayTitle();
            // Titles longer than 20 characters are cut to 20 plus "...". A 25-character title
            // shows as its first 20 characters followed by "...".
            if (title.Length > 20) title = title.Substring(0, 20) + "...";
            // 104 px is held back on the right for the buttons. They use 82 px, since the font
            // button ends up at xMax − 82.
            Rect titleRect = new Rect(rect.x + 4f, rect.y, rect.width - 104f, rect.height);
            Widgets.Label(titleRect, title);
            // An invisible button over the title makes the whole label open Window_EditTitle.
            if (Widgets.ButtonInvisible(titleRect))
            {
                Find.WindowStack.Add(new Window_EditTitle());
            }
            TooltipHandler.TipRegion(titleRect, "点击编辑直播标题");

            // Minimize button (right side) first, then settings to its left
            float btnSize = 20f;
            float btnGap = 2f;
            // Each button moves btnX left by its width: minimize at −20, settings at −40, vote at
            // −60, and the font button at −82 after its 2 px gap.
            float btnX = rect.xMax;

            // Minimize button (-)
            btnX -= btnSize;
            Rect minBtnRect = new Rect(btnX, rect.y + 2f, btnSize, btnSize);
            if (Widgets.ButtonText(minBtnRect, "—"))
            {
                ToggleMinimize();
            }
            TooltipHandler.TipRegion(minBtnRect, "缩小");

            // Settings gear icon button
            btnX -= btnSize;
            Rect settingsBtn = new Rect(btnX, rect.y + 2f, 20f, 20f);
            GUI.color = new Color(0.6f, 0.6f, 0.65f);
            if (Widgets.ButtonImage(settingsBtn, LanviTroIcons.Settings))
            {
                LanviTroMod.Instance?.ToggleSettingsWindow();
            }
            GUI.color = Color.white;
            TooltipHandler.TipRegion(settingsBtn, "MOD设置");

            // Chat vote button (left of settings)
            btnX -= btnSize;
            Rect voteBtn = new Rect(btnX, rect.y + 2f, 18f, 18f);
            // The vote icon is blue while a vote runs. Clicking it then does nothing, so only one
            // vote can be started at a time.
            GUI.color = ChatVoteSystem.Instance.IsVoteActive ? new Color(0.3f, 0.8f, 1f) : new Color(0.5f, 0.5f, 0.5f);
            if (Widgets.ButtonImage(voteBtn, LanviTroIcons.ChatBubble) && !ChatVoteSystem.Instance.IsVoteActive)
            {
                Find.WindowStack.Add(new Window_VotePicker());
            }
            GUI.color = Color.white;
            TooltipHandler.TipRegion(voteBtn, ChatVoteSystem.Instance.IsVoteActive ? "投票进行中" : "发起投票");

            // Font size toggle (A- / A / A+)
            btnX -= btnGap + 20f;
            Rect fontBtn = new Rect(btnX, rect.y + 2f, 20f, 20f);
            // ChatFontSize 0, 1 and 2 show as A-, A and A+.
            string label = LanviTroSettings.ChatFontSize == 1 ? "A" : (LanviTroSettings.ChatFontSize == 2 ? "A+" : "A-");
            if (Widgets.ButtonText(fontBtn, label))
            {
                // Each click cycles 0→1→2→0 and writes the settings at once so the choice
                // persists.
                LanviTroSettings.ChatFontSize = (LanviTroSettings.ChatFontSize + 1) % 3;
                LanviTroMod.Instance?.WriteSettings();
            }
            TooltipHandler.TipRegion(fontBtn, "调整字体大小");

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = oldColor;
        }

        private void DrawMinimized(Rect inRect)
        {
            float bgAlpha = LanviTroSettings.WindowOpacity / 100f;
            // A 28 px header plus a 24 px preview row makes 52 px, inside the fixed 56 px
            // collapsed height.
            float headerH = 28f;
            float statusBarH = 24f;

            // Header bar (restore + still present buttons)
            Rect headerRect = new Rect(inRect.x, inRect.y, inRect.width, headerH);
            Widgets.DrawBoxSolid(headerRect, new Color(0.1f, 0.1f, 0.15f, 0.7f));
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = Color.white;
            string shortTitle = StreamTitleManager.GetDisplayTitle();
            // Titles longer than 10 characters are cut to 10 plus "..".
            if (shortTitle.Length > 10) shortTitle = shortTitle.Substring(0, 10) + "..";
            // The title leaves 150 px on the right for the buttons. They use 92 px: restore at 20
            // and four 16 px icons stepping 18 px each.
            Widgets.Label(new Rect(headerRect.x + 4f, headerRect.y + 2f, headerRect.width - 150f, headerH), shortTitle);

            float smallBtn = 16f;
            float btnX = headerRect.xMax;

            // Restore button ("+")
            btnX -= 20f;
            // Restore calls ToggleMinimize, which brings back the rect saved when the window
            // collapsed.
            Rect restoreBtn = new Rect(btnX, headerRect.y + 4f, 20f, 20f);
            GUI.color = new Color(0.5f, 0.8f, 1f);
            if (Widgets.ButtonText(restoreBtn, "+"))
            {
                ToggleMinimize();
            }
            GUI.color = Color.white;
            TooltipHandler.TipRegion(restoreBtn, "放大");

            // Settings, vote, cart and lottery follow leftward, each 18 px further left. They are
            // 16 px icons placed 5 px down in the header.
            btnX -= smallBtn + 2f;
            Rect minSettingsBtn = new Rect(btnX, headerRect.y + 5f, smallBtn, smallBtn);
            GUI.color = new Color(0.6f, 0.6f, 0.65f);
            if (Widgets.ButtonImage(minSettingsBtn, LanviTroIcons.Settings))
            {
                LanviTroMod.Instance?.ToggleSettingsWindow();
            }
            GUI.color = Color.white;
            TooltipHandler.TipRegion(minSettingsBtn, "MOD设置");

            // Vote button in minimized mode
            btnX -= smallBtn + 2f;
            Rect minVoteBtn = new Rect(btnX, headerRect.y + 5f, smallBtn, smallBtn);
            GUI.color = ChatVoteSystem.Instance.IsVoteActive ? new Color(0.3f, 0.8f, 1f) : new Color(0.5f, 0.5f, 0.5f);
            // As in the full header, the vote picker opens only when no vote is active.
            if (Widgets.ButtonImage(minVoteBtn, LanviTroIcons.ChatBubble) && !ChatVoteSystem.Instance.IsVoteActive)
            {
                Find.WindowStack.Add(new Window_VotePicker());
            }
            GUI.color = Color.white;
            TooltipHandler.TipRegion(minVoteBtn, ChatVoteSystem.Instance.IsVoteActive ? "投票进行中" : "发起投票");

            // Cart button (header icon)
            btnX -= smallBtn + 2f;
            Rect minCartBtn = new Rect(btnX, headerRect.y + 5f, smallBtn, smallBtn);
            GUI.color = new Color(1f, 0.85f, 0.2f);
            if (Widgets.ButtonImage(minCartBtn, LanviTroIcons.SellCart))
            {
                Find.WindowStack.Add(new Window_SalesManager());
            }
            GUI.color = Color.white;
            TooltipHandler.TipRegion(minCartBtn, "带货管理");

            // Lottery button (header icon)
            btnX -= smallBtn + 2f;
            Rect minGiftBtn = new Rect(btnX, headerRect.y + 5f, smallBtn, smallBtn);
            GUI.color = new Color(1f, 0.4f, 0.7f);
            if (Widgets.ButtonImage(minGiftBtn, LanviTroIcons.GiftBox))
            {
                Find.WindowStack.Add(new Window_Lottery());
            }
            GUI.color = Color.white;
            TooltipHandler.TipRegion(minGiftBtn, "弹幕抽奖");

            // Status bar (latest chat message)
            Rect statusRect = new Rect(inRect.x, headerRect.yMax, inRect.width, statusBarH);
            Widgets.DrawBoxSolid(statusRect, new Color(0.05f, 0.05f, 0.1f, 0.5f * bgAlpha));

            // The instance is known to be non-null here, since DoWindowContents returned earlier
            // otherwise. Only the last message in the list is previewed.
            var messages = LiveChatGameComponent.Instance.messages;
            if (messages != null && messages.Count > 0)
            {
                var latest = messages[messages.Count - 1];
                Text.Font = GameFont.Tiny;
                Text.Anchor = TextAnchor.MiddleLeft;
                GUI.color = new Color(1f, 1f, 1f, 0.85f * bgAlpha);
                string preview = latest.username + ": " + latest.text;
                // The "username: text" preview is cut to 30 characters plus "..".
                if (preview.Length > 30) preview = preview.Substring(0, 30) + "..";
                Widgets.Label(new Rect(statusRect.x + 4f, statusRect.y + 2f, statusRect.width - 8f, statusBarH - 4f), preview);
            }
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Runs each frame beside the GUI drawing. It enforces the size rules, handles clicks that
        /// unfocus the input, and saves the rect.
        /// </summary>
        public override void WindowUpdate()
        {
            base.WindowUpdate();

            // Constrain window size
            if (isMinimized)
            {
                // The collapsed size is forced every update, which undoes any resize of the bar.
                windowRect.width = 360f;
                windowRect.height = 56f;
            }
            else
            {
                // An expanded window is at least 200 px wide, with no upper width limit, and
                // between 150 and 900 px high.
                windowRect.width = Mathf.Max(windowRect.width, MinWidth);
                windowRect.height = Mathf.Clamp(windowRect.height, MinHeight, MaxHeight);
            }

            // Click outside input field to deactivate typing
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(2))
            {
                // Left and middle clicks are checked only once an input rect has been cached;
                // right-clicks are ignored.
                if (inputRectCached)
                {
                    // The mouse in interface units with the top-left origin that windowRect uses
                    // (Input.mousePosition is in pixels from the bottom-left).
                    Vector2 mousePos = UI.MousePositionOnUIInverted;
                    // Click outside the window always unfocuses
                    if (!windowRect.Contains(mousePos))
                    {
                        // Any click outside the window clears the flag. DrawPlayerInput then drops
                        // the field's focus on its next call.
                        inputFieldFocused = false;
                    }
                    else
                    {
                        // Convert mouse to window content coordinates
                        float titleBarHeight = 18f;
                        // The mouse is shifted by the window origin plus a fixed 18 px on both
                        // axes to reach the content coordinates of the cached rect. With the
                        // window at (1080, 216), a click at (1110, 600) maps to (12, 366).
                        Vector2 windowLocal = new Vector2(mousePos.x - windowRect.x - titleBarHeight, mousePos.y - windowRect.y - titleBarHeight);
                        // If not inside input rect, defocus
                        if (!inputRectCachedValue.Contains(windowLocal))
                        {
                            inputFieldFocused = false;
                        }
                    }
                }
            }

            // Auto-save position + size to settings on every window update
            LanviTroSettings.ChatWindowX = windowRect.x;
            // Position is saved on every update, even while collapsed. Size is saved only when
            // expanded, so the 360×56 bar size is never stored as the window size.
            LanviTroSettings.ChatWindowY = windowRect.y;
            if (!isMinimized)
            {
                LanviTroSettings.ChatWindowW = windowRect.width;
                LanviTroSettings.ChatWindowH = windowRect.height;
            }
        }
    }
}
