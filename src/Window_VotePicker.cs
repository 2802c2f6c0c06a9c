/*
 * Shows a window listing every preset from VoteTopicPresets.AllPresets as a clickable row with the
 * title and numbered options. A search box filters rows, case-insensitively, by a match in either
 * the title or any option. Clicking a row hands the preset to ChatVoteSystem.Instance.StartVote
 * and closes the window. The scroll position and search text live on the window instance, so they
 * persist across frames while it stays open.
 */
using System;
using System.Linq;
using UnityEngine;
using Verse;

namespace LanviTro
{
    public class Window_VotePicker : Window
    {
        private Vector2 scrollPos;
        private string searchBuffer = "";

        /// <summary>
        /// Disabling closeOnAccept keeps Enter in the search field from closing the window.
        /// Disabling absorbInputAroundWindow lets clicks outside it reach the game.
        /// </summary>
        public Window_VotePicker()
        {
            doCloseX = true;
            closeOnCancel = true;
            closeOnAccept = false;
            absorbInputAroundWindow = false;
            optionalTitle = "发起投票";
        }

        public override Vector2 InitialSize => new Vector2(420, 520);

        public override void DoWindowContents(Rect inRect)
        {
            var curY = inRect.y;

            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color = new Color(0.7f, 0.85f, 1f);
            Widgets.Label(new Rect(inRect.x, curY, inRect.width, 20f), "选择一个话题，观众+你一起投票。在弹幕输入1-4参与投票。");
            GUI.color = Color.white;
            curY += 24f;

            var searchRect = new Rect(inRect.x, curY, inRect.width, 24f);
            Widgets.DrawBoxSolid(searchRect, new Color(0.1f, 0.1f, 0.1f, 0.5f));
            searchBuffer = Widgets.TextField(searchRect.ContractedBy(2f), searchBuffer);
            curY += 28f;

            // Height is sized for all presets, not the filtered count, so while filtering the
            // scroll area keeps its full length with blank space below the matches.
            float contentH = VoteTopicPresets.AllPresets.Length * 52f;
            var viewRect = new Rect(0f, 0f, inRect.width - 16f, contentH);
            var outRect = new Rect(inRect.x, curY, inRect.width, inRect.yMax - curY);
            Widgets.BeginScrollView(outRect, ref scrollPos, viewRect);
            var searchLower = searchBuffer.ToLower();
            float y = 0f;

            for (int i = 0; i < VoteTopicPresets.AllPresets.Length; i++)
            {
                var preset = VoteTopicPresets.AllPresets[i];
                if (!string.IsNullOrEmpty(searchLower) && !preset.title.ToLower().Contains(searchLower))
                {
                    if (!preset.options.Any(o => o.ToLower().Contains(searchLower)))
                        continue;
                }

                var rect = new Rect(0f, y, viewRect.width - 4f, 48f);
                // Skips drawing rows more than 40px outside the visible band but still advances y,
                // so later rows keep their positions. Example: scrollPos.y=200 and a view 300 tall
                // skip rows with y+48 < 160 or y > 540.
                if (y + 48f < scrollPos.y - 40f || y > scrollPos.y + outRect.height + 40f)
                {
                    y += 52f;
                    continue;
                }

                Widgets.DrawBoxSolid(rect, new Color(0.12f, 0.12f, 0.18f, 0.8f));

                Text.Font = GameFont.Tiny;
                Text.Anchor = TextAnchor.MiddleLeft;
                GUI.color = UnityEngine.Color.white;
                Widgets.Label(new Rect(rect.x + 4f, rect.y + 2f, rect.width - 8f, 18f), preset.title);

                GUI.color = new Color(0.6f, 0.75f, 0.9f);
                Text.Font = GameFont.Tiny;
                Text.WordWrap = true;
                var optStr = string.Join(" | ", preset.options.Select((o, idx) => $"{idx + 1}.{o}"));
                Widgets.Label(new Rect(rect.x + 4f, rect.y + 20f, rect.width - 8f, 26f), optStr);
                Text.WordWrap = false;
                GUI.color = UnityEngine.Color.white;

                // The invisible button covers the whole row and is checked after the labels. If
                // starting the vote throws, the error is logged and the window still closes.
                if (Widgets.ButtonInvisible(rect))
                {
                    try
                    {
                        ChatVoteSystem.Instance.StartVote(preset.title, preset.options);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[LanviTro] Vote start error: {ex}");
                    }
                    Close(true);
                }
                TooltipHandler.TipRegion(rect, "点击发起新投票");

                y += 52f;
            }

            Widgets.EndScrollView();
            // Font, anchor, word wrap and colour are global IMGUI state; restoring the defaults
            // keeps later UI from drawing with this window's tiny font, unwrapped labels or tint.
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            Text.WordWrap = true;
            GUI.color = UnityEngine.Color.white;
        }
    }
}
