/*
 * Draws the overlay's chat log as IMGUI labels, with the newest message at the bottom and older
 * ones stacked upward until the area is full. DrawMessages measures each message and picks one of
 * five draw routines: player, on-call, tip, event or plain. Each routine paints a background, a
 * coloured prefix and the body. Plain and tip bodies go through DrawHighlightedText, which splits
 * the text into runs that mark colonist names and fixed keywords. Heights, runs and colonist names
 * are cached with Time.frameCount stamps, kept on each ChatMessage or in static fields shared by
 * all calls.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace LanviTro
{
    /// <summary>
    /// 聊天消息渲染器 — ChatMessageType 颜色、关键词高亮、从下往上填充
    /// </summary>
    public static class ChatRenderer
    {
        /// <summary>
        /// Decides how a TextSegment is coloured: None uses the plain body colour, while PawnName
        /// and Keyword use the two highlight colours.
        /// </summary>
        public enum SegmentType { None, PawnName, Keyword }
        /// <summary>
        /// One run of message text produced by ParseSegments; its segmentType says whether the
        /// run is plain, a colonist name or a keyword.
        /// </summary>
        public class TextSegment { public string text; public SegmentType segmentType; }

        // 消息类型颜色（非tip类）
        private static readonly Color ColorPraise = new Color(0.4f, 0.9f, 0.4f);
        private static readonly Color ColorMock = new Color(1.0f, 0.4f, 0.3f);
        private static readonly Color ColorTease = new Color(0.7f, 0.4f, 0.9f);
        private static readonly Color ColorExclaim = new Color(1.0f, 0.85f, 0.2f);
        private static readonly Color ColorSpam = new Color(0.6f, 0.6f, 0.6f);
        private static readonly Color ColorGreeting = new Color(0.4f, 0.7f, 1.0f);
        private static readonly Color ColorDefault = new Color(0.8f, 0.8f, 0.8f);
        private static readonly Color ColorEvent = new Color(1.0f, 0.75f, 0.2f);
        /// <summary>
        /// Event rows use ColorEvent for the name prefix and BgEvent behind the line, with
        /// BgEvent's alpha scaled again by the message's fade.
        /// </summary>
        private static readonly Color BgEvent = new Color(0.3f, 0.2f, 0.05f, 0.35f);

        // Tip 背景色
        private static readonly Color BgTipSmall = new Color(0.60f, 0.50f, 0.10f, 0.25f);
        /// <summary>
        /// Tip backgrounds grow more opaque with tier, from 0.25 alpha for Small to 0.50 for
        /// SuperRocket, and DrawTipMessage multiplies that alpha by the message's fade.
        /// </summary>
        private static readonly Color BgTipMedium = new Color(0.70f, 0.55f, 0.10f, 0.35f);
        private static readonly Color BgTipLarge = new Color(0.80f, 0.60f, 0.10f, 0.45f);
        private static readonly Color BgTipCarnival = new Color(0.60f, 0.20f, 0.80f, 0.45f);
        private static readonly Color BgTipSuperRocket = new Color(0.90f, 0.15f, 0.10f, 0.50f);

        // 玩家消息
        private static readonly Color PlayerNameColor = new Color(1.0f, 0.85f, 0.30f);

        // 名字/关键词颜色
        private static readonly Color HighlightPawnName = new Color(0.4f, 1.0f, 0.9f);
        private static readonly Color HighlightKeyword = new Color(1.0f, 0.7f, 0.3f);

        // 连麦消息
        private static readonly Color BgOnCall = new Color(0.2f, 0.6f, 1.0f, 0.35f);
        /// <summary>
        /// Border strips on on-call rows take this hue but use the fade alpha alone, not the 0.8
        /// set here.
        /// </summary>
        private static readonly Color OnCallBorderColor = new Color(0.4f, 0.8f, 1.0f, 0.8f);

        /// <summary>
        /// ParseSegments matches these case-sensitively with ordinal comparison; when two keywords
        /// start at the same index the longer one wins, so "6666" beats "666" whatever the list
        /// order.
        /// </summary>
        private static readonly List<string> HighlightKeywords = new List<string> { "6666", "GG", "RIP", "LOL", "OMG", "MVP", "666" };

        /// <summary>
        /// Short names of spawned free colonists on the current map, rebuilt by GetPawnNames at
        /// most once per frame; pawnNameCacheFrame is the frame they were gathered in and is -1
        /// before the first call.
        /// </summary>
        private static List<string> cachedPawnNames;
        private static int pawnNameCacheFrame = -1;

        /// <summary>
        /// 获取当前聊天字体配置
        /// </summary>
        private static GameFont GetChatFont()
        {
            // ChatFontSize 1 maps to Small and 2 to Medium; any other value, including 0 or
            // out-of-range numbers, falls back to Tiny, and GetLineHeight must keep the same
            // mapping.
            switch (LanviTroSettings.ChatFontSize)
            {
                case 1: return GameFont.Small;
                case 2: return GameFont.Medium;
                default: return GameFont.Tiny;
            }
        }

        /// <summary>
        /// 获取当前字体行高
        /// </summary>
        private static float GetLineHeight()
        {
            // Minimum row height for each font, matching GetChatFont case for case: Tiny 22, Small
            // 26, Medium 32 pixels.
            switch (LanviTroSettings.ChatFontSize)
            {
                case 1: return 26f;
                case 2: return 32f;
                default: return 22f;
            }
        }

        /// <summary>
        /// 绘制聊天消息列表（从下往上填充）
        /// </summary>
        public static void DrawMessages(Rect rect, List<ChatMessage> messages, float bgAlpha)
        {
            // A null or empty list draws nothing and leaves the Text settings untouched.
            if (messages == null || messages.Count == 0) return;

            GameFont font = GetChatFont();
            float lineHeight = GetLineHeight();
            float padding = 4f;
            // y is the running bottom edge: each message first subtracts its height and is then
            // drawn at the new y, so rows stack upward from the newest.
            float y = rect.yMax - padding; // 从底部开始
            // Frame stamp shared with the per-message caches; a stored height is reused only when
            // it was stored with this same frame count.
            int frame = Time.frameCount;

            Text.Font = font;
            Text.Anchor = TextAnchor.UpperLeft;
            // Word wrap is forced on so that CalcHeight and the labels wrap long bodies; the
            // caller's wrap setting is put back at the end, but font and anchor are reset to Small
            // and UpperLeft rather than restored.
            bool savedWordWrap = Text.WordWrap;
            Text.WordWrap = true;

            // Walks from the last element, so the list is read as ordered oldest first.
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                var msg = messages[i];
                // Special rows get a taller minimum: player +2, on-call +4, and tips of tier Large
                // or higher in enum order +4; with ChatFontSize 1 a player row is at least 28
                // pixels.
                float minLineH = lineHeight;
                if (msg.isPlayer) minLineH = lineHeight + 2f;
                else if (msg.isOnCall) minLineH = lineHeight + 4f;
                else if (msg.messageType == ChatMessageType.Tip && msg.tipTier >= TipTierType.Large) minLineH = lineHeight + 4f;

                // Body width is measured against the prefix that the row's draw routine puts before
                // it, and event rows in the Small font that DrawEventMessage draws them in.
                bool isTip = !msg.isPlayer && !msg.isOnCall && msg.messageType == ChatMessageType.Tip;
                bool isEvent = !msg.isPlayer && !msg.isOnCall && !isTip && (msg.category == "Event" || msg.category == "System" || msg.username == "系统");
                if (isEvent)
                    Text.Font = GameFont.Small;
                float prefixW = Text.CalcSize((msg.isPlayer ? "▸ " : msg.isOnCall ? "[MIC] " : isTip ? GetTipIcon(msg.tipTier) : msg.isAI ? "✦ " : "") + msg.username + ": ").x + (isTip ? 2f : 0f);
                float textWidth = rect.width - padding * 2 - prefixW;
                float lineH;
                // A height measured earlier in this same frame is reused; otherwise it is measured
                // and stored on the message together with the frame stamp.
                if (msg.cacheFrame == frame)
                {
                    lineH = msg.cachedLineH;
                }
                else
                {
                    float calcHeight = Text.CalcHeight(msg.text, textWidth);
                    // Adds 2 pixels of slack to the measured text and never goes below the
                    // minimum: with lineHeight 26, a one-line body of 18 gives max(26, 20) = 26
                    // and a wrapped body of 40 gives 42.
                    lineH = Mathf.Max(minLineH, calcHeight + 2f);
                    msg.cachedLineH = lineH;
                    msg.cachedTextHeight = calcHeight;
                    msg.cacheFrame = frame;
                    // Runs are parsed again for this frame, so new or renamed colonists are highlighted.
                    msg.cachedSegments = null;
                }
                Text.Font = font;
                y -= lineH;

                // Once a row's top would pass the top of the area, this message and every older
                // one are skipped, so how many rows show depends on their heights.
                if (y < rect.y) break; // 超出显示区域，停止绘制

                float alpha = msg.Alpha * bgAlpha;
                // Faded rows still use up their height, so a fully faded message leaves a blank
                // gap instead of letting older ones slide down.
                if (alpha <= 0.01f) continue;

                Color savedColor = GUI.color;

                // The order of checks sets priority: player wins over on-call, on-call over tip,
                // tip over event, and only the rest use category colours.
                if (msg.isPlayer)
                {
                    DrawPlayerMessage(msg, rect, y, lineH, alpha, padding, font, textWidth);
                }
                else if (msg.isOnCall)
                {
                    // 连麦消息渲染
                    DrawOnCallMessage(msg, rect, y, lineH, alpha, padding, font, textWidth);
                }
                else if (msg.messageType == ChatMessageType.Tip)
                {
                    DrawTipMessage(msg, rect, y, lineH, alpha, padding, font, textWidth);
                }
                else if (isEvent)
                {
                    // Event routing needs category "Event" or "System", or the username "系统",
                    // matched by exact string equality.
                    DrawEventMessage(msg, rect, y, lineH, alpha, padding, font, textWidth);
                }
                else
                {
                    DrawNormalMessage(msg, rect, y, lineH, alpha, padding, font, textWidth);
                }

                // Each draw routine changes GUI.color, and restoring it after every row keeps one
                // message's tint from leaking into the next.
                GUI.color = savedColor;
            }

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            Text.WordWrap = savedWordWrap;
        }

        /// <summary>
        /// Draws the prefix in the category colour at the row's fade, then draws the body from the
        /// end of the prefix through DrawHighlightedText, whose plain runs are white.
        /// </summary>
        private static void DrawNormalMessage(ChatMessage msg, Rect rect, float y, float lineH, float alpha, float padding, GameFont font, float textWidth)
        {
            Text.Font = font;
            Color color = GetCategoryColorForMessage(msg);
            GUI.color = new Color(color.r, color.g, color.b, alpha);

            string prefix = (msg.isAI ? "✦ " : "") + msg.username + ": ";
            Vector2 prefixSize = Text.CalcSize(prefix);
            Widgets.Label(new Rect(rect.x + padding, y, prefixSize.x, lineH), prefix);

            float textX = rect.x + padding + prefixSize.x;
            float textW = rect.width - padding * 2 - prefixSize.x;

            DrawHighlightedText(msg.text, textX, y, textW, lineH, alpha, msg);
        }

        private static void DrawEventMessage(ChatMessage msg, Rect rect, float y, float lineH, float alpha, float padding, GameFont font, float textWidth)
        {
            // The background box reaches 1 pixel above and below the row and sits 2 pixels inside
            // the area on each side.
            Text.Font = font;
            // 事件背景
            Widgets.DrawBoxSolid(new Rect(rect.x + 2f, y - 1f, rect.width - 4f, lineH + 2f),
                new Color(BgEvent.r, BgEvent.g, BgEvent.b, BgEvent.a * alpha));

            GUI.color = new Color(ColorEvent.r, ColorEvent.g, ColorEvent.b, alpha);
            // Prefix and body use GameFont.Small whatever the chat font setting; the chat font is
            // set back at the end.
            Text.Font = GameFont.Small;

            string prefix = (msg.isAI ? "✦ " : "") + msg.username + ": ";
            Vector2 prefixSize = Text.CalcSize(prefix);
            Widgets.Label(new Rect(rect.x + padding, y, prefixSize.x, lineH), prefix);

            float textX = rect.x + padding + prefixSize.x;
            float textW = rect.width - padding * 2 - prefixSize.x;

            // The body is a plain label in pale gold, with no name or keyword highlighting.
            GUI.color = new Color(1f, 0.9f, 0.6f, alpha);
            Text.Anchor = TextAnchor.UpperLeft;
            Widgets.Label(new Rect(textX, y, textW, lineH), msg.text);

            Text.Font = font;
        }

        /// <summary>
        /// Player rows use a dark gold box, a "▸ " marker instead of the AI marker, and a plain
        /// label body without highlighting.
        /// </summary>
        private static void DrawPlayerMessage(ChatMessage msg, Rect rect, float y, float lineH, float alpha, float padding, GameFont font, float textWidth)
        {
            Text.Font = font;

            // 玩家消息金色背景
            Widgets.DrawBoxSolid(new Rect(rect.x + 2f, y - 1f, rect.width - 4f, lineH + 2f),
                new Color(0.15f, 0.12f, 0.05f, 0.4f * alpha));

            GUI.color = new Color(PlayerNameColor.r, PlayerNameColor.g, PlayerNameColor.b, alpha);
            string prefix = "▸ " + msg.username + ": ";
            Vector2 prefixSize = Text.CalcSize(prefix);
            Widgets.Label(new Rect(rect.x + padding, y, prefixSize.x, lineH), prefix);

            float textX = rect.x + padding + prefixSize.x;
            float textW = rect.width - padding * 2 - prefixSize.x;

            GUI.color = new Color(1f, 0.95f, 0.8f, alpha);
            Widgets.Label(new Rect(textX, y, textW, lineH), msg.text);
        }

        private static void DrawOnCallMessage(ChatMessage msg, Rect rect, float y, float lineH, float alpha, float padding, GameFont font, float textWidth)
        {
            Text.Font = font;

            // 连麦消息蓝色背景 + 麦克风标记 + 发光边框
            Widgets.DrawBoxSolid(new Rect(rect.x + 1f, y - 2f, rect.width - 2f, lineH + 4f),
                new Color(BgOnCall.r, BgOnCall.g, BgOnCall.b, BgOnCall.a * alpha));

            // 发光边框效果 (上下两条亮蓝色线)
            Rect bgRect = new Rect(rect.x + 1f, y - 2f, rect.width - 2f, lineH + 4f);
            // Two 2-pixel strips along the top and bottom of the background form the border; the
            // background spans from 2 pixels above the row to 2 below it.
            Widgets.DrawBoxSolid(new Rect(bgRect.x, bgRect.y, bgRect.width, 2f),
                new Color(OnCallBorderColor.r, OnCallBorderColor.g, OnCallBorderColor.b, alpha));
            Widgets.DrawBoxSolid(new Rect(bgRect.x, bgRect.yMax - 2f, bgRect.width, 2f),
                new Color(OnCallBorderColor.r, OnCallBorderColor.g, OnCallBorderColor.b, alpha));

            // "麦克风" 图标标记
            GUI.color = new Color(0.4f, 0.8f, 1.0f, alpha);
            string micIcon = "[MIC] ";
            Vector2 micSize = Text.CalcSize(micIcon);
            Widgets.Label(new Rect(rect.x + padding, y, micSize.x, lineH), micIcon);

            // 用户名
            GUI.color = new Color(0.6f, 0.9f, 1.0f, alpha);
            string prefix = msg.username + ": ";
            Vector2 prefixSize = Text.CalcSize(prefix);
            Widgets.Label(new Rect(rect.x + padding + micSize.x, y, prefixSize.x, lineH), prefix);

            // The body starts after both the "[MIC] " label and the name, so its width loses both
            // measured widths.
            float textX = rect.x + padding + micSize.x + prefixSize.x;
            float textW = rect.width - padding * 2 - micSize.x - prefixSize.x;

            // 消息文本
            GUI.color = new Color(1f, 1f, 1f, alpha);
            Widgets.Label(new Rect(textX, y, textW, lineH), msg.text);
        }

        /// <summary>
        /// Tip rows take the background, icon text, icon colour and name colour from four per-tier
        /// lookups; an unknown tier falls back to the Small background and icon and to white for
        /// both colours.
        /// </summary>
        private static void DrawTipMessage(ChatMessage msg, Rect rect, float y, float lineH, float alpha, float padding, GameFont font, float textWidth)
        {
            Text.Font = font;

            // Tip 背景色
            Color bgColor = GetTipBgColor(msg.tipTier);
            Widgets.DrawBoxSolid(new Rect(rect.x + 2f, y - 1f, rect.width - 4f, lineH + 2f),
                new Color(bgColor.r, bgColor.g, bgColor.b, bgColor.a * alpha));

            // Tip 图标
            string iconStr = GetTipIcon(msg.tipTier);
            Color iconColor = GetTipIconColor(msg.tipTier);
            GUI.color = new Color(iconColor.r, iconColor.g, iconColor.b, alpha);
            Vector2 iconSize = Text.CalcSize(iconStr);
            // The icon label gets 2 extra pixels, and the same 2 are added to every later x
            // offset, so the name and body start after that gap.
            Widgets.Label(new Rect(rect.x + padding, y, iconSize.x + 2f, lineH), iconStr);

            // 用户名带颜色
            Color nameColor = GetTipNameColor(msg.tipTier);
            GUI.color = new Color(nameColor.r, nameColor.g, nameColor.b, alpha);
            string prefix = msg.username + ": ";
            Vector2 prefixSize = Text.CalcSize(prefix);
            Widgets.Label(new Rect(rect.x + padding + iconSize.x + 2f, y, prefixSize.x, lineH), prefix);

            float textX = rect.x + padding + iconSize.x + 2f + prefixSize.x;
            float textW = rect.width - padding * 2 - iconSize.x - 2f - prefixSize.x;

            // This white is replaced run by run inside DrawHighlightedText.
            GUI.color = new Color(1f, 1f, 1f, alpha);
            DrawHighlightedText(msg.text, textX, y, textW, lineH, alpha, msg);
        }

        /// <summary>
        /// Draws the body as one line of coloured runs placed side by side, each measured with
        /// CalcSize in the current font; a body too long for one line is a plain wrapped label.
        /// </summary>
        private static void DrawHighlightedText(string text, float x, float y, float width, float lineH, float alpha, ChatMessage msg)
        {
            // A body wider than one line is drawn as one wrapped label, as its row height was
            // measured, so no text after the edge is lost; it then has no highlighting and is
            // not split into runs.
            if (Text.CalcSize(text).x > width)
            {
                GUI.color = new Color(1, 1, 1, alpha);
                Widgets.Label(new Rect(x, y, width, lineH), text);
                return;
            }
            int frame = Time.frameCount;
            var segments = msg.cachedSegments;
            // Runs are parsed again when the message has none yet (DrawMessages drops them each
            // frame it measures the row), or when its cacheFrame, the stamp DrawMessages sets
            // while measuring height, is from another frame.
            if (segments == null || msg.cacheFrame != frame)
            {
                var pawnNames = GetPawnNames();
                segments = ParseSegments(text, pawnNames);
                msg.cachedSegments = segments;
            }
            float curX = x;
            Color defaultColor = new Color(1, 1, 1, alpha);

            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                // Runs that start at or beyond the right edge are dropped, and a run that crosses
                // the edge gets a label clipped to the space left.
                if (curX >= x + width) break;

                Color color;
                if (seg.segmentType == SegmentType.PawnName)
                    color = new Color(HighlightPawnName.r, HighlightPawnName.g, HighlightPawnName.b, alpha);
                else if (seg.segmentType == SegmentType.Keyword)
                    color = new Color(HighlightKeyword.r, HighlightKeyword.g, HighlightKeyword.b, alpha);
                else
                    color = defaultColor;

                GUI.color = color;
                Vector2 segSize = Text.CalcSize(seg.text);
                float drawW = Mathf.Min(segSize.x, x + width - curX);
                Widgets.Label(new Rect(curX, y, drawW, lineH), seg.text);
                // Advances by the full measured width, not the clipped one, so the next run lands
                // past the edge and ends the loop; with x=10, width=100 and runs 60 and 70 wide,
                // it draws 60 then 40 and skips a third run.
                curX += segSize.x;
            }

            // Leaves GUI.color at white with the fade; DrawMessages then restores the saved
            // colour.
            GUI.color = defaultColor;
        }

        /// <summary>
        /// Gathers names once per frame and gives every caller the same list instance; with no
        /// current map the list is empty.
        /// </summary>
        private static List<string> GetPawnNames()
        {
            if (cachedPawnNames != null && Time.frameCount == pawnNameCacheFrame)
                return cachedPawnNames;

            cachedPawnNames = new List<string>();
            pawnNameCacheFrame = Time.frameCount;

            Map map = Find.CurrentMap;
            if (map != null)
            {
                foreach (Pawn pawn in map.mapPawns.FreeColonistsSpawned)
                {
                    string name = pawn.Name?.ToStringShort;
                    // Null names and names shorter than two characters are left out, which also
                    // keeps every match long enough that ParseSegments always moves forward.
                    if (!string.IsNullOrEmpty(name) && name.Length >= 2)
                        cachedPawnNames.Add(name);
                }
            }
            return cachedPawnNames;
        }

        /// <summary>
        /// Splits text left to right into plain runs and matches; at each step it takes the
        /// earliest match among colonist names and keywords, preferring the longer one when several
        /// start at the same index.
        /// </summary>
        private static List<TextSegment> ParseSegments(string text, List<string> pawnNames)
        {
            var result = new List<TextSegment>();
            if (string.IsNullOrEmpty(text))
            {
                // Empty or null text still yields one empty plain segment, so callers never get an
                // empty list.
                result.Add(new TextSegment { text = "", segmentType = SegmentType.None });
                return result;
            }

            int pos = 0;
            while (pos < text.Length)
            {
                int bestPos = -1;
                int bestLen = 0;
                SegmentType bestType = SegmentType.None;

                foreach (string name in pawnNames)
                {
                    int idx = text.IndexOf(name, pos, System.StringComparison.Ordinal);
                    if (idx >= 0 && (bestPos < 0 || idx < bestPos || (idx == bestPos && name.Length > bestLen)))
                    {
                        // Finding an earlier start discards the length of the previous best, so
                        // only matches at the new position compete on length.
                        if (idx < bestPos || bestPos < 0) bestLen = 0;
                        bestPos = idx;
                        if (name.Length > bestLen) bestLen = name.Length;
                        bestType = SegmentType.PawnName;
                    }
                }

                // Keywords are checked after names, so at a shared start a keyword replaces a name
                // only if it is strictly longer; a name of equal length keeps the PawnName type.
                foreach (string kw in HighlightKeywords)
                {
                    int idx = text.IndexOf(kw, pos, System.StringComparison.Ordinal);
                    if (idx >= 0 && (bestPos < 0 || idx < bestPos || (idx == bestPos && kw.Length > bestLen)))
                    {
                        if (idx < bestPos || bestPos < 0) bestLen = 0;
                        bestPos = idx;
                        if (kw.Length > bestLen) bestLen = kw.Length;
                        bestType = SegmentType.Keyword;
                    }
                }

                if (bestPos < 0)
                {
                    result.Add(new TextSegment { text = text.Substring(pos), segmentType = SegmentType.None });
                    break;
                }

                if (bestPos > pos)
                    result.Add(new TextSegment { text = text.Substring(pos, bestPos - pos), segmentType = SegmentType.None });

                // Example: "GG RIP" gives GG, a plain space and RIP as keywords; "66666" gives
                // 6666 as a keyword and a plain 6.
                result.Add(new TextSegment { text = text.Substring(bestPos, bestLen), segmentType = bestType });
                // The next search starts right after the match, so matches never overlap.
                pos = bestPos + bestLen;
            }

            return result;
        }

        private static Color GetCategoryColorForMessage(ChatMessage msg)
        {
            // Categories map to colours by exact, case-sensitive name; a null, empty or other
            // category, including Event and System, gets the default grey.
            if (!string.IsNullOrEmpty(msg.category))
            {
                switch (msg.category)
                {
                    case "Praise": return ColorPraise;
                    case "Mock": return ColorMock;
                    case "Tease": return ColorTease;
                    case "Exclaim": return ColorExclaim;
                    case "Spam": return ColorSpam;
                    case "Greeting": return ColorGreeting;
                }
            }
            return ColorDefault;
        }

        /// <summary>
        /// 保留兼容，始终返回默认颜色
        /// </summary>
        private static Color GetCategoryColor(string text)
        {
            return ColorDefault;
        }

        /// <summary>
        /// 获取 Tip 消息整条背景色 (按 tier 统一)
        /// </summary>
        private static Color GetTipBgColor(TipTierType tier)
        {
            switch (tier)
            {
                case TipTierType.Small: return BgTipSmall;
                case TipTierType.Medium: return BgTipMedium;
                case TipTierType.Large: return BgTipLarge;
                case TipTierType.Carnival: return BgTipCarnival;
                case TipTierType.SuperRocket: return BgTipSuperRocket;
                default: return BgTipSmall;
            }
        }

        private static string GetTipIcon(TipTierType tier)
        {
            switch (tier)
            {
                case TipTierType.Small: return "+";
                case TipTierType.Medium: return "++";
                case TipTierType.Large: return "$";
                case TipTierType.Carnival: return "!!!";
                case TipTierType.SuperRocket: return ">>>";
                default: return "+";
            }
        }

        private static Color GetTipIconColor(TipTierType tier)
        {
            switch (tier)
            {
                case TipTierType.Small: return new Color(1f, 0.5f, 0.5f);
                case TipTierType.Medium: return new Color(1f, 0.6f, 0.3f);
                case TipTierType.Large: return new Color(1f, 0.85f, 0.2f);
                case TipTierType.Carnival: return new Color(0.8f, 0.4f, 1f);
                case TipTierType.SuperRocket: return new Color(1f, 0.3f, 0.2f);
                default: return Color.white;
            }
        }

        private static Color GetTipNameColor(TipTierType tier)
        {
            switch (tier)
            {
                case TipTierType.Small: return new Color(1f, 0.8f, 0.5f);
                case TipTierType.Medium: return new Color(1f, 0.8f, 0.4f);
                case TipTierType.Large: return new Color(1f, 0.9f, 0.3f);
                case TipTierType.Carnival: return new Color(0.9f, 0.5f, 1f);
                case TipTierType.SuperRocket: return new Color(1f, 0.4f, 0.3f);
                default: return Color.white;
            }
        }
    }
}
