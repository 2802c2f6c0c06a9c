/*
 * Links a placed building to the shared sales manager singleton. It registers itself when spawned
 * or loaded, and when removed it clears that link and stops selling. While the manager is selling
 * it puffs air every 300 ticks and adds selling status, shipping fee and listed product count to
 * its inspect text. Its gizmos open the product picker and start or stop selling through the
 * manager; all sales state lives on LivestreamSalesManager.Instance, and the building keeps only a
 * tick counter.
 */
using RimWorld;
using Verse;
using System.Collections.Generic;

namespace LanviTro
{
    public class Building_LivestreamDisplay : Building
    {
        private int tickCounter;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            // If no manager exists yet, nothing is registered here; the PostLoadInit step in
            // ExposeData registers again on load.
            LivestreamSalesManager.Instance?.SetDisplay(this);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // The link is cleared only when this building is the registered display, so removing a
            // second display leaves the active one selling.
            if (LivestreamSalesManager.Instance?.display == this)
            {
                LivestreamSalesManager.Instance.display = null;
                LivestreamSalesManager.Instance.StopSelling();
            }
            base.DeSpawn(mode);
        }

        protected override void Tick()
        {
            base.Tick();
            tickCounter++;
            // The counter rises once per tick, so the puff fires on every 300th tick. The Map
            // check skips the effect when the building has no map.
            if (LivestreamSalesManager.Instance?.isSelling == true && tickCounter % 300 == 0 && Map != null)
            {
                FleckMaker.ThrowAirPuffUp(DrawPos, Map);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // The counter is saved so the puff cadence carries on after loading instead of
            // restarting from zero.
            Scribe_Values.Look(ref tickCounter, "tickCounter", 0);
            // PostLoadInit runs after references resolve, so the display registers itself with
            // whichever manager exists after loading.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                LivestreamSalesManager.Instance?.SetDisplay(this);
            }
        }

        public override string GetInspectString()
        {
            var baseStr = base.GetInspectString();
            var manager = LivestreamSalesManager.Instance;
            if (manager?.isSelling == true)
            {
                baseStr += "\n" + "LanviTro_CurrentlySelling".Translate();
                baseStr += "\n" + "LanviTro_ShippingFee".Translate(manager.CurrentShippingFee);
                baseStr += "\n" + $"上架商品: {manager.salesItems.Count}种";
            }
            else
            {
                baseStr += "\n" + "点击「选品上架」添加商品";
            }
            return baseStr;
        }
        
        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var gizmo in base.GetGizmos())
                yield return gizmo;

            var manager = LivestreamSalesManager.Instance;
            yield return new Command_Action
            {
                defaultLabel = "选品上架",
                icon = ContentFinder<UnityEngine.Texture2D>.Get("UI/Widgets/ProductPicker"),
                action = () => { Find.WindowStack.Add(new Window_ProductPicker()); }
            };
            // Only one of the two toggle buttons is offered, chosen by the current selling flag.
            if (manager != null && manager.isSelling)
            {
                yield return new Command_Action
                {
                    defaultLabel = "停止带货",
                    icon = ContentFinder<UnityEngine.Texture2D>.Get("UI/Widgets/StopSelling"),
                    action = () => { manager.StopSelling(); Messages.Message("已停止带货", MessageTypeDefOf.NeutralEvent); }
                };
            }
            else
            {
                // This branch is also taken when no manager exists; then one is made (it sets Instance).
                yield return new Command_Action
                {
                    defaultLabel = "开始带货",
                    icon = ContentFinder<UnityEngine.Texture2D>.Get("UI/Widgets/StartSelling"),
                    action = () => { (manager ?? new LivestreamSalesManager()).StartSelling(); Messages.Message("开始带货！", MessageTypeDefOf.PositiveEvent); }
                };
            }
        }
    }
}
