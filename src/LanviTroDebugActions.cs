/*
 * Registers developer-menu actions under the LanviTro category for testing and inspecting the
 * simulated audience. One action offers a float menu of up to 20 viewers and makes the chosen one
 * speak. It goes through the AI provider when the network API is enabled and available, and
 * through a local template otherwise. Other actions show the viewer pool or the last AI exchange
 * in a message box, toggle forced appearance of stock viewers, and build a plain-text diagnostic
 * report that is copied to the clipboard. All of them read shared state through static Instance
 * properties and the settings class, and the class holds no fields of its own.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LudeonTK;
using RimWorld;
using UnityEngine;
using Verse;

namespace LanviTro
{
    [StaticConstructorOnStartup]
    public static class LanviTroDebugActions
    {
        [DebugAction("LanviTro", "测试角色弹幕 (Test Viewer Chat)", actionType = DebugActionType.Action)]
        public static void TestViewerChat()
        {
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null)
            {
                Messages.Message("LanviTro: No viewer pool", MessageTypeDefOf.RejectInput, true);
                return;
            }

            // Only the first 20 viewers are offered, in the order GetRegularViewers returns them.
            var viewers = pool.GetRegularViewers();
            if (viewers.Count == 0)
            {
                Messages.Message("LanviTro: No viewers in pool", MessageTypeDefOf.RejectInput, true);
                return;
            }

            var options = new List<FloatMenuOption>();
            foreach (var viewer in viewers.Take(20))
            {
                var freqLabel = ViewerFrequencyHelper.ToLabel(viewer.frequency);
                // A stock character is tagged [PRESET] even if it is also marked custom, because
                // that check comes first; ordinary viewers get no tag.
                string tag = viewer.isStockCharacter ? "[PRESET]" : viewer.isUserCustom ? "[CUSTOM]" : "";
                var label = $"{tag}{viewer.name} {viewer.ShortId} [{freqLabel}]";
                options.Add(new FloatMenuOption(label, () => TriggerTestMessage(viewer)));
            }

            // This only opens the menu; the message is sent later, when an option is clicked.
            Find.WindowStack.Add(new FloatMenu(options));
        }

        private static void TriggerTestMessage(ViewerIdentity viewer)
        {
            var comp = LiveChatGameComponent.Instance;
            if (comp == null) return;

            // Zeroing lastMessageTick makes the cooldown checks in this file see elapsed time
            // equal to the whole game tick count. The viewer therefore shows as READY once the
            // game has run past its cooldown.
            viewer.lastMessageTick = 0;

            // Both the setting and the provider's availability must hold. Otherwise the message is
            // built locally and added to the chat straight away instead of being requested.
            if (LanviTroSettings.UseNetworkAPI && AIProviderManager.IsAvailable)
            {
                // The AI path picks one of four categories at random, while the local path always
                // uses Exclaim.
                string[] aiCategories = { "Praise", "Mock", "Tease", "Exclaim" };
                string category = aiCategories.RandomElement();
                AIProviderManager.RequestMessageAs(viewer, category);
                Messages.Message($"LanviTro: Sent AI request as {viewer.name} ({viewer.ShortId})", 
                    MessageTypeDefOf.PositiveEvent, true);
            }
            else
            {
                var msg = LocalTemplateProvider.GetRandomMessageForCategory("Exclaim");
                // Tints white 30% of the way toward gold: (1, 1, 1) and (1, 0.85, 0.2) give (1,
                // 0.955, 0.76).
                var color = Color.Lerp(Color.white, new Color(1f, 0.85f, 0.2f), 0.3f);
                comp.AddMessage(new ChatMessage(viewer.name, msg, color, isAI: false,
                    viewerId: viewer.ShortId, category: "Exclaim"));
                Messages.Message($"LanviTro: Sent local message as {viewer.name} ({viewer.ShortId})", 
                    MessageTypeDefOf.PositiveEvent, true);
            }
        }

        [DebugAction("LanviTro", "显示观众池状态 (Show Viewer Pool)", actionType = DebugActionType.Action)]
        public static void ShowViewerPoolStatus()
        {
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null)
            {
                Messages.Message("LanviTro: No viewer pool", MessageTypeDefOf.RejectInput, true);
                return;
            }

            // Unlike the test action, an empty pool is not rejected here; the header then reports
            // 0 viewers and no entries follow.
            var viewers = pool.GetRegularViewers();
            var sb = new StringBuilder();
            sb.AppendLine($"=== LanviTro Viewer Pool ({viewers.Count} viewers) ===");
            sb.AppendLine($"Total followers: {pool.TotalFollowers}");
            sb.AppendLine();
            
            // The tick is read once, so every entry is measured against the same moment.
            int tick = Find.TickManager.TicksGame;
            // Viewers are sorted by highest weight first, with ties broken by most messages.
            foreach (var v in viewers.OrderByDescending(v => v.GetWeight()).ThenByDescending(v => v.messageCount))
            {
                string type = v.isStockCharacter ? "[PRESET]" : v.isUserCustom ? "[CUSTOM]" : "";
                string freq = ViewerFrequencyHelper.ToLabel(v.frequency);
                int cooldown = ViewerFrequencyHelper.GetCooldownTicks(v.frequency);
                int delta = tick - v.lastMessageTick;
                // Remaining ticks are divided by 60 with integer division for the seconds label. A
                // cooldown of 1200 with 300 ticks elapsed gives (1200 - 300) / 60 = CD:15s, and at
                // or past the cooldown the viewer shows READY.
                string cd = delta < cooldown ? $"CD:{(cooldown - delta) / 60}s" : "READY";
                
                sb.AppendLine($"{type}{v.GetRankIcon()}{v.name} {v.ShortId}");
                sb.AppendLine($"  freq={freq} weight={v.GetWeight()} {cd}");
                sb.AppendLine($"  msgs={v.messageCount} favor={v.favor} tips={v.totalTips} rank={v.GetRankLabel()}");
                if (!string.IsNullOrEmpty(v.viewerType)) sb.AppendLine($"  type={v.viewerType}");
                if (!string.IsNullOrEmpty(v.personality))
                {
                    // Personalities longer than 60 characters are cut to their first 60 plus an
                    // ellipsis; the diagnostic report cuts at 80 instead.
                    string p = v.personality.Length > 60 ? v.personality.Substring(0, 60) + "..." : v.personality;
                    sb.AppendLine($"  personality={p}");
                }
                sb.AppendLine();
            }

            Find.WindowStack.Add(new Dialog_MessageBox(sb.ToString(), "OK"));
        }

        [DebugAction("LanviTro", "显示最近AI请求 (Show Last AI Request)", actionType = DebugActionType.Action)]
        public static void ShowLastAIRequest()
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== LanviTro Last AI Request ===");
            // The dump is shown if at least one prompt is non-empty, and each missing field then
            // prints its own placeholder.
            if (string.IsNullOrEmpty(AIProviderManager.LastSystemPrompt) && string.IsNullOrEmpty(AIProviderManager.LastUserPrompt))
            {
                sb.AppendLine("(No AI request has been made yet)");
            }
            else
            {
                sb.AppendLine($"--- Viewer ID: {AIProviderManager.LastViewerId ?? "(none)"} ---");
                sb.AppendLine();
                sb.AppendLine("--- System Prompt ---");
                sb.AppendLine(AIProviderManager.LastSystemPrompt ?? "(null)");
                sb.AppendLine();
                sb.AppendLine("--- User Prompt ---");
                sb.AppendLine(AIProviderManager.LastUserPrompt ?? "(null)");
                sb.AppendLine();
                sb.AppendLine("--- Raw Response ---");
                sb.AppendLine(AIProviderManager.LastRawResponse ?? "(no response yet)");
                sb.AppendLine();
                sb.AppendLine("--- Cleaned Response ---");
                sb.AppendLine(AIProviderManager.LastCleanedResponse ?? "(no cleaned response yet)");
            }

            Find.WindowStack.Add(new Dialog_MessageBox(sb.ToString(), "OK"));
        }

        [DebugAction("LanviTro", "预设角色100%出现 (Force Stock Viewers)", actionType = DebugActionType.Action)]
        public static void ForceStockViewersOn()
        {
            // The flag is set first and the sync then runs at once. With no pool instance, only
            // the flag changes, yet the confirmation message still appears.
            ViewerPoolWorldComponent.DebugForceStockViewers = true;
            ViewerPoolWorldComponent.Instance?.SyncStockViewers();
            Messages.Message("LanviTro: 预设角色已设为100%出现，已立即同步", MessageTypeDefOf.PositiveEvent, true);
        }

        [DebugAction("LanviTro", "恢复正常出现概率 (Reset Spawn Rates)", actionType = DebugActionType.Action)]
        public static void ForceStockViewersOff()
        {
            // The flag is cleared before the pool removal runs, and a missing pool again leaves
            // only the flag changed.
            ViewerPoolWorldComponent.DebugForceStockViewers = false;
            ViewerPoolWorldComponent.Instance?.RemoveForceSpawnedStockViewers();
            Messages.Message("LanviTro: 预设角色出现概率已恢复正常，未达概率的角色已移除", MessageTypeDefOf.NeutralEvent, true);
        }

        [DebugAction("LanviTro", "导出诊断报告 (Export Diagnostics)", actionType = DebugActionType.Action)]
        public static void ExportDiagnostics()
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== LanviTro Diagnostic Report ===");
            sb.AppendLine($"Generated: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // Prints -1 when Find.TickManager is null.
            sb.AppendLine($"Game tick: {Find.TickManager?.TicksGame ?? -1}");
            sb.AppendLine();

            sb.AppendLine("--- Settings ---");
            sb.AppendLine($"ChatEnabled={LanviTroSettings.ChatEnabled}");
            sb.AppendLine($"TipsEnabled={LanviTroSettings.TipsEnabled}");
            sb.AppendLine($"UseNetworkAPI={LanviTroSettings.UseNetworkAPI}");
            sb.AppendLine($"APIProvider={LanviTroSettings.APIProvider}");
            sb.AppendLine($"APIModel={LanviTroSettings.APIModel ?? "(empty)"}");
            // The endpoint is reported only as set or empty, and the API key only by its length,
            // so neither value appears in the copied text.
            sb.AppendLine($"EndpointUrl={(string.IsNullOrEmpty(LanviTroSettings.EndpointUrl) ? "(empty)" : "(set)")}");
            sb.AppendLine($"APIKey={(!string.IsNullOrEmpty(LanviTroSettings.APIKey) ? "(set, " + LanviTroSettings.APIKey.Length + " chars)" : "(empty)")}");
            sb.AppendLine($"ChatDensity={LanviTroSettings.ChatDensity}");
            sb.AppendLine($"TipChance={LanviTroSettings.TipChance}");
            sb.AppendLine($"MaxMessagesOnScreen={LanviTroSettings.MaxMessagesOnScreen}");
            sb.AppendLine($"AIRequestInterval={LanviTroSettings.AIRequestInterval}");
            sb.AppendLine($"PlayerName={LanviTroSettings.PlayerName ?? "(empty)"}");
            sb.AppendLine($"RimTalkIntegration={LanviTroSettings.RimTalkIntegrationEnabled}");
            sb.AppendLine($"RimChatIntegration={LanviTroSettings.RimChatIntegrationEnabled}");
            sb.AppendLine();

            sb.AppendLine("--- Compat ---");
            sb.AppendLine($"Phinix loaded={Compat.PhinixBridge.IsPhinixLoaded()}");
            sb.AppendLine($"Phinix connected={Compat.PhinixBridge.IsPhinixConnected()}");
            sb.AppendLine($"Phinix displayName={Compat.PhinixBridge.GetPlayerDisplayName() ?? "(null)"}");
            sb.AppendLine();

            var pool = ViewerPoolWorldComponent.Instance;
            sb.AppendLine("--- Viewer Pool ---");
            if (pool == null)
            {
                sb.AppendLine("Pool instance is NULL");
            }
            else
            {
                var allViewers = pool.GetRegularViewers();
                sb.AppendLine($"Viewer count: {allViewers.Count}");
                sb.AppendLine($"Total followers: {pool.TotalFollowers}");
                int stockCount = allViewers.Count(v => v.isStockCharacter);
                int customCount = allViewers.Count(v => v.isUserCustom);
                int normalCount = allViewers.Count(v => !v.isStockCharacter && !v.isUserCustom);
                sb.AppendLine($"Stock={stockCount} Custom={customCount} Normal={normalCount}");
                // Every enum value is seeded with 0 first. This lets the fixed line below index
                // Rare, Normal, Active and Spammer even when no viewer has that frequency.
                var freqCounts = new System.Collections.Generic.Dictionary<ViewerFrequency, int>();
                foreach (ViewerFrequency f in System.Enum.GetValues(typeof(ViewerFrequency)))
                    freqCounts[f] = 0;
                foreach (var v in allViewers)
                    freqCounts[v.frequency]++;
                sb.AppendLine($"Rare={freqCounts[ViewerFrequency.Rare]} Normal={freqCounts[ViewerFrequency.Normal]} Active={freqCounts[ViewerFrequency.Active]} Spammer={freqCounts[ViewerFrequency.Spammer]}");
                // Uses the same readiness rule as the per-viewer lines: the ticks elapsed since
                // the last message must reach the cooldown for that frequency.
                int readyCount = allViewers.Count(v => Find.TickManager.TicksGame - v.lastMessageTick >= ViewerFrequencyHelper.GetCooldownTicks(v.frequency));
                sb.AppendLine($"Ready to speak: {readyCount}/{allViewers.Count}");
                sb.AppendLine();
                sb.AppendLine("--- Viewer Details ---");
                int tick = Find.TickManager.TicksGame;
                foreach (var v in allViewers.OrderByDescending(v => v.GetWeight()))
                {
                    // Here an unmarked viewer is labelled NORMAL, and the raw frequency and rank
                    // values are printed rather than the labels the pool dialog uses.
                    string type = v.isStockCharacter ? "PRESET" : v.isUserCustom ? "CUSTOM" : "NORMAL";
                    int cooldown = ViewerFrequencyHelper.GetCooldownTicks(v.frequency);
                    int delta = tick - v.lastMessageTick;
                    string canSpeak = delta >= cooldown ? "READY" : $"CD {(cooldown - delta) / 60}s";
                    sb.AppendLine($"[{type}] {v.name} {v.ShortId} freq={v.frequency} wt={v.GetWeight()} {canSpeak} msgs={v.messageCount} favor={v.favor} tips={v.totalTips} rank={v.rank}");
                    if (!string.IsNullOrEmpty(v.viewerType)) sb.AppendLine($"  type={v.viewerType}");
                    if (!string.IsNullOrEmpty(v.personality))
                    {
                        string p = v.personality.Length > 80 ? v.personality.Substring(0, 80) + "..." : v.personality;
                        sb.AppendLine($"  personality={p}");
                    }
                }
            }
            sb.AppendLine();

            var comp = LiveChatGameComponent.Instance;
            sb.AppendLine("--- Chat Component ---");
            if (comp == null)
            {
                sb.AppendLine("Instance is NULL");
            }
            else
            {
                // A null message list is reported as 0.
                sb.AppendLine($"Messages on screen: {comp.messages?.Count ?? 0}");
                sb.AppendLine($"Spam mode: {comp.spamMode}");
                sb.AppendLine($"AudienceSim: {(comp.audienceSimulator != null ? "present" : "NULL")}");
                if (comp.audienceSimulator != null)
                {
                    // P0 formats the normalized heat as a whole percentage, so 0.456 prints as
                    // about 46%.
                    sb.AppendLine($"Heat: {comp.audienceSimulator.HeatNormalized:P0}");
                }
            }
            sb.AppendLine();

            sb.AppendLine("--- Stock Viewer Defs ---");
            // Lists every loaded StockViewerDef, whether or not that viewer is currently in the
            // pool.
            var defs = DefDatabase<StockViewerDef>.AllDefs.ToList();
            sb.AppendLine($"Total defs: {defs.Count}");
            foreach (var def in defs)
            {
                sb.AppendLine($"  {def.defName}: nick={def.nickname} freq={def.frequency} spawnChance={def.spawnChance}");
            }
            sb.AppendLine();

            sb.AppendLine("--- Last AI Request ---");
            // Only the system prompt decides whether this section has content, unlike
            // ShowLastAIRequest, which also accepts a user prompt on its own.
            if (string.IsNullOrEmpty(AIProviderManager.LastSystemPrompt))
            {
                sb.AppendLine("(No AI request made yet)");
            }
            else
            {
                sb.AppendLine($"ViewerId: {AIProviderManager.LastViewerId ?? "(none)"}");
                sb.AppendLine($"System prompt length: {AIProviderManager.LastSystemPrompt.Length}");
                sb.AppendLine($"User prompt length: {AIProviderManager.LastUserPrompt?.Length ?? 0}");
                string rawResponse = AIProviderManager.LastRawResponse ?? "(none)";
                // The raw response is cut to at most 200 characters; Math.Min keeps Substring in
                // range for shorter text, including the (none) placeholder.
                sb.AppendLine($"Raw response: {rawResponse.Substring(0, System.Math.Min(200, rawResponse.Length))}");
                sb.AppendLine($"Cleaned response: {AIProviderManager.LastCleanedResponse ?? "(none)"}");
                sb.AppendLine($"Consecutive failures: (check log for [LanviTro] warnings)");
            }

            string report = sb.ToString();
            // The full report goes to the system clipboard, and only its length is written to the
            // log.
            GUIUtility.systemCopyBuffer = report;
            Log.Message($"[LanviTro] Diagnostic report exported ({report.Length} chars)");
            Messages.Message("LanviTro: 诊断报告已复制到剪贴板，可粘贴发送给作者", MessageTypeDefOf.PositiveEvent, true);
        }
    }
}
