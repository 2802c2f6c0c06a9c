/*
 * Draws the livestream sales window each frame in immediate-mode GUI: DoWindowContents stacks the
 * title field, status line, subscription box, item list and bottom buttons using a running y
 * offset, and passes one shared LivestreamSalesManager to every section. If the static Instance is
 * null, the window creates a manager and stores it there, so later frames and the picker window
 * work on the same object. Title and price fields write into the manager as soon as their text
 * changes. A subscription purchase first checks the silver on the current map, then opens
 * Dialog_Confirm, whose callback removes the silver and calls Subscribe.
 */
using RimWorld;
using Verse;
using UnityEngine;
using System.Linq;

namespace LanviTro
{
    /// <summary>
    /// LanviTro 带货管理窗口 - 独立主窗口
    /// </summary>
    public class Window_SalesManager : Window
    {
        /// <summary>
        /// Kept between frames so the item list stays scrolled where the player left it;
        /// BeginScrollView updates it through ref.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;
        /// <summary>
        /// Matches manager.salesItems index for index, so row i edits item i; it is rebuilt when
        /// its length no longer matches the list, and set to null after a row is deleted.
        /// </summary>
        private string[] priceInputs; // 存储每个物品的输入文本
        /// <summary>
        /// Null until the first frame, when it is seeded from the manager's title; after that the
        /// buffer is what the text field shows.
        /// </summary>
        private string titleInputBuffer; // 标题输入缓冲

        public override Vector2 InitialSize => new Vector2(780f, 520f);

        /// <summary>
        /// Game time keeps running, the camera still moves, and clicks outside the window still
        /// reach the map; Escape and Enter do not close it, so only the X or the close button does.
        /// </summary>
        public Window_SalesManager()
        {
            this.forcePause = false;
            this.doCloseX = true;
            this.draggable = true;
            this.preventCameraMotion = false;
            this.absorbInputAroundWindow = false;
            this.closeOnCancel = false;
            this.closeOnAccept = false;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // Creating the manager here means the sections below never see a null manager; storing
            // it in Instance lets GetColonyStock and the picker window find the same object.
            var manager = LivestreamSalesManager.Instance;
            if (manager == null)
            {
                manager = new LivestreamSalesManager();
                LivestreamSalesManager.Instance = manager;
            }

            // 标题
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 30), "LanviTro_SalesManagerTitle".Translate());
            Text.Font = GameFont.Small;

            // Content starts 35 pixels below the 30-pixel heading.
            float y = inRect.y + 35;

            // 带货标题输入
            Rect titleRect = new Rect(inRect.x, y, inRect.width, 24);
            Text.Font = GameFont.Tiny;
            GUI.color = new Color(0.7f, 0.7f, 0.7f);
            Widgets.Label(new Rect(titleRect.x, titleRect.y, 70, titleRect.height), "带货标题:");
            GUI.color = Color.white;
            // Seeding happens only while the buffer is null, so later changes to salesTitle made
            // elsewhere do not overwrite what the player is typing.
            if (titleInputBuffer == null) titleInputBuffer = manager.salesTitle ?? "";
            titleInputBuffer = Widgets.TextField(
                new Rect(titleRect.x + 72, titleRect.y + 1, titleRect.width - 74, 22),
                titleInputBuffer, 30);
            // Comparing against the null-coalesced title means a null title stays null until the
            // player actually types something; text is capped at 30 characters by the field above.
            if (titleInputBuffer != (manager.salesTitle ?? ""))
                manager.salesTitle = titleInputBuffer;
            Text.Font = GameFont.Small;
            y += 30;

            // 状态区
            Rect statusRect = new Rect(inRect.x, y, inRect.width, 24);
            DrawStatusSection(statusRect, manager);
            y += 30;

            // 观众订阅区
            Rect subRect = new Rect(inRect.x, y, inRect.width, 50);
            DrawSubscriptionSection(subRect, manager);
            y += 55;

            // 物品列表
            Rect labelRect = new Rect(inRect.x, y, inRect.width, 22);
            Widgets.Label(labelRect, "LanviTro_SalesItemsLabel".Translate());
            y += 25;

