/*
 * Draws a thin vertical heat meter along the right edge of the content area, filled from the
 * bottom by AudienceSimulator's normalized heat and tinted from green toward red as the heat
 * rises.
 */
using UnityEngine;
using Verse;

namespace LanviTro
{
    /// <summary>
    /// 右侧竖直热度条 — 从下往上填充，绿→红渐变
    /// </summary>
    public static class HeatBarRenderer
    {
        private const float BarWidth = 6f;

        /// <summary>
        /// 绘制右侧竖直热度条
        /// </summary>
        /// <param name="contentRect">内容区域矩形</param>
        /// <param name="audience">观众模拟器</param>
        /// <param name="bgAlpha">背景透明度</param>
        public static void DrawVerticalHeatBar(Rect contentRect, AudienceSimulator audience, float bgAlpha)
        {
            if (audience == null) return;

            float heat = audience.HeatNormalized;

            Rect barRect = new Rect(
                contentRect.xMax - BarWidth,
                contentRect.y,
                BarWidth,
                contentRect.height
            );

            // 背景轨道
            Widgets.DrawBoxSolid(barRect, new Color(0.15f, 0.15f, 0.15f, 0.6f * bgAlpha));

            // 填充部分
            float fillHeight = barRect.height * heat;
            // A fill under one pixel ends the method early, so an empty bar also gets no tooltip.
            if (fillHeight < 1f) return;

            Color greenColor = new Color(0.3f, 0.8f, 0.3f, 0.8f * bgAlpha);
            Color redColor = new Color(1f, 0.25f, 0.15f, 0.8f * bgAlpha);
            // Example: heat 0.5 on a 200-pixel area fills 100 pixels in the colour halfway between
            // green and red; all alphas scale with bgAlpha.
            Color fillColor = Color.Lerp(greenColor, redColor, heat);

            Rect fillRect = new Rect(
                barRect.x,
                barRect.yMax - fillHeight,
                BarWidth,
                fillHeight
            );

            Widgets.DrawBoxSolid(fillRect, fillColor);

            // Tooltip
            TooltipHandler.TipRegion(barRect, "LanviTro_HeatBarTip".Translate());
        }
    }
}
