/*
 * A window that lets the player pick a stored colony item and start a prize draw with it. When the
 * window opens, and when the refresh button is pressed, it totals stack counts for each item
 * definition on the current map, counting only items held in storage. The selector list, the stock
 * label and the prize-count limit all read that total. Each frame DrawItemSelector draws the
 * search-filtered list from GetDisplayItems. Clicking a row sets the selection, and the start
 * button passes it to StreamInteractionSystem.StartLottery with the count and duration, then
 * closes the window.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace LanviTro;

public class Window_Lottery : Window
{
    /// <summary>
    /// Stays null until a row is clicked, and the start button does nothing while it is null.
    /// </summary>
    private ThingDef selectedThingDef;
    private Vector2 scrollPos = Vector2.zero;
    /// <summary>
    /// Item definitions with a positive total, ordered from the largest stack count down. Only
    /// RefreshColonyItems rebuilds it, so stock that changes during play shows only after a
    /// refresh.
    /// </summary>
    private List<ThingDef> cachedItems;
    /// <summary>
    /// Total stack count for each definition from the last refresh; for example, stacks of 75 and
    /// 30 of one item give 105.
    /// </summary>
    private Dictionary<ThingDef, int> colonyItemCounts;

    public override Vector2 InitialSize => new Vector2(450f, 500f);

    private int prizeCount = 1;
    private int duration = 30;
    private string searchText = "";

    public Window_Lottery()
    {
        forcePause = false;
        doCloseX = true;
        draggable = true;
        closeOnCancel = true;
        RefreshColonyItems();
    }

    /// <summary>
    /// With no current map, both collections end up empty and the selector shows its none label.
    /// </summary>
    private void RefreshColonyItems()
    {
        colonyItemCounts = new Dictionary<ThingDef, int>();
        Map map = Find.CurrentMap;
        if (map == null)
        {
            cachedItems = new List<ThingDef>();
            return;
        }

        foreach (Thing thing in map.listerThings.AllThings)
        {
            // Only spawned, non-corpse items that IsInPlayerStorage accepts are added to the
            // totals.
            if (thing.def.category != ThingCategory.Item) continue;
            if (!thing.Spawned) continue;
            if (thing.def.IsCorpse) continue;
            if (!IsInPlayerStorage(thing)) continue;

            if (colonyItemCounts.ContainsKey(thing.def))
                colonyItemCounts[thing.def] += thing.stackCount;
            else
                colonyItemCounts[thing.def] = thing.stackCount;
        }

        // Sorting by descending total puts the most plentiful items at the top of the selector.
        cachedItems = colonyItemCounts.Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .Select(kv => kv.Key)
            .ToList();
    }

    /// <summary>
    /// An item counts as stored if its holder is a slot group parent, if it is held by a colonist
    /// who is not downed, or if its cell belongs to a slot group. The checks run in that order, and
    /// the first one that passes returns true.
    /// </summary>
    private static bool IsInPlayerStorage(Thing thing)
    {
        IThingHolder holder = thing.ParentHolder;
        if (holder is ISlotGroupParent) return true;
        if (holder is Pawn pawn && pawn.IsColonist && !pawn.Downed) return true;
        if (thing.Spawned && thing.Position.GetSlotGroup(thing.Map) != null) return true;
        return false;
    }

    public override void DoWindowContents(Rect inRect)
    {
        float curY = inRect.y;

        Text.Font = GameFont.Medium;
        Widgets.Label(new Rect(inRect.x, curY, inRect.width, 30f), "LanviTro_Lottery".Translate());
        Text.Font = GameFont.Small;
        curY += 35f;

        Widgets.Label(new Rect(inRect.x, curY, inRect.width, 22f), "LanviTro_LotteryItem".Translate());
        curY += 24f;

        Rect searchRect = new Rect(inRect.x, curY, inRect.width - 60f, 24f);
        searchText = Widgets.TextField(searchRect, searchText);
        if (Widgets.ButtonText(new Rect(inRect.x + inRect.width - 55f, curY, 55f, 24f), "刷新"))
        {
            RefreshColonyItems();
        }
        curY += 28f;

        Rect listRect = new Rect(inRect.x, curY, inRect.width - 16f, 220f);
        DrawItemSelector(listRect);
        curY += 225f;

        if (selectedThingDef != null)
        {
            // Stock comes from the last totals; a selection with no entry there shows no count
            // suffix.
            int stock = colonyItemCounts != null && colonyItemCounts.TryGetValue(selectedThingDef, out int qty) ? qty : 0;
            GUI.color = new Color(0.5f, 1f, 0.5f);
            string stockStr = stock > 0 ? $" (库存:{stock})" : "";
            Widgets.Label(new Rect(inRect.x, curY, inRect.width, 22f), $">> {selectedThingDef.label ?? selectedThingDef.defName}{stockStr}");
            GUI.color = Color.white;
        }
        else
        {
            GUI.color = Color.yellow;
            Widgets.Label(new Rect(inRect.x, curY, inRect.width, 22f), "请选择一个物品作为奖品");
            GUI.color = Color.white;
        }
        curY += 26f;

        Widgets.Label(new Rect(inRect.x, curY, 120f, 22f), "LanviTro_LotteryCount".Translate());
        // The field text is rebuilt from prizeCount every frame, so input that does not parse is
        // dropped on the next frame and the last valid value shows again.
        string countStr = prizeCount.ToString();
        countStr = Widgets.TextField(new Rect(inRect.x + 130f, curY, 80f, 24f), countStr);
        if (int.TryParse(countStr, out int parsedCount))
        {
            // The upper bound is the stored total of the selected item, or 1 with no selection.
            // With 105 in stock, typing 200 gives 105 and typing 0 gives 1. The clamp runs every
            // frame, so picking an item with less stock lowers the count at once.
            int maxCount = selectedThingDef != null && colonyItemCounts != null && colonyItemCounts.TryGetValue(selectedThingDef, out int maxQty) ? maxQty : 1;
            prizeCount = Mathf.Clamp(parsedCount, 1, maxCount);
        }
        curY += 30f;

        Widgets.Label(new Rect(inRect.x, curY, 120f, 22f), "LanviTro_LotteryDuration".Translate());
        string durStr = duration.ToString();
        durStr = Widgets.TextField(new Rect(inRect.x + 130f, curY, 80f, 24f), durStr);
        // Works the same way as the count field: typing 5 becomes 10 and typing 300 becomes 120.
        if (int.TryParse(durStr, out int parsedDur))
            duration = Mathf.Clamp(parsedDur, 10, 120);
        curY += 36f;

        Rect btnRect = new Rect(inRect.x, inRect.yMax - 35f, inRect.width, 30f);
        // Without a selection the button is still drawn, only grayed out. A click then does
        // nothing, because canStart is checked after the button call.
        bool canStart = selectedThingDef != null;
        if (!canStart) GUI.color = new Color(0.5f, 0.5f, 0.5f);
        if (Widgets.ButtonText(btnRect, "LanviTro_StartLottery".Translate()) && canStart)
        {
            StreamInteractionSystem.StartLottery(selectedThingDef, prizeCount, duration);
            Close();
        }
        GUI.color = Color.white;
    }

    private void DrawItemSelector(Rect rect)
    {
        Widgets.DrawBoxSolid(rect, new Color(0.08f, 0.08f, 0.1f, 0.5f));
        List<ThingDef> displayItems = GetDisplayItems();
        float itemHeight = 26f;
        // Content height is the row count times 26, so 10 items give 260 against the 220-high box
        // and the list scrolls. The 16 taken off the width leaves room for the scrollbar.
        Rect viewRect = new Rect(0f, 0f, rect.width - 16f, displayItems.Count * itemHeight);
        Widgets.BeginScrollView(rect, ref scrollPos, viewRect);

        for (int i = 0; i < displayItems.Count; i++)
        {
            ThingDef def = displayItems[i];
            float y = i * itemHeight;
            Rect rowRect = new Rect(0f, y, viewRect.width, itemHeight - 2f);

            if (i % 2 == 0)
                Widgets.DrawBoxSolid(rowRect, new Color(0.15f, 0.15f, 0.2f, 0.3f));

            // The selection tint is drawn after the stripe so that it covers it.
            if (selectedThingDef == def)
                Widgets.DrawBoxSolid(rowRect, new Color(0.2f, 0.4f, 0.2f, 0.5f));

            Texture2D icon = def.uiIcon;
            if (icon != null)
                GUI.DrawTexture(new Rect(4f, y + 2f, 20f, 20f), icon);

            string label = def.label ?? def.defName;
            int value = Mathf.RoundToInt(def.BaseMarketValue);
            int stock = colonyItemCounts != null && colonyItemCounts.TryGetValue(def, out int qty) ? qty : 0;

            GUI.color = Color.white;
            Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(new Rect(28f, y + 2f, viewRect.width - 140f, 22f), label);
            // Text font, anchor and GUI color are shared global state, so each row restores them
            // for the next row and for the code after the loop.
            Text.Font = GameFont.Tiny;
            GUI.color = new Color(0.5f, 0.8f, 0.5f);
            Widgets.Label(new Rect(viewRect.width - 130f, y + 4f, 45f, 18f), $"x{stock}");
            GUI.color = new Color(0.6f, 0.6f, 0.6f);
            Widgets.Label(new Rect(viewRect.width - 80f, y + 4f, 75f, 18f), $"${value}");
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;

            // An invisible button over the whole row makes any click on it select that definition.
            if (Widgets.ButtonInvisible(rowRect))
                selectedThingDef = def;
        }

        if (displayItems.Count == 0) Widgets.NoneLabelCenteredVertically(viewRect, "没有找到物品");
        Widgets.EndScrollView();
    }

    private List<ThingDef> GetDisplayItems()
    {
        // With no search text, the cached list itself is returned rather than a copy.
        if (cachedItems == null) return new List<ThingDef>();
        if (!string.IsNullOrEmpty(searchText))
        {
            // Matching is a case-insensitive substring test on label or defName; a null label or
            // defName counts as no match.
            string lower = searchText.ToLower();
            return cachedItems.Where(d => (d.label?.ToLower().Contains(lower) ?? false) || (d.defName?.ToLower().Contains(lower) ?? false)).ToList();
        }
        return cachedItems;
    }
}
