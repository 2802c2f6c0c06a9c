/*
 * Draws a fixed 28-pixel strip with the viewer count, follower count and heat percentage, laid out
 * left to right, each as a tinted icon plus a label with its own tooltip. Returns the height it
 * used, or 0 when there is no audience.
 */
using UnityEngine;
using Verse;

namespace LanviTro
{
    /// <summary>
    /// 状态栏：在线观众 + 关注数 + 热度（小字+图标）
    /// </summary>
    public static class StatusBarRenderer
    {
        public static float DrawStatusBar(Rect rect, AudienceSimulator audience)
        {
            if (audience == null) return 0f;

            float barHeight = 28f;
            Rect barRect = new Rect(rect.x, rect.y, rect.width - 8f, barHeight);

            // 背景
            Widgets.DrawBoxSolid(barRect, new Color(0.1f, 0.1f, 0.1f, 0.7f));

            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;

            Color savedColor = GUI.color;

            // Each of the first two groups takes 14 pixels for the icon, a 2-pixel gap and an
            // 80-pixel label; x then moves on by 100, leaving a 4-pixel gap, and each tooltip
            // covers the 96-pixel group.
            float iconSize = 14f;
            float x = barRect.x + 4f;

            // 在线观众
            GUI.color = new Color(0.5f, 0.75f, 1f, 0.9f);
            GUI.DrawTexture(new Rect(x, barRect.y + (barHeight - iconSize) / 2, iconSize, iconSize), LanviTroIcons.Viewer);
            GUI.color = Color.white;
            // N0 formats the number with group separators and no decimals, following the current
            // culture.
            string audienceText = $"在线:{audience.GetDisplayAudience():N0}";
            Widgets.Label(new Rect(x + iconSize + 2f, barRect.y, 80f, barHeight), audienceText);
            TooltipHandler.TipRegion(new Rect(x, barRect.y, iconSize + 82f, barHeight), "LanviTro_OnlineViewers".Translate());
            x += iconSize + 86f;

            // 关注数
            GUI.color = new Color(1f, 0.5f, 0.8f, 0.9f);
            GUI.DrawTexture(new Rect(x, barRect.y + (barHeight - iconSize) / 2, iconSize, iconSize), LanviTroIcons.Follow);
            GUI.color = Color.white;
            string followersText = $"关注:{audience.displayFollowerCount:N0}";
            Widgets.Label(new Rect(x + iconSize + 2f, barRect.y, 80f, barHeight), followersText);
            TooltipHandler.TipRegion(new Rect(x, barRect.y, iconSize + 82f, barHeight), "LanviTro_TotalFollowers".Translate(audience.displayFollowerCount));
            x += iconSize + 86f;

            // 热度
            float heatX = x;
            float heat = audience.HeatNormalized;
            // Heat is shown as a rounded percentage, so 0.456 becomes 46%.
            int heatPercent = Mathf.RoundToInt(heat * 100f);

            Color greenColor = new Color(0.3f, 0.8f, 0.3f);
            Color redColor = new Color(1f, 0.25f, 0.15f);
            Color heatColor = Color.Lerp(greenColor, redColor, heat);

            // GUI.color is not set back to white after the icon, so the heat label is drawn in the
            // same tint as its icon.
            GUI.color = heatColor;
            GUI.DrawTexture(new Rect(heatX, barRect.y + (barHeight - iconSize) / 2, iconSize, iconSize), LanviTroIcons.HeatBolt);

            string heatText = $"热度:{heatPercent}%";
            Rect heatRect = new Rect(heatX + iconSize + 2f, barRect.y, 55f, barHeight);
            Widgets.Label(heatRect, heatText);
            TooltipHandler.TipRegion(heatRect, "LanviTro_HeatBarTip".Translate());

            // Text state is reset to Small and UpperLeft rather than restored, while GUI.color is
            // restored.
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;

            GUI.color = savedColor;
            return barHeight;
        }
    }
}
