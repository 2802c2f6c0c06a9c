/*
 * Adds a button to the play-settings toolbar that turns the stream chat on and off. At startup the
 * static constructor looks up private WidgetRow members by reflection and attaches a Harmony
 * postfix to PlaySettings.DoPlaySettingsGlobalControls. Each time the toolbar draws, the postfix
 * claims a 24 px cell in the row and draws an icon with a status dot. On a click it flips
 * LanviTroSettings.ChatEnabled, saves the settings and opens or closes the chat window.
 */
using System.Reflection;
using UnityEngine;
using Verse;
using RimWorld;
using HarmonyLib;
using Verse.Sound;

namespace LanviTro
{
    [StaticConstructorOnStartup]
    public static class PlaySettingsToggle
    {
        /// <summary>
        /// Any of these is null if WidgetRow lacks the member. The postfix then skips that step: it
        /// draws at x 0, does not wrap and does not advance the row.
        /// </summary>
        private static readonly FieldInfo curXField;
        private static readonly MethodInfo leftXMethod;
        private static readonly MethodInfo incrementYIfWillExceedMaxWidthMethod;

        static PlaySettingsToggle()
        {
            curXField = typeof(WidgetRow).GetField("curX", BindingFlags.Instance | BindingFlags.NonPublic);
            leftXMethod = typeof(WidgetRow).GetMethod("LeftX", BindingFlags.Instance | BindingFlags.NonPublic);
            incrementYIfWillExceedMaxWidthMethod = typeof(WidgetRow).GetMethod("IncrementYIfWillExceedMaxWidth", BindingFlags.Instance | BindingFlags.NonPublic);

            var harmony = new Harmony("com.zalsano.lanvitro.playsettings");
            harmony.Patch(AccessTools.Method(typeof(PlaySettings), "DoPlaySettingsGlobalControls"),
                postfix: new HarmonyMethod(typeof(PlaySettingsToggle), nameof(DoPlaySettingsGlobalControls_Postfix)));
        }

        private static void DoPlaySettingsGlobalControls_Postfix(WidgetRow row, bool worldView)
        {
            // The button appears only on the map toolbar, not in world view.
            if (worldView)
            {
                return;
            }

            bool isOn = LanviTroSettings.ChatEnabled;

            // Order matters here: wrap to a new line first if the cell would overflow, then read
            // the cell's left x, then advance the row so icons drawn later do not overlap this
            // one.
            incrementYIfWillExceedMaxWidthMethod?.Invoke(row, new object[] { 24f });
            float baseX = (float)(leftXMethod?.Invoke(row, new object[] { 24f }) ?? 0f);
            Rect btnRect = new Rect(baseX, row.FinalY, 24f, 24f);
            AdvanceRow(row, 24f);

            Color onColor = new Color(0.3f, 0.85f, 1f);
            Color offColor = new Color(0.35f, 0.35f, 0.35f);

            GUI.color = isOn ? onColor : offColor;
            bool clicked = Widgets.ButtonImage(btnRect, LanviTroIcons.StreamLive, true);
            GUI.color = Color.white;

            // A small square in the button's top-right corner shows the state: green when on, grey
            // when off.
            float dotSize = 6f;
            Color dotColor = isOn ? new Color(0.15f, 0.85f, 0.35f) : new Color(0.5f, 0.5f, 0.5f, 0.6f);
            Widgets.DrawBoxSolid(new Rect(btnRect.xMax - dotSize - 1f, btnRect.y + 1f, dotSize, dotSize), dotColor);

            TooltipHandler.TipRegion(btnRect, "LanviTro_ToggleTooltip".Translate());

            if (clicked)
            {
                isOn = !isOn;
                LanviTroSettings.ChatEnabled = isOn;
                // Saves the choice at once, then opens or closes the window to match it.
                LanviTroMod.Instance?.WriteSettings();

                if (isOn)
                {
                    SoundDefOf.Tick_High.PlayOneShot(SoundInfo.OnCamera());
                    LiveChatGameComponent.Instance?.OpenChatWindow();
                }
                else
                {
                    SoundDefOf.Tick_Low.PlayOneShot(SoundInfo.OnCamera());
                    LiveChatGameComponent.Instance?.CloseChatWindow();
                }
            }
        }

        /// <summary>
        /// Moves the row's private cursor past the claimed cell, adding the row's CellGap as well;
        /// the play-settings row grows leftward, so the cursor moves left.
        /// </summary>
        private static void AdvanceRow(WidgetRow row, float width)
        {
            if (curXField != null)
            {
                float cur = (float)curXField.GetValue(row);
                curXField.SetValue(row, cur - width - row.CellGap);
            }
        }
    }
}
