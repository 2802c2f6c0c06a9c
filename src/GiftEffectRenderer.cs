/*
 * Shows viewer gifts as rising text labels on screen and as puffs on the current map.
 * TriggerGiftEffect looks up a gift kind, queues several staggered label effects in a shared
 * static list and spawns map flecks at once. UpdateAndDraw draws with GUI calls, so it runs in a
 * GUI pass; it advances each queued label by elapsed Time.time seconds, draws it and drops it once
 * its duration is over. Labels are removed only inside UpdateAndDraw, so the list keeps growing if
 * nothing calls it. Heights are kept as distances from the bottom edge and flipped to GUI
 * coordinates only when drawn.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.Sound;
using RimWorld;

namespace LanviTro
{
    public static class GiftEffectRenderer
    {
        /// <summary>
        /// Shared by TriggerGiftEffect, which appends entries, and UpdateAndDraw, which removes
        /// finished ones.
        /// </summary>
        private static List<GiftEffect> activeEffects = new List<GiftEffect>();

        /// <summary>
        /// Lookup table of gift kinds: display name, label tint, scale and rise duration in
        /// seconds. The first entry doubles as the fallback for unknown names.
        /// </summary>
        private static readonly GiftType[] GiftTypes = new GiftType[]
        {
            new GiftType("小电视", new Color(0.3f, 0.7f, 1f), 1.5f, 2.5f),
            new GiftType("大拇指", new Color(0.2f, 0.8f, 0.3f), 1.2f, 2.0f),
            new GiftType("爱心飞机", new Color(1f, 0.3f, 0.5f), 1.8f, 3.0f),
            new GiftType("火箭", new Color(1f, 0.6f, 0.2f), 2.5f, 4.0f),
            new GiftType("嘉年华", new Color(1f, 0.8f, 0.2f), 3.0f, 5.0f)
        };

        public static bool HasActiveEffects => activeEffects.Count > 0;

        public static void TriggerGiftEffect(string giftName, string senderName)
        {
            // Empty or unknown gift names fall back to the first table entry.
            GiftType type = GiftTypes[0];
            if (!string.IsNullOrEmpty(giftName))
            {
                GiftType found = System.Array.Find(GiftTypes, g => g.name == giftName);
                // Array.Find returns a default struct when nothing matches, and its null name is
                // how a miss is detected.
                if (found.name != null)
                {
                    type = found;
                }
            }

            // One horizontal anchor per gift, kept clear of the screen edges, and each label
            // jitters up to 60 px around it. Labels start 80 px above the bottom edge.
            float x = Rand.Range(80f, UI.screenWidth - 180f);
            float y = 80f;

            // Label count grows with scale: 1.2 gives 2 (2.4 rounded), 1.5 gives 3, 1.8 gives 4
            // (3.6 rounded), 2.5 gives 5 and 3.0 gives 6.
            int count = Mathf.RoundToInt(type.scale * 2);
            for (int i = 0; i < count; i++)
            {
                // Staggers labels 0.4 s apart. A start time still in the future keeps a label
                // hidden until then (see UpdateAndDraw).
                float delay = i * 0.4f;
                GiftEffect effect = new GiftEffect
                {
                    type = type,
                    senderName = senderName,
                    x = x + Rand.Range(-60f, 60f),
                    y = y,
                    targetY = Rand.Range(150f, 350f),
                    startTime = Time.time + delay,
                    duration = type.duration,
                    scale = type.scale
                };
                activeEffects.Add(effect);
            }

            SpawnWorldFlecks(type);
        }

        private static void SpawnWorldFlecks(GiftType type)
        {
            // Nothing is spawned while no map is shown.
            Map map = Find.CurrentMap;
            if (map == null)
            {
                return;
            }

            // Centers the effect on a random spawned free colonist, or on the map center when
            // there is none.
            IntVec3 pos = Find.CurrentMap?.mapPawns?.FreeColonistsSpawned?.RandomElementWithFallback()?.Position ?? IntVec3.Invalid;
            if (!pos.IsValid)
            {
                pos = map.Center;
            }

            int fleckCount = Mathf.RoundToInt(type.scale * 2);
            for (int i = 0; i < fleckCount; i++)
            {
                // Each puff lands on a random cell near the center. Cells off the map are skipped
                // rather than clamped, so fewer puffs appear near an edge.
                IntVec3 offset = pos + new IntVec3(Rand.Range(-3, 4), 0, Rand.Range(-3, 4));
                if (offset.InBounds(map))
                {
                    FleckMaker.ThrowAirPuffUp(offset.ToVector3Shifted(), map);
                }
            }

            // Only gift kinds with scale 2 or more (the last two table entries) add a larger
            // static fleck, sized at 0.6 times scale: 1.5 and 1.8.
            if (type.scale >= 2f)
            {
                FleckMaker.Static(pos, map, FleckDefOf.PsycastAreaEffect, type.scale * 0.6f);
            }
        }

        public static void UpdateAndDraw()
        {
            float now = Time.time;
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = activeEffects.Count - 1; i >= 0; i--)
            {
                GiftEffect e = activeEffects[i];
                float elapsed = now - e.startTime;

                // Staggered labels whose start time is still ahead are neither drawn nor removed.
                if (elapsed < 0f)
                {
                    continue;
                }

                if (elapsed > e.duration)
                {
                    activeEffects.RemoveAt(i);
                    continue;
                }

                float t = elapsed / e.duration;
                // The label rises with a sine ease-out and fades quadratically. At t = 0.5 it is
                // about 71% of the way to targetY, with alpha 0.75.
                float y = Mathf.Lerp(e.y, e.targetY, Mathf.Sin(t * Mathf.PI * 0.5f));
                float alpha = 1f - t * t;

                DrawGiftLabel(e.type, e.senderName, e.x, y, alpha);
            }
        }

        private static void DrawGiftLabel(GiftType type, string senderName, float x, float y, float alpha)
        {
            float sx = x;
            // Converts the bottom-based height into GUI coordinates, where y grows downwards.
            float sy = UI.screenHeight - y;

            // GUI color and text settings are global state shared with everything else that draws,
            // so they are restored at the end.
            Color prevColor = GUI.color;

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.MiddleCenter;

            string label = senderName + " 送出 " + type.name;
            Vector2 size = Text.CalcSize(label);
            // Pads the box 8 px on each side and 4 px above and below the text. The background's
            // alpha follows the label fade at 70%.
            float w = size.x + 16f;
            float h = size.y + 8f;
            Rect r = new Rect(sx - w / 2f, sy - h / 2f, w, h);

            Widgets.DrawBoxSolid(r, new Color(0.05f, 0.05f, 0.1f, 0.7f * alpha));
            GUI.color = new Color(type.color.r, type.color.g, type.color.b, alpha);
            Widgets.DrawBox(r, 1);

            GUI.color = new Color(type.color.r, type.color.g, type.color.b, alpha);
            Widgets.Label(new Rect(sx - size.x / 2f, sy - size.y / 2f, size.x, size.y), label);

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = prevColor;
        }

        /// <summary>
        /// scale sets how many labels and puffs a gift gets and whether the large fleck appears;
        /// duration is the rise time in seconds.
        /// </summary>
        private struct GiftType
        {
            public string name;
            public Color color;
            public float scale;
            public float duration;

            public GiftType(string name, Color color, float scale, float duration)
            {
                this.name = name;
                this.color = color;
                this.scale = scale;
                this.duration = duration;
            }
        }

        /// <summary>
        /// One queued label. y is the start height and targetY the end height, both measured up
        /// from the bottom of the screen; startTime is in Time.time seconds.
        /// </summary>
        private struct GiftEffect
        {
            public GiftType type;
            public string senderName;
            public float x;
            public float y;
            public float targetY;
            public float startTime;
            public float duration;
            public float scale;
        }
    }
}