            // Width leaves 16 pixels for the scrollbar, and height leaves 45 pixels at the bottom
            // for the button row drawn at yMax - 35.
            Rect listRect = new Rect(inRect.x, y, inRect.width - 16, inRect.height - y - 45);
            DrawItemsList(listRect, manager);

            // 底部按钮
            Rect btnRect = new Rect(inRect.x, inRect.yMax - 35, inRect.width, 30);
            DrawBottomButtons(btnRect, manager);
        }

        private void DrawStatusSection(Rect rect, LivestreamSalesManager manager)
        {
            Text.Anchor = TextAnchor.MiddleLeft;

            // The label turns green while selling and gray otherwise.
            string statusKey = manager.isSelling ? "LanviTro_StatusSelling" : "LanviTro_StatusNotSelling";
            string statusText = statusKey.Translate().ToString();
            GUI.color = manager.isSelling ? Color.green : Color.gray;
            Widgets.Label(new Rect(rect.x, rect.y, 180, rect.height), statusText);
            GUI.color = Color.white;

            // A missing display building only adds a yellow warning here, but the same null check
            // also disables the start button.
            if (manager.display == null)
            {
                GUI.color = Color.yellow;
                Widgets.Label(new Rect(rect.x + 185, rect.y, rect.width - 185, rect.height),
                    "LanviTro_NoDisplayBuilding".Translate());
                GUI.color = Color.white;
            }

            Text.Anchor = TextAnchor.UpperLeft;
        }

        private void DrawSubscriptionSection(Rect rect, LivestreamSalesManager manager)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.1f, 0.1f, 0.15f, 0.5f));
            float x = rect.x + 8;
            float y = rect.y + 5;

            Text.Font = GameFont.Tiny;
            GUI.color = new Color(0.8f, 0.8f, 0.8f);
            Widgets.Label(new Rect(x, y, rect.width - 16, 18),
                "LanviTro_ShippingFee".Translate(manager.CurrentShippingFee) + " (" + "LanviTro_PerOrder".Translate() + ")");
            y += 20;

            // Fees are read by subscription type 0, 1 and 2, so the loop below needs this array to
            // have at least three entries.
            int[] fees = LivestreamSalesManager.ShippingFeeBySubscription;
            string[] labels = {
                "LanviTro_SubNone".Translate(),
                "LanviTro_SubMonthly".Translate() + " (500" + "LanviTro_Silver".Translate() + ")",
                "LanviTro_SubYearly".Translate() + " (5000" + "LanviTro_Silver".Translate() + ")"
            };

            // Three buttons, 150 pixels wide, placed every 155 pixels.
            for (int i = 0; i < 3; i++)
            {
                Rect btn = new Rect(x + i * 155, y, 150, 22);
                // A tier is highlighted only when it matches the stored type and its end tick is
                // still in the future, so an expired subscription highlights nothing.
                bool isActive = manager.subscriptionType == i &&
                                manager.subscriptionEndTick > Find.TickManager.TicksGame;
                Color oldCol = GUI.color;
                if (isActive)
                {
                    GUI.color = new Color(0.3f, 0.6f, 0.3f);
                    Widgets.DrawBoxSolid(btn, new Color(0.2f, 0.4f, 0.2f, 0.5f));
                }

                // The button text starts with that tier's fee from the array; the price shown in
                // brackets comes from the fixed text in labels.
                if (Widgets.ButtonText(btn, fees[i] + "LanviTro_Silver".Translate() + " - " + labels[i]))
                {
                    TrySubscribe(manager, i);
                }
                GUI.color = oldCol;
            }

            Text.Font = GameFont.Small;
            GUI.color = Color.white;

            if (manager.subscriptionEndTick > Find.TickManager.TicksGame)
            {
                // A RimWorld day is 60000 ticks, and integer division rounds down: 90000 ticks
                // left shows 1 day, and less than 60000 shows 0.
                int days = (manager.subscriptionEndTick - Find.TickManager.TicksGame) / 60000;
                Rect statusRect = new Rect(rect.x + 8, rect.yMax - 5, rect.width - 16, 16);
                GUI.color = Color.cyan;
                Text.Font = GameFont.Tiny;
                Widgets.Label(statusRect, "LanviTro_SubRemaining".Translate(days));
                Text.Font = GameFont.Small;
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Type 0 cancels right away at no cost; types 1 and 2 must pass a silver check against the
        /// current map before the confirmation dialog opens.
        /// </summary>
        private void TrySubscribe(LivestreamSalesManager manager, int type)
        {
            if (type == 0)
            {
                manager.Subscribe(0);
                Messages.Message("LanviTro_SubCancelled".Translate(), MessageTypeDefOf.NeutralEvent);
                return;
            }

            int cost = (type == 1) ? manager.monthlySubscriptionCost : manager.yearlySubscriptionCost;
            // Every silver stack listed on the current map counts, wherever it lies; no map or no
            // stacks gives the "not enough" message with a total of 0.
            var silvers = Find.CurrentMap?.listerThings?.ThingsOfDef(ThingDefOf.Silver);
            if (silvers == null || silvers.Count == 0)
            {
                Messages.Message("LanviTro_NotEnoughSilver".Translate(cost, 0), MessageTypeDefOf.RejectInput);
                return;
            }

            // Example: stacks of 300 and 250 give a total of 550, which passes a cost of 500.
            int totalSilver = silvers.Sum(s => s.stackCount);
            if (totalSilver < cost)
            {
                Messages.Message("LanviTro_NotEnoughSilver".Translate(cost, totalSilver), MessageTypeDefOf.RejectInput);
                return;
            }

            var dialog = new Dialog_Confirm(
                "LanviTro_SubConfirm".Translate(cost.ToString() + "LanviTro_Silver".Translate()),
                () =>
                {
                    try
                    {
                        // Silver is read again when the player confirms, so the stacks taken are
                        // the ones on the map at that moment.
                        var usable = Find.CurrentMap?.listerThings?.ThingsOfDef(ThingDefOf.Silver);
                        if (usable == null) return;
                        // Less silver than the cost at this moment takes nothing and grants nothing.
                        int silverNow = usable.Sum(s => s.stackCount);
                        if (silverNow < cost)
                        {
                            Messages.Message("LanviTro_NotEnoughSilver".Translate(cost, silverNow), MessageTypeDefOf.RejectInput);
                            return;
                        }
                        int remaining = cost;
                        var toDestroy = new System.Collections.Generic.List<Thing>();
                        // Loops over a copy of the lister's list, so splitting stacks inside the
                        // loop cannot change the collection being walked.
                        foreach (var t in usable.ToList())
                        {
                            if (remaining <= 0) break;
                            // Takes whole stacks until the last one, which is only split: for a
                            // cost of 500 and stacks of 300 and 400, it takes 300 and then 200,
                            // leaving 200 on the map.
                            int grab = Mathf.Min(t.stackCount, remaining);
                            toDestroy.Add(t.SplitOff(grab));
                            remaining -= grab;
                        }
                        // Destruction waits until splitting is finished; Vanish removes the silver
                        // without leaving anything behind.
                        foreach (var t in toDestroy)
                            t.Destroy(DestroyMode.Vanish);
                        manager.Subscribe(type);
                        Messages.Message("LanviTro_SubSuccess".Translate(), MessageTypeDefOf.PositiveEvent);
                    }
                    catch (System.Exception ex)
                    {
                        // An exception stops the rest of the callback, so Subscribe and the
                        // success message are skipped if anything earlier throws.
                        Log.Error($"[LanviTro] Subscribe failed: {ex}");
                    }
                }, true);
            Find.WindowStack.Add(dialog);
        }

        /// <summary>
        /// An empty list returns before BeginScrollView, so there is never a Begin without a
        /// matching End.
        /// </summary>
        private void DrawItemsList(Rect rect, LivestreamSalesManager manager)
        {
            if (manager.salesItems.Count == 0)
            {
                Widgets.NoneLabelCenteredVertically(rect, "LanviTro_NoItemsInDisplay".Translate());
                return;
            }

            // 背景
            Widgets.DrawBoxSolid(rect, new Color(0.08f, 0.08f, 0.1f, 0.5f));

            float rowHeight = 28f;
            // Rows are a fixed 28 pixels, so the scrolled area is count × 28 tall; for example, 5
            // items give 140.
            float viewHeight = manager.salesItems.Count * rowHeight;
            Rect viewRect = new Rect(0, 0, rect.width - 16, viewHeight);

            Widgets.BeginScrollView(rect, ref scrollPosition, viewRect);

            // 初始化输入框
            if (priceInputs == null || priceInputs.Length != manager.salesItems.Count)
            {
                // Seeds each field from that item's current price, so the fields show the stored
                // prices when first drawn.
                priceInputs = new string[manager.salesItems.Count];
                for (int i = 0; i < manager.salesItems.Count; i++)
                    priceInputs[i] = manager.salesItems[i].pricePerUnit.ToString();
            }

            for (int i = 0; i < manager.salesItems.Count; i++)
            {
                var item = manager.salesItems[i];
                float iy = i * rowHeight;
                Rect rowRect = new Rect(0, iy, viewRect.width, rowHeight - 2);

                // 交替底色
                if (i % 2 == 0)
                    Widgets.DrawBoxSolid(rowRect, new Color(0.15f, 0.15f, 0.2f, 0.3f));

                // 图标
                Texture2D icon = item.thingDef?.uiIcon;
                if (icon != null)
                    GUI.DrawTexture(new Rect(4, iy + 2, 22, 22), icon);

                // 物品名 - 带换行支持
                string label = item.thingDef?.label ?? "???";
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.MiddleLeft;
                Text.WordWrap = true;
                // rowHeight is 28 here, so labels get 200 pixels of width.
                float labelMaxW = rowHeight == 28 ? 200 : 140;
                float labelH = Text.CalcHeight(label, labelMaxW - 4);
                // The label box is at least 26 pixels tall and grows with wrapped text height.
                float nameRowH = Mathf.Max(rowHeight - 2, labelH + 4);
                Widgets.Label(new Rect(30, iy + 3, labelMaxW, nameRowH), label);
                // Word wrap is turned off again so other labels keep drawing on one line.
                Text.WordWrap = false;

                // 数量 + 库存
                float drawX = 30 + labelMaxW + 8;
                // Reads stock through the static Instance rather than the manager parameter, and
                // treats a null Instance as 0.
                int stock = LivestreamSalesManager.Instance?.GetColonyStock(item.thingDef) ?? 0;

                // 数量 x_N
                string countStr = $"x{item.Remaining}";
                // Two or fewer remaining turns the count red.
                GUI.color = item.Remaining <= 2 ? Color.red : new Color(0.7f, 0.7f, 0.7f);
                Widgets.Label(new Rect(drawX, iy + 3, 60, 22), countStr);
                drawX = 30 + labelMaxW + 8 + 60 + 5;

                // 库存说明 - 小标签
                GUI.color = stock < item.Remaining ? new Color(1f, 0.5f, 0.3f) : new Color(0.4f, 0.7f, 0.4f);
                // Orange means the colony holds less than the remaining sale count; green means
                // stock covers it.
                Text.Font = GameFont.Tiny;
                Widgets.Label(new Rect(drawX, iy + 5, 80, 18), $"[库存:{stock}]");
                Text.Font = GameFont.Small;
                drawX += 85;

                // 售价输入 - 带标签
                Rect priceLabelRect = new Rect(drawX, iy + 3, 50, 22);
                GUI.color = new Color(0.6f, 0.6f, 0.6f);
                Widgets.Label(priceLabelRect, "LanviTro_Price".Translate() + ":");
                GUI.color = Color.white;
                Rect priceRect = new Rect(drawX + 55, iy + 2, 65, 22);
                // The field allows up to 8 characters. Each frame where the text parses, SetPrice
                // is called with the value; text that does not parse, such as an empty field,
                // leaves the stored price unchanged.
                priceInputs[i] = Widgets.TextField(priceRect, priceInputs[i], 8);
                int parsed;
                if (int.TryParse(priceInputs[i], out parsed))
                    manager.SetPrice(item.thingDef, parsed);

                // 市场参考价
                int baseValue = Mathf.RoundToInt(item.thingDef?.BaseMarketValue ?? 0);
                GUI.color = new Color(0.5f, 0.5f, 0.5f);
                Text.Font = GameFont.Tiny;
                Widgets.Label(new Rect(drawX + 55 + 70, iy + 5, 90, 18),
                    $"({"LanviTro_MarketValue".Translate()}: {baseValue})");
                Text.Font = GameFont.Small;

                // 删除按钮
                Rect delBtn = new Rect(viewRect.width - 28, iy + 3, 24, 20);
                // Removing shifts later items down one index, so the loop stops for this frame and
                // priceInputs is set to null so the fields are rebuilt against the new indexes on
                // the next frame.
                if (Widgets.ButtonText(delBtn, "X"))
                {
                    manager.salesItems.RemoveAt(i);
                    priceInputs = null; // 重建输入
                    break;
                }

                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
            }

            // Anchor is reset after the scroll view as well, because the break above skips the
            // reset at the end of the loop.
            Widgets.EndScrollView();
            Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Lays out left to right: the picker button, then start or stop in the next two slots, and
        /// close pinned to the right edge.
        /// </summary>
        private void DrawBottomButtons(Rect rect, LivestreamSalesManager manager)
        {
            float btnW = 120;
            float spacing = 10;
            float startX = rect.x;

            // 选品上架按钮
            Rect pickerBtn = new Rect(startX, rect.y, btnW, rect.height);
            startX += btnW + spacing;

            if (Widgets.ButtonText(pickerBtn, "选品上架"))
            {
                Find.WindowStack.Add(new Window_ProductPicker());
            }

            Rect startBtn = new Rect(startX, rect.y, btnW, rect.height);
            Rect stopBtn = new Rect(startX + btnW + spacing, rect.y, btnW, rect.height);

            // 关闭按钮
            startX = rect.xMax - btnW;
            Rect closeBtn = new Rect(startX, rect.y, btnW, rect.height);

            // 开始/停止带货
            bool canSell = manager.display != null && manager.salesItems.Count > 0;
            // ButtonText is evaluated before canSell, so the grayed start button is still drawn; a
            // click on it does nothing until a display exists and at least one item is listed.
            if (!manager.isSelling)
            {
                if (!canSell)
                    GUI.color = new Color(0.5f, 0.5f, 0.5f);
                if (Widgets.ButtonText(startBtn, "LanviTro_StartSelling".Translate()) && canSell)
                {
                    manager.StartSelling();
                    Messages.Message("LanviTro_SellingStarted".Translate(), MessageTypeDefOf.PositiveEvent);
                }
                GUI.color = Color.white;
            }
            else
            {
                // The stop button uses the third slot, so start and stop appear in different
                // places.
                if (Widgets.ButtonText(stopBtn, "LanviTro_StopSelling".Translate()))
                {
                    manager.StopSelling();
                    Messages.Message("LanviTro_SellingStopped".Translate(), MessageTypeDefOf.NeutralEvent);
                }
            }

            // Closing only hides this window; the manager and its state stay in Instance.
            if (Widgets.ButtonText(closeBtn, "CloseButton".Translate()))
            {
                Close();
            }
        }
    }

    /// <summary>
    /// 通用确认对话框
    /// </summary>
    public class Dialog_Confirm : Window
    {
        /// <summary>
        /// Message shown centered in the dialog body.
        /// </summary>
        private string text;
        private System.Action confirmedAction;
        private bool destructive;

        public override Vector2 InitialSize => new Vector2(400, 150);

        /// <summary>
        /// Pauses the game while open; Escape or the X closes it without running the action.
        /// </summary>
        public Dialog_Confirm(string text, System.Action confirmedAction, bool destructive = false)
        {
            this.text = text;
            this.confirmedAction = confirmedAction;
            this.destructive = destructive;
            this.forcePause = true;
            this.doCloseX = true;
            this.closeOnCancel = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            float y = inRect.y + 10;
            // The text area leaves 50 pixels for the button row.
            Rect textRect = new Rect(inRect.x, y, inRect.width, inRect.height - 50);
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(textRect, text);
            Text.Anchor = TextAnchor.UpperLeft;

            float btnW = 100;
            float btnY = inRect.yMax - 35;

            Rect confirmBtn = new Rect(inRect.center.x - btnW - 10, btnY, btnW, 30);
            Rect cancelBtn = new Rect(inRect.center.x + 10, btnY, btnW, 30);

            // The action runs before Close, so messages it posts appear while the dialog is still
            // on the stack; a null action only closes the dialog.
            if (Widgets.ButtonText(confirmBtn, "Confirm".Translate()))
            {
                confirmedAction?.Invoke();
                Close();
            }
            if (Widgets.ButtonText(cancelBtn, "Cancel".Translate()))
            {
                Close();
            }
        }
    }
}
