/*
 * Lets the player choose stored item kinds, how many of each to sell and at what price, and then
 * replaces the manager's whole sales list. RefreshColonyItems builds colonyItems (def to summed
 * stack count) when the window opens and when Refresh is pressed. DrawItemList creates text
 * buffers for each def the first time its row is drawn, seeding them from the existing sales item
 * or from defaults. ApplyChanges rebuilds salesItems from those buffers. Buffers survive refreshes
 * and search changes, so a value typed for a row that is later filtered out still applies when the
 * player confirms.
 */
using RimWorld;
using Verse;
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

namespace LanviTro
{
    /// <summary>
    /// 选品上架窗口 - 类似商队出售窗口
    /// 显示基地内的物品，可调整数量，确认后更新上架商品
    /// </summary>
    public class Window_ProductPicker : Window
    {
        /// <summary>
        /// Scroll offset kept between frames for the list.
        /// </summary>
        private Vector2 scrollPos;
        private string searchText = "";
        /// <summary>
        /// pendingQuantities is declared but not read or written here.
        /// </summary>
        private Dictionary<ThingDef, int> pendingQuantities = new Dictionary<ThingDef, int>();
        /// <summary>
        /// A def gets a key here only after its row has been drawn once; ApplyChanges works from
        /// these keys.
        /// </summary>
        private Dictionary<ThingDef, string> quantityBuffers = new Dictionary<ThingDef, string>();
        /// <summary>
        /// Filled only while seeding the buffers, as an intermediate value for the price text.
        /// </summary>
        private Dictionary<ThingDef, int> pendingPrices = new Dictionary<ThingDef, int>();
        private Dictionary<ThingDef, string> priceBuffers = new Dictionary<ThingDef, string>();
        /// <summary>
        /// Summed stack counts per def; defs already on sale but absent from storage are kept here
        /// with 0.
        /// </summary>
        private Dictionary<ThingDef, int> colonyItems;

        public override Vector2 InitialSize => new Vector2(520, 550);

        public Window_ProductPicker()
        {
            this.forcePause = false;
            this.doCloseX = true;
            this.draggable = true;
            this.closeOnCancel = true;
            this.closeOnAccept = false;

            // The stock is scanned once on open, so later changes on the map appear only after
            // Refresh.
            RefreshColonyItems();
        }

        private void RefreshColonyItems()
        {
            // A new dictionary on each refresh; with no current map it stays empty.
            colonyItems = new Dictionary<ThingDef, int>();
            var map = Find.CurrentMap;
            if (map == null) return;

            // 只扫描玩家仓储区内的物品（排除尸体和白银）
            foreach (var thing in map.listerThings.AllThings)
            {
                // Keeps only spawned item-category things that are not corpses and not silver.
                if (thing.def.category != ThingCategory.Item) continue;
                if (!thing.Spawned) continue;
                if (thing.def.IsCorpse) continue;
                if (thing.def == ThingDefOf.Silver) continue;

                // 检查物品是否在玩家仓储区内
                if (!IsInPlayerStorage(thing)) continue;

                // Stacks of the same def are added together: stacks of 75 and 40 give 115.
                if (colonyItems.ContainsKey(thing.def))
                    colonyItems[thing.def] += thing.stackCount;
                else
                    colonyItems[thing.def] = thing.stackCount;
            }

            // 合并当前已上架但库存可能不足的物品（如果物品被搬出仓储，保留上架但库存显示为0）
            var manager = LivestreamSalesManager.Instance;
            // Keeps current sale items in the list with stock 0, so they can still be seen and
            // edited.
            if (manager != null)
            {
                foreach (var si in manager.salesItems)
                {
                    if (!colonyItems.ContainsKey(si.thingDef))
                        colonyItems[si.thingDef] = 0;
                }
            }
        }

        /// <summary>
        /// 判断物品是否在玩家仓储区内
        /// </summary>
        private static bool IsInPlayerStorage(Thing thing)
        {
            // 物品在 ISlotGroupParent 上
            IThingHolder holder = thing.ParentHolder;
            if (holder is ISlotGroupParent)
                return true;

            // 物品在殖民者的物品栏中也算
            if (holder is Pawn pawn && pawn.IsColonist && !pawn.Downed)
                return true;

            // 物品在 SlotGroup 中（SlotGroup 不实现 ISlotGroupParent）
            if (thing.Spawned)
            {
                // Also accepts things on a cell that belongs to a slot group, such as a stockpile
                // cell.
                var slotGroup = StoreUtility.GetSlotGroup(thing.Position, thing.Map);
                if (slotGroup != null)
                    return true;
            }

            // Anything else, such as items lying loose outside storage, is left out.
            return false;
        }

