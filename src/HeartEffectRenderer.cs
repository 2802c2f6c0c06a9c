/*
 * Draws a heart button and, when it is clicked, asks TipEffectHandler for a burst of hearts at the
 * button's horizontal centre and top edge, then restores font, anchor and colour.
 */
using UnityEngine;
using Verse;

namespace LanviTro
{
    /// <summary>
    /// 爱心效果按钮 — 点击产生爱心粒子爆发
    /// </summary>
    public static class HeartEffectRenderer
    {
        public static void DrawHeartButton(Rect rect)
        {
            // 爱心按钮
            Color savedColor = GUI.color;
            GUI.color = new Color(1f, 0.3f, 0.3f, 0.9f);
            Text.Font = GameFont.Medium;
            Text.Anchor = TextAnchor.MiddleCenter;

            if (Widgets.ButtonText(rect, "♥"))
            {
                // 触发在按钮位置的爱心爆发
                float cx = rect.x + rect.width / 2f;
                // Turns the top edge into a distance from the bottom of the screen.
                float cy = UI.screenHeight - rect.y;
                TipEffectHandler.TriggerHeartBurst(Rand.Range(3, 6), cx, cy);
            }

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = savedColor;
        }
    }
}
