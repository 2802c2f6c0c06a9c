/*
 * Holds the player's listed products and runs the simulated sales. SalesItem tracks a product's
 * listed quantity, unit price and units sold. LivestreamSalesManager keeps the list, the selling
 * flag, the linked display and the subscription that sets the shipping fee. StartSelling prunes
 * sold-out entries and posts chat lines; each TrySellItem call rolls a purchase chance from
 * audience heat, market value and price, and on success removes one unit from colony storage,
 * records the sale and drops silver net of the fee.
 */
using RimWorld;
using Verse;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanviTro
{
    /// <summary>
    /// The count field is the quantity offered for sale, not colony stock; Remaining is count minus
    /// soldCount.
    /// </summary>
    public class SalesItem : IExposable
    {
        public ThingDef thingDef;
        public int count;
        public int pricePerUnit;
        public int soldCount;

        public SalesItem() { }

        public SalesItem(ThingDef def, int count, int price)
        {
            this.thingDef = def;
            this.count = count;
            this.pricePerUnit = price;
            this.soldCount = 0;
        }

        public int Remaining => count - soldCount;
        /// <summary>
        /// For example, price 20 with count 5 and 2 sold gives 20 × 3 = 60.
        /// </summary>
        public int TotalValue => pricePerUnit * Remaining;
        public bool IsSoldOut => Remaining <= 0;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref thingDef, "thingDef");
            Scribe_Values.Look(ref count, "count", 0);
            Scribe_Values.Look(ref pricePerUnit, "pricePerUnit", 0);
            Scribe_Values.Look(ref soldCount, "soldCount", 0);
        }
    }

    public class LivestreamSalesManager : IExposable
    {
        public static LivestreamSalesManager Instance { get; set; }
        public Building_LivestreamDisplay display;
        public List<SalesItem> salesItems = new List<SalesItem>();
        public bool isSelling = false;
        public string salesTitle = "";
        public int baseShippingFee = 10;
        public int subscriptionType = 0;
        public int subscriptionEndTick = 0;
        public int monthlySubscriptionCost = 500;
        public int yearlySubscriptionCost = 5000;

        /// <summary>
        /// Every new manager, including one built by the loader, replaces the static Instance.
        /// </summary>
        public LivestreamSalesManager() { Instance = this; }

        /// <summary>
        /// Indexed by subscriptionType: 0 gives 10, 1 gives 2, 2 gives 1.
        /// </summary>
        public static readonly int[] ShippingFeeBySubscription = { 10, 2, 1 };
        /// <summary>
        /// With no TickManager the lifted comparison is false, so the base fee applies. After the
        /// end tick passes, the base fee returns even though subscriptionType keeps its value.
        /// </summary>
        public int CurrentShippingFee => Find.TickManager?.TicksGame < subscriptionEndTick ? ShippingFeeBySubscription[subscriptionType] : baseShippingFee;

        public void SetDisplay(Building_LivestreamDisplay display) { this.display = display; }

        public int GetColonyStock(ThingDef def)
        {
            // Uses the display's map first and falls back to the current map.
            var map = display?.Map ?? Find.CurrentMap;
            if (map == null) return 0;
            return map.listerThings.ThingsOfDef(def).Where(t => t.Spawned && IsInPlayerStorage(t)).Sum(t => t.stackCount);
        }

        /// <summary>
        /// Accepts a thing held by a slot group parent, carried by a colonist who is not downed, or
        /// sitting on a cell that belongs to a slot group.
        /// </summary>
        private static bool IsInPlayerStorage(Thing thing)
        {
            var holder = thing.ParentHolder;
            if (holder is ISlotGroupParent) return true;
            if (holder is Pawn pawn && pawn.IsColonist && !pawn.Downed) return true;
            if (thing.Spawned && thing.Position.GetSlotGroup(thing.Map) != null) return true;
            return false;
        }

        public void SetPrice(ThingDef def, int price)
        {
            var item = salesItems.FirstOrDefault(s => s.thingDef == def);
            // Negative prices become 0, an unlisted def is ignored, and only the first matching
            // entry changes.
            if (item != null) item.pricePerUnit = Mathf.Max(0, price);
        }

        public void StartSelling()
        {
            isSelling = true;
            // Pruning first keeps sold-out entries out of the chat announcement.
            RemoveOutOfStockItems();
            
            if (LiveChatGameComponent.Instance != null && salesItems.Count > 0)
            {
                // Names at most three items, e.g. "steel(5银)", and appends an ellipsis when more
                // are listed.
                var itemNames = salesItems.Take(3).Select(s => $"{s.thingDef.label}({s.pricePerUnit}银)").ToArray();
                string itemStr = string.Join(", ", itemNames);
                if (salesItems.Count > 3) itemStr += "...";
                
                string titleStr = !string.IsNullOrEmpty(salesTitle) ? $"【{salesTitle}】" : "";
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage("系统", $"[SELL] {titleStr}主播开始带货！商品：{itemStr}", new Color(1f, 0.8f, 0.3f), false, false, null, "Event"));
                
                for (int i = 0; i < 5; i++)
                {
                    string response = new[] { "主播带货了！", "买买买！", "这个价格合适吗？", "准备下单", "上链接！" }.RandomElement();
                    string name = UsernameGenerator.GenerateUsername(out Color nameColor, null);
                    LiveChatGameComponent.Instance.AddMessage(new ChatMessage(name, response, new Color(0.7f, 0.7f, 0.7f), false, false, null, "Exclaim"));
                }
                
                // Each announced start raises audience heat by 0.2.
                LiveChatGameComponent.Instance.audienceSimulator?.AddHeat(0.2f);
            }
        }

        public void StopSelling()
        {
            isSelling = false;
        }

        private void RemoveOutOfStockItems()
        {
            // Walking backwards keeps RemoveAt from skipping the element after each removal.
            for (int i = salesItems.Count - 1; i >= 0; i--)
                if (salesItems[i].IsSoldOut) salesItems.RemoveAt(i);
        }

        public bool TrySellItem(SalesItem item, string buyerName)
        {
            if (item == null || item.IsSoldOut) return false;
            
            var marketValue = Mathf.RoundToInt(item.thingDef.BaseMarketValue);
            var price = item.pricePerUnit;
            
            // Heat counts as 0 when no chat component or simulator exists.
            var heatBoost = LiveChatGameComponent.Instance?.audienceSimulator?.HeatNormalized ?? 0f;
            // Cheaper goods score higher: market value 100 gives 0.8, and 500 or more gives 0.
            var priceScore = Mathf.Clamp01(1f - (marketValue / 500f));
            // A price of 0 or below scores 2; otherwise the market-to-price ratio is capped at 1.
            var valueScore = price <= 0 ? 2f : Mathf.Clamp01((float)marketValue / price);
            
            // Example: heat 0.5, market 100, price 200 gives 0.2 + 0.24 + 0.15 = 0.59. The result
            // is capped at 0.9, so no roll is certain.
            var purchaseProbability = Mathf.Min(Mathf.Clamp01(heatBoost * 0.4f + priceScore * 0.3f + valueScore * 0.3f), 0.9f);
            
            if (Rand.Chance(purchaseProbability))
            {
                // Stock is taken before the sale is recorded. If the colony lacks a unit, the call
                // returns false with no chat refusal.
                if (!TryDeductFromColony(item.thingDef, 1)) return false;
                
                item.soldCount++;
                // Income is floored at 0: price 5 with fee 10 yields 0, and DeliverSilver then
                // drops nothing.
                var netIncome = price - CurrentShippingFee;
                if (netIncome < 0) netIncome = 0;
                DeliverSilver(netIncome);
                
                if (LiveChatGameComponent.Instance != null)
                {
                    var priceText = price == 0 ? "免费送" : $"{price}银";
                    LiveChatGameComponent.Instance.AddMessage(new ChatMessage(buyerName, $"已下单 {item.thingDef.label}！{priceText}", new Color(0.3f, 1f, 0.5f), false, false, null, "Event"));
                    Messages.Message($"{buyerName} 购买了 {item.thingDef.label}" + (price > 0 ? $" ({price}银)" : " (免费)"), MessageTypeDefOf.PositiveEvent, true);
                }
                
                // The entry leaves the list once its listed quantity is used up.
                if (item.IsSoldOut) salesItems.Remove(item);
                return true;
            }
            else
            {
                if (LiveChatGameComponent.Instance != null)
                {
                    // Harsher refusals appear when price exceeds 1.5 times market value, e.g.
                    // market 100 with price 151.
                    var refuseText = price > marketValue * 1.5f ? 
                        new[] { "这也太贵了吧", "抢劫啊", "主播你在想什么", "价格不合适", "再便宜点？" }.RandomElement() : 
                        new[] { "再考虑一下", "看看其他的", "算了暂时不买", "下次再说" }.RandomElement();
                    LiveChatGameComponent.Instance.AddMessage(new ChatMessage(buyerName, refuseText, new Color(0.6f, 0.6f, 0.6f), false, false, null, "Tease"));
                }
                return false;
            }
        }

        private bool TryDeductFromColony(ThingDef def, int count)
        {
            var map = display?.Map ?? Find.CurrentMap;
            if (map == null) return false;
            
            var colonyStock = map.listerThings.ThingsOfDef(def).Where(t => t.Spawned && IsInPlayerStorage(t)).ToList();
            // Total stock is checked before any stack is split, so a short supply takes nothing.
            if (colonyStock.Sum(t => t.stackCount) < count) return false;
            
            int remaining = count;
            var toDeduct = new List<Thing>();
            
            foreach (var thing in colonyStock)
            {
                if (remaining <= 0) break;
                int take = Mathf.Min(thing.stackCount, remaining);
                // Takes only what is still needed from each stack and leaves the rest of that
                // stack in place.
                toDeduct.Add(thing.SplitOff(take));
                remaining -= take;
            }
            
            foreach (var thing in toDeduct) thing.Destroy(DestroyMode.Vanish);
            return true;
        }

        private void DeliverSilver(int amount)
        {
            // Zero or negative amounts produce neither a silver drop nor a letter.
            if (amount <= 0) return;
            var map = display?.Map ?? Find.CurrentMap;
            if (map == null) return;
            
            var dropCell = SafeDropHelper.GetBestDropCell(map);
            // Falls back to the display's position; with no display the cell stays invalid.
            if (!dropCell.IsValid)
                dropCell = display?.Position ?? IntVec3.Invalid;
            
            SafeDropHelper.SafeDropSilver(map, amount, dropCell);
            Find.LetterStack.ReceiveLetter("LanviTro_SalesIncomeLabel".Translate(), "LanviTro_SalesIncomeText".Translate(amount), LetterDefOf.PositiveEvent, new LookTargets(dropCell, map));
        }

        public void Subscribe(int type)
        {
            // Type 0 leaves subscriptionEndTick as it was, so while that tick is still ahead the
            // fee comes from index 0, which is 10.
            subscriptionType = type;
            int cost;
            switch (type)
            {
                case 1: cost = monthlySubscriptionCost; break;
                case 2: cost = yearlySubscriptionCost; break;
                default: cost = 0; break;
            }
            if (cost > 0)
            {
                // 60000 ticks make one day: type 1 sets the end 60000 ticks ahead and type 2 sets
                // it 3,600,000 ticks ahead. For example, type 2 at tick 100000 ends at tick
                // 3,700,000.
                int days = type == 1 ? 1 : 60;
                subscriptionEndTick = Find.TickManager.TicksGame + days * 60000;
            }
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref salesItems, "salesItems", LookMode.Deep);
            Scribe_References.Look(ref display, "display");
            Scribe_Values.Look(ref isSelling, "isSelling", false);
            Scribe_Values.Look(ref salesTitle, "salesTitle", "");
            Scribe_Values.Look(ref baseShippingFee, "baseShippingFee", 10);
            Scribe_Values.Look(ref subscriptionType, "subscriptionType", 0);
            Scribe_Values.Look(ref subscriptionEndTick, "subscriptionEndTick", 0);
            
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (salesItems == null) salesItems = new List<SalesItem>();
                // Entries whose def could not be resolved on load are dropped, so later code can
                // read thingDef without null checks.
                salesItems.RemoveAll(item => item.thingDef == null);
                // A saved selling flag is cleared when the display reference did not resolve.
                if (display == null) isSelling = false;
            }
        }
    }
}