        public override void DoWindowContents(Rect inRect)
        {
            var manager = LivestreamSalesManager.Instance;
            // With no manager the window closes on its first frame instead of drawing.
            if (manager == null)
            {
                this.Close();
                return;
            }

            float y = inRect.y;

            // 标题
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inRect.x, y, inRect.width, 30), "选品上架");
            Text.Font = GameFont.Small;
            y += 35;

            // 搜索栏
            Rect searchRect = new Rect(inRect.x, y, inRect.width - 60, 24);
            // Filtering uses this text on the next call to GetFilteredItems, which runs every
            // frame.
            searchText = Widgets.TextField(searchRect, searchText);

            // 刷新按钮
            Rect refreshBtn = new Rect(inRect.xMax - 55, y, 55, 24);
            if (Widgets.ButtonText(refreshBtn, "刷新"))
            {
                RefreshColonyItems();
            }
            y += 30;

            // 物品列表
            float listHeight = inRect.yMax - y - 50;
            // Height leaves 50 pixels at the bottom for the confirm button.
            Rect listRect = new Rect(inRect.x, y, inRect.width - 16, listHeight);
            DrawItemList(listRect, manager);

            // 底部按钮
            Rect confirmRect = new Rect(inRect.x, inRect.yMax - 38, inRect.width, 30);
            // Changes apply only through this button; closing with the X or Escape discards all
            // buffers.
            if (Widgets.ButtonText(confirmRect, "确认上架"))
            {
                ApplyChanges(manager);
                Close();
            }
        }

        private void DrawItemList(Rect rect, LivestreamSalesManager manager)
        {
            // 列表背景
            Widgets.DrawBoxSolid(rect, new Color(0.08f, 0.08f, 0.1f, 0.5f));

            // Rebuilt every frame, so search text and refreshes take effect immediately.
            var filteredItems = GetFilteredItems();
            float rowHeight = 28f;
            float headerHeight = 20f;
            // The 20-pixel header row sits inside the scrolled area, above the rows.
            float totalHeight = headerHeight + filteredItems.Count * rowHeight;
            Rect viewRect = new Rect(0, 0, rect.width - 16, totalHeight);

            Widgets.BeginScrollView(rect, ref scrollPos, viewRect);

            // 列标题
            float iconW = 28;
            // Header labels advance by the same widths that each row uses below, so the columns
            // line up.
            float nameW = 130;
            float stockW = 55;
            float inputW = 65;
            float priceW = 65;
            float marketW = 80;
            Text.Font = GameFont.Tiny;
            float hx = 0;
            GUI.color = new Color(0.7f, 0.8f, 0.9f);
            Widgets.Label(new Rect(hx, 0, iconW + nameW, headerHeight), "物品");
            hx += iconW + nameW;
            Widgets.Label(new Rect(hx, 0, stockW, headerHeight), "库存");
            hx += stockW;
            Widgets.Label(new Rect(hx, 0, inputW, headerHeight), "上架数");
            hx += inputW;
            Widgets.Label(new Rect(hx, 0, priceW, headerHeight), "售价");
            hx += priceW;
            Widgets.Label(new Rect(hx, 0, marketW, headerHeight), "市值");
            GUI.color = Color.white;
            float y = headerHeight;

            for (int i = 0; i < filteredItems.Count; i++)
            {
                var thingDef = filteredItems[i];
                float iy = y + i * rowHeight;
                Rect rowRect = new Rect(0, iy, viewRect.width, rowHeight);

                // 交替背景
                if (i % 2 == 0)
                    Widgets.DrawBoxSolid(rowRect, new Color(0.15f, 0.15f, 0.2f, 0.3f));

                // 已有商品高亮
                if (manager.salesItems.Any(s => s.thingDef == thingDef))
                    Widgets.DrawBoxSolid(rowRect, new Color(0.15f, 0.3f, 0.15f, 0.3f));

                // x moves right through the same column widths as the header.
                float x = 0;

                // 图标
                Texture2D icon = thingDef.uiIcon;
                if (icon != null)
                    GUI.DrawTexture(new Rect(x + 2, iy + 2, 24, 24), icon);
                x += iconW;

                // 物品名 - 超长截断
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.MiddleLeft;
                string nameLabel = thingDef.label ?? thingDef.defName;
                // Names longer than 10 characters show their first 10 plus "..".
                int maxNameLen = 10;
                if (nameLabel.Length > maxNameLen)
                    nameLabel = nameLabel.Substring(0, maxNameLen) + "..";
                Widgets.Label(new Rect(x, iy + 4, nameW - 4, 20), nameLabel);
                x += nameW;

                // 库存
                // A def missing from colonyItems shows stock 0 in red.
                int stock = (colonyItems != null && colonyItems.TryGetValue(thingDef, out int qty)) ? qty : 0;
                GUI.color = stock > 0 ? new Color(0.5f, 0.8f, 0.5f) : Color.red;
                Widgets.Label(new Rect(x, iy + 4, stockW, 20), $"x{stock}");
                x += stockW;

                // 数量输入框
                if (!quantityBuffers.ContainsKey(thingDef))
                {
                    var saleItem = manager.salesItems.FirstOrDefault(s => s.thingDef == thingDef);
                    // A def already on sale starts with its current count and price; any other def
                    // starts at "0" and its market value rounded.
                    quantityBuffers[thingDef] = saleItem?.count.ToString() ?? "0";
                    pendingPrices[thingDef] = saleItem?.pricePerUnit ?? Mathf.RoundToInt(thingDef.BaseMarketValue);
                    priceBuffers[thingDef] = pendingPrices[thingDef].ToString();
                }
                quantityBuffers[thingDef] = Widgets.TextField(
                    new Rect(x, iy + 2, inputW - 4, 22),
                    quantityBuffers[thingDef], 6);
                int parsedQty;
                // A typed quantity above stock is reset to the stock each frame: with stock 12,
                // typing 50 becomes "12"; with stock 0 it becomes "0". Text that does not parse is
                // left as typed.
                if (int.TryParse(quantityBuffers[thingDef], out parsedQty) && parsedQty > stock)
                    quantityBuffers[thingDef] = stock > 0 ? stock.ToString() : "0";
                x += inputW;

                // 售价输入框
                priceBuffers[thingDef] = Widgets.TextField(
                    new Rect(x, iy + 2, priceW - 4, 22),
                    priceBuffers[thingDef], 6);
                // Price text is not checked here; ApplyChanges parses it when the player confirms.
                x += priceW;

                // 市值
                int baseValue = Mathf.RoundToInt(thingDef.BaseMarketValue);
                GUI.color = new Color(0.5f, 0.5f, 0.5f);
                Widgets.Label(new Rect(x, iy + 4, marketW, 20), $"${baseValue}");

                // Resets anchor and color so the next row and the text after the list draw
                // normally.
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = Color.white;
            }

            // The label is drawn inside the scroll view so it is positioned relative to viewRect.
            if (filteredItems.Count == 0)
            {
                Widgets.NoneLabelCenteredVertically(viewRect, "没有找到物品");
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Clears the list first and then re-adds only defs that have a quantity buffer, so a sale
        /// item whose row was never drawn is not carried over.
        /// </summary>
        private void ApplyChanges(LivestreamSalesManager manager)
        {
            // 清除之前上架的所有商品
            manager.salesItems.Clear();

            // 将缓冲区的数量应用到 salesItems
            foreach (var kvp in quantityBuffers)
            {
                var thingDef = kvp.Key;
                int count;
                // Zero, negative or unreadable quantities drop that def from sale.
                if (int.TryParse(kvp.Value, out count) && count > 0)
                {
                    // 不超过库存
                    int stock = (colonyItems != null && colonyItems.TryGetValue(thingDef, out int qty)) ? qty : 0;
                    // Mathf.Clamp caps at stock: with stock 0 the clamp gives 0, and the check
                    // below skips the def.
                    count = Mathf.Clamp(count, 1, stock);
                    if (count > 0)
                    {
                        int price = 0;
                        if (priceBuffers.ContainsKey(thingDef))
                            int.TryParse(priceBuffers[thingDef], out price);
                        // A price that does not parse (TryParse sets 0), or is not positive, falls
                        // back to the rounded market value.
                        if (price <= 0)
                            price = Mathf.RoundToInt(thingDef.BaseMarketValue);
                        manager.salesItems.Add(new SalesItem(thingDef, count, price));
                    }
                }
            }
        }

        /// <summary>
        /// Starts from colonyItems keys and adds any sale items that arrived after the last
        /// refresh.
        /// </summary>
        private List<ThingDef> GetFilteredItems()
        {
            var items = colonyItems.Keys.ToList();

            // 已有上架物品也加入（确保被删除的物品还能看到）
            var manager = LivestreamSalesManager.Instance;
            if (manager != null)
            {
                foreach (var si in manager.salesItems)
                {
                    if (!items.Contains(si.thingDef))
                        items.Add(si.thingDef);
                }
            }

            // The search is case-insensitive on both label and defName; an empty search keeps
            // every item.
            if (!string.IsNullOrEmpty(searchText))
            {
                string lower = searchText.ToLower();
                items = items.Where(d =>
                    (d.label?.ToLower().Contains(lower) ?? false) ||
                    (d.defName?.ToLower().Contains(lower) ?? false)).ToList();
            }

            // Highest stock comes first; items with 0 or no entry sink to the bottom.
            return items.OrderByDescending(d => colonyItems != null && colonyItems.TryGetValue(d, out int v) ? v : 0).ToList();
        }
    }
}
