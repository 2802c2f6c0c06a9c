/*
 * Turns game events into simulated viewer chat lines by asking a configured chat-completions
 * service for text in the background and falling back to local templates when that fails. A
 * request passes the IsAvailable gate, which checks the network setting, the single-request flag,
 * the failure cooldown and the minimum interval. The prompts are built on the calling thread and
 * the HTTP work runs on a thread-pool worker. The worker hands finished ChatMessage objects and
 * notices back through concurrent queues, and ConsumeCompletedMessages drains them on the main
 * thread with a tick throttle. Failures raise a shared counter that drives a growing cooldown. A
 * background probe of a local companion service can override the endpoint and key that requests
 * use. GameEventInfo at the end is a plain holder for an event's type, score, map and context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using UnityEngine.Networking;
using Verse;

namespace LanviTro
{
    // AI提供商管理
    public static class AIProviderManager
    {
        // 请求状态
        private static float lastRequestTime = 0f;
        /// <summary>
        /// Failed requests in a row. Success and a passing TestConnection reset it to 0; at 3 or
        /// more, the cooldown below can block requests.
        /// </summary>
        private static int consecutiveFailures = 0;
        /// <summary>
        /// Time.time at which the cooldown ends. It is only consulted while consecutiveFailures is
        /// 3 or more, so a stale value is harmless after a reset.
        /// </summary>
        private static float failureCooldownEnd = 0f;
        /// <summary>
        /// Set before the worker is queued and cleared on every worker exit (success, empty reply,
        /// exception), so IsAvailable lets at most one request run at a time.
        /// </summary>
        private static bool requestInFlight = false;

        // 最近一次请求/响应（供弹窗展示和调试）
        private static string lastSystemPrompt = "";
        private static string lastUserPrompt = "";
        /// <summary>
        /// Written from the worker thread and may be null when the request produced nothing, so
        /// readers of LastRawResponse must allow null.
        /// </summary>
        private static string lastRawResponse = "";
        private static string lastCleanedResponse = "";
        private static string lastViewerId = "";

        // Player2 本地服务
        private const string Player2GameClientId = "YOUR_PLAYER2_GAME_CLIENT_ID";
        private const string Player2LocalUrl = "http://localhost:4315";
        /// <summary>
        /// Three states: null until the probe has run, false if the probe found no usable service,
        /// true once a key was obtained. Only true redirects GetEndpointUrl and GetApiKey.
        /// </summary>
        private static bool? player2LocalAvailable;
        /// <summary>
        /// Filled by CheckPlayer2Local through its out parameter; GetApiKey substitutes an empty
        /// string while it is null.
        /// </summary>
        private static string player2LocalKey;

        // 弹幕消费节流：每次消费后延迟一段时间再消费下一条，避免阅读压力
        private static int nextConsumeTick = 0;
        /// <summary>
        /// Read-only views of the last request and response for the popup; they hold whatever the
        /// most recent request wrote, even if it failed.
        /// </summary>
        public static string LastSystemPrompt => lastSystemPrompt;
        public static string LastUserPrompt => lastUserPrompt;
        public static string LastRawResponse => lastRawResponse;
        public static string LastCleanedResponse => lastCleanedResponse;
        public static string LastViewerId => lastViewerId;

        // 是否可以发起AI请求
        public static bool IsAvailable
        {
            get
            {
                // Checks run cheapest-first and any one blocks the request, so all four must pass:
                // network enabled, nothing in flight, not cooling down, and the interval elapsed.
                if (!LanviTroSettings.UseNetworkAPI)
                    return false;
                
                // 请求进行中
                if (requestInFlight)
                    return false;
                
                // 冷却中
                if (consecutiveFailures >= 3 && Time.time < failureCooldownEnd)
                    return false;
                
                // 请求间隔（最低2秒）
                float interval = Mathf.Max(2f, LanviTroSettings.AIRequestInterval);
                // The interval has a 2-second floor. With a setting of 5 and the last request
                // finishing at 100s, Time.time 103 gives 3 < 5 and blocks; at 105 it passes. A
                // setting of 1 still waits 2s.
                if (Time.time - lastRequestTime < interval)
                    return false;
                
                return true;
            }
        }
        
        // 保留兼容性：外部可能检查 IsAIEnabled
        public static bool IsAIEnabled => LanviTroSettings.UseNetworkAPI;
        /// <summary>
        /// Same cooldown test as IsAvailable, but it reports false whenever the network API is off,
        /// even if an old cooldown is still pending.
        /// </summary>
        public static bool IsInCooldown => LanviTroSettings.UseNetworkAPI && consecutiveFailures >= 3 && Time.time < failureCooldownEnd;
        public static bool IsRequestInFlight => requestInFlight;

        // 异步请求AI消息（随机选取一个可用身份作为发言人）
        public static void RequestMessage(string category, Dictionary<string, string> eventContext = null)
        {
            // PickViewer may hand back null; RequestMessageAs then falls back to default name,
            // short ID and personality strings.
            var viewer = GameContextBuilder.PickViewer();
            RequestMessageAs(viewer, category, eventContext);
        }

        // 异步发起一条指定身份的 AI 请求
        public static void RequestMessageAs(ViewerIdentity viewer, string category, Dictionary<string, string> eventContext = null)
        {
            // When unavailable the call returns without queueing anything, not even a template
            // message; only a failed request produces a fallback.
            if (!IsAvailable)
                return;
            
            // Raised before any work is queued, so a second call in the same frame already sees
            // IsAvailable as false.
            requestInFlight = true;
            
            // sync context level with settings
            GameContextBuilder.currentLevel = LanviTroSettings.AIContextLevel == 2
                ? GameContextBuilder.ContextLevel.Compact
                : GameContextBuilder.ContextLevel.Full;
            
            // 告知 AI 弹幕发言人是谁，需生成符合该身份性格的留言
            string viewShortId = viewer?.ShortId ?? "#000";
            // Example with a null viewer: short ID "#000", personality "casual viewer" and an
            // empty type take the last branch, giving "#000, a casual viewer".
            string personalityStr = viewer?.GetPersonalityForAI() ?? "casual viewer";
            string viewType = viewer?.viewerType ?? "";
            string viewLabel;
            if (!string.IsNullOrEmpty(viewType) && !string.IsNullOrEmpty(personalityStr))
                viewLabel = $"{viewShortId}, a {viewType} viewer. {personalityStr}";
            else if (!string.IsNullOrEmpty(viewType))
                viewLabel = $"{viewShortId}, a {viewType} viewer";
            else
                viewLabel = $"{viewShortId}, a {personalityStr}";
            // The identity sentence is appended after the shared system prompt, so every request
            // carries the common rules and then the speaker's persona.
            string systemPrompt = GameContextBuilder.BuildSystemPrompt()
                                  + $"\n\nYour identity: viewer {viewLabel}. Speak as this character.";
            string userPrompt = GameContextBuilder.BuildUserPrompt(category, eventContext);
            // Name and short ID are copied into locals before the worker starts, so the closure
            // uses plain strings instead of reading the viewer object on another thread.
            string viewerName = viewer?.name ?? "Viewer";
            string viewerShortId = viewer?.ShortId ?? "";
            
            // 保存最近请求/响应，供弹窗展示
            lastSystemPrompt = systemPrompt;
            // Prompts are recorded before sending, so the popup shows them even when the request
            // later fails.
            lastUserPrompt = userPrompt;
            lastViewerId = viewerShortId;
            
            // The blocking HTTP call runs here off the main thread. Results reach the game only
            // through completedMessages and pendingNotifications, which ConsumeCompletedMessages
            // drains on the main thread.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // 同步发送请求（阻塞线程池线程而非主线程）
                    string rawResult = SendChatRequest(systemPrompt, userPrompt);
                    // Stored even when null, so the popup reflects an empty reply rather than the
                    // previous one.
                    lastRawResponse = rawResult;
                    
                    if (!string.IsNullOrEmpty(rawResult))
                    {
                        // CleanResponse returns null for whitespace-only text, which falls through
                        // to the failure path below.
                        string cleaned = CleanResponse(rawResult);
                        lastCleanedResponse = cleaned;
                        
                        if (!string.IsNullOrEmpty(cleaned))
                        {
                            // 按分类获取颜色
                            Color categoryColor = LiveChatGameComponent.GetCategoryColor(category);
                            
                            // 导演模式：按换行拆分，每行独立发言+独立话题
                            var lines = cleaned.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            // Only the first 200 characters go to the log; Math.Min keeps
                            // Substring in range for shorter replies.
                            Log.Message($"[LanviTro] AI response lines={lines.Length} raw={cleaned.Substring(0, Math.Min(cleaned.Length, 200))}");
                            // A multi-line reply is treated as several speakers, one message per
                            // line; a single line stays with the chosen viewer.
                            if (lines.Length > 1)
                            {
                                int maxLines = Mathf.Min(lines.Length, 8);
                                // Chance that a later line stays with the original viewer, set by
                                // posting frequency. A null viewer or an unlisted value uses 0.05.
                                float retainChance = viewer?.frequency switch {
                                    ViewerFrequency.Active => 0.25f,
                                    ViewerFrequency.Normal => 0.10f,
                                    ViewerFrequency.Quiet => 0.05f,
                                    ViewerFrequency.Spammer => 0.4f,
                                    _ => 0.05f,
                                };
                                // After the first switch to a generated name this never equals
                                // viewerName again (unless the generated name happens to match),
                                // so the original viewer cannot return later in the same reply.
                                string previousSpeaker = viewerName;
                                var categoryPool = new string[] { "Praise", "Mock", "Tease", "Exclaim" };
                                // A local System.Random is used in this worker instead of the
                                // game's Rand. Seeding it from a fresh Guid hash gives each
                                // request its own sequence.
                                var random = new System.Random(Guid.NewGuid().GetHashCode());
                                for (int lineIndex = 0; lineIndex < maxLines; lineIndex++)
                                {
                                    string line = lines[lineIndex].Trim();
                                    // Blank lines are skipped but still use up an index, so they
                                    // count toward the 8-line cap.
                                    if (string.IsNullOrWhiteSpace(line)) continue;
                                    
                                    string speakerName; string speakerShortId;
                                    // The first line always belongs to the viewer named in the
                                    // system prompt, matching the persona the model was told to
                                    // play.
                                    if (lineIndex == 0)
                                    {
                                        speakerName = viewerName;
                                        speakerShortId = viewerShortId;
                                    }
                                    else if (random.NextDouble() < retainChance && previousSpeaker == viewerName)
                                    {
                                        speakerName = viewerName;
                                        speakerShortId = viewerShortId;
                                    }
                                    else
                                    {
                                        // Generated speakers have no short ID; it is stored as an
                                        // empty string when the message is built.
                                        speakerName = UsernameGenerator.GenerateUsernameThreadSafe(out Color _, random);
                                        speakerShortId = null;
                                        previousSpeaker = speakerName;
                                    }
                                    // The display category is drawn from these four regardless of
                                    // the request category. The colour is 30% of the way from
                                    // white, so a pure red (1,0,0) becomes (1,0.7,0.7).
                                    string pickedCat = categoryPool[random.Next(categoryPool.Length)];
                                    var pickedColor = LiveChatGameComponent.GetCategoryColor(pickedCat);
                                    var chatColor = Color.Lerp(Color.white, pickedColor, 0.3f);
                                    Log.Message($"[LanviTro] AI line cat={pickedCat} name={speakerName}");
                                    // Queued rather than added directly, because chat state must
                                    // only be touched from the main thread in
                                    // ConsumeCompletedMessages.
                                    completedMessages.Enqueue(new ChatMessage(speakerName, line, chatColor, true, false, null, pickedCat, false, speakerShortId ?? ""));
                                }
                            }
                            else
                            {
                                // A single-line reply goes out as one message from the original
                                // viewer with its short ID, again with a random display category.
                                var flatPool = new string[] { "Praise", "Mock", "Tease", "Exclaim" };
                                var rng = new System.Random(Guid.NewGuid().GetHashCode());
                                string pickedCat = flatPool[rng.Next(flatPool.Length)];
                                var pickedColor = LiveChatGameComponent.GetCategoryColor(pickedCat);
                                var chatColor = Color.Lerp(Color.white, pickedColor, 0.3f);
                                Log.Message($"[LanviTro] AI single line cat={pickedCat} (orig={category})");
                                completedMessages.Enqueue(new ChatMessage(viewerName, cleaned, chatColor, true, false, null, pickedCat, false, viewerShortId));
                            }
                            
                            // The recovery notice is sent only if the cooldown notice (count 3 or
                            // more) was the last failure notice shown, so one or two earlier
                            // failures recover silently.
                            if (lastNotifiedFailures >= 3 && consecutiveFailures >= 3)
                            {
                                bool isChinese = Verse.LanguageDatabase.activeLanguage?.FriendlyNameEnglish?.Contains("Chinese") ?? false;
                                string recoveryMsg = isChinese ? "[LanviTro] AI已恢复正常，继续生成弹幕" : "[LanviTro] AI recovered, resuming generation";
                                pendingNotifications.Enqueue("P:" + recoveryMsg);
                            }
                            // Success clears the failure count and notice tracking. Setting
                            // lastRequestTime on completion makes the interval count from the
                            // reply, not from the send.
                            consecutiveFailures = 0;
                            lastNotifiedFailures = 0;
                            requestInFlight = false;
                            lastRequestTime = Time.time;
                            return;
                        }
                    }
                    
                    // 如果走到这里，说明返回了空或清理后为空
                    requestInFlight = false;
                    // Reached when the reply was null, empty or cleaned to nothing. This is
                    // treated exactly like a network failure.
                    lastRequestTime = Time.time;
                    // The in-flight flag is already cleared here, so the template message and the
                    // cooldown bookkeeping in OnRequestFailed happen while new requests may
                    // already be allowed.
                    OnRequestFailed(category, eventContext, viewerName, viewerShortId);
                }
                catch (Exception)
                {
                    // Any exception from sending, parsing or queueing takes the same failure path,
                    // so the flag is never left raised.
                    requestInFlight = false;
                    lastRequestTime = Time.time;
                    OnRequestFailed(category, eventContext, viewerName, viewerShortId);
                }
            });

        }
        
        // 后台检测本地 Player2 服务
        public static void RequestPlayer2Detection()
        {
            // The probe runs only when the local companion provider is selected; otherwise the
            // cached availability stays as it was.
            if (LanviTroSettings.APIProvider != LanviTroProvider.Player2)
                return;
            
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Written from the worker. A failed probe sets false, which sends endpoint and
                    // key lookup back to the settings values.
                    player2LocalAvailable = CheckPlayer2Local(out player2LocalKey);
                    if (player2LocalAvailable == true)
                    {
                        // The success notice goes through the long-event handler instead of
                        // calling Messages directly from the worker thread.
                        LongEventHandler.ExecuteWhenFinished(() =>
                        {
                            Messages.Message("LanviTro: Player2 detected! Auto-authenticated.", RimWorld.MessageTypeDefOf.PositiveEvent, true);
                        });
                    }
                }
                catch { }
            });
        }
        
        // AI响应队列（用于从主线程发送消息）
        private static readonly ConcurrentQueue<ChatMessage> completedMessages = new ConcurrentQueue<ChatMessage>();
        private static readonly ConcurrentQueue<string> pendingRequests = new ConcurrentQueue<string>();
        /// <summary>
        /// Each entry starts with a two-character prefix, "E:", "P:" or "N:", that picks the
        /// message type when it is shown.
        /// </summary>
        private static readonly ConcurrentQueue<string> pendingNotifications = new ConcurrentQueue<string>();

        // 消费完成的消息（应该在主线程调用）
        public static void ConsumeCompletedMessages()
        {
            // Throttle: after each chat message the next is held for 40 to 120 ticks. A message
            // taken at tick 1000 with a delay of 80 blocks until tick 1080. This early return also
            // holds back queued notifications.
            if (Find.TickManager.TicksGame < nextConsumeTick)
                return;
            if (completedMessages.TryDequeue(out ChatMessage msg))
            {
                // The message is already dequeued, so if no component instance exists it is
                // dropped rather than retried.
                LiveChatGameComponent.Instance?.AddMessage(msg);
                int delay = Verse.Rand.RangeInclusive(40, 120);
                nextConsumeTick = Find.TickManager.TicksGame + delay;
            }
            // All queued notices are shown at once, unlike chat messages. An entry with none of
            // the three prefixes is dequeued and discarded.
            while (pendingNotifications.TryDequeue(out string notif))
            {
                if (notif.StartsWith("E:"))
                    Messages.Message(notif.Substring(2), MessageTypeDefOf.NegativeEvent, false);
                else if (notif.StartsWith("P:"))
                    Messages.Message(notif.Substring(2), MessageTypeDefOf.PositiveEvent, false);
                else if (notif.StartsWith("N:"))
                    Messages.Message(notif.Substring(2), MessageTypeDefOf.NeutralEvent, false);
            }
        }

        // 测试API连接（设置界面用）
        public static string TestConnection()
        {
            // Validates endpoint, key and model in that order and returns the first problem found.
            // It then sends one small request and turns the outcome into a "[OK]" or "[FAIL]"
            // string for the settings screen.
            var provider = LanviTroSettings.APIProvider;
            var endpoint = GetEndpointUrl(provider);
            
            if (string.IsNullOrEmpty(endpoint))
                return "[FAIL] Endpoint URL is empty - please fill in the endpoint URL";
            
            var apiKey = GetApiKey(provider);
            if (LanviTroProviderRegistry.GetRequiresApiKey(provider) && string.IsNullOrEmpty(apiKey))
                return $"[FAIL] API Key is empty - this provider requires an API key";
            
            var model = GetModel(provider);
            if (string.IsNullOrEmpty(model))
                return "[FAIL] Model name is empty - please specify a model (e.g. deepseek-ai/DeepSeek-V4-Flash)";
            
            try
            {
                // A tiny completion (10 tokens, temperature 0.1) is enough to prove the endpoint,
                // key and model are accepted.
                string json = BuildRequestJson(model, "You are a test assistant. Reply with exactly: OK", "Test connection. Reply OK.", 10, 0.1f);
                using (var www = new UnityWebRequest(endpoint, "POST"))
                {
                    var body = Encoding.UTF8.GetBytes(json);
                    www.uploadHandler = new UploadHandlerRaw(body);
                    www.downloadHandler = new DownloadHandlerBuffer();
                    www.SetRequestHeader("Content-Type", "application/json");
                    // UnityWebRequest's own 15-second timeout is backed by the 20-second polling
                    // limit below, which aborts if the operation never reports done.
                    www.timeout = 15;
                    
                    if (!string.IsNullOrEmpty(apiKey))
                        www.SetRequestHeader("Authorization", $"Bearer {apiKey}");
                    if (provider == LanviTroProvider.Player2)
                        www.SetRequestHeader("player2-game-key", Player2GameClientId);
                    
                    // Set extra headers from the provider registry (e.g. AIHorde's client-agent)
                    var extraHeaders = LanviTroProviderRegistry.GetExtraHeaders(provider);
                    if (extraHeaders != null)
                    {
                        foreach (var kvp in extraHeaders)
                            www.SetRequestHeader(kvp.Key, kvp.Value);
                    }
                    
                    // 轮询等待请求完成
                    var asyncOp = www.SendWebRequest();
                    float start = Time.realtimeSinceStartup;
                    // Polls in 50ms sleeps and blocks the calling thread until the request
                    // finishes or the 20-second limit passes.
                    while (!asyncOp.isDone)
                    {
                        System.Threading.Thread.Sleep(50);
                        if (Time.realtimeSinceStartup - start > 20f)
                        {
                            www.Abort();
                            return "[FAIL] Connection timed out (20s) - likely a network issue or wrong endpoint URL";
                        }
                    }
                    
                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        var rawResult = ParseResponse(www.downloadHandler.text);
                        if (!string.IsNullOrEmpty(rawResult))
                        {
                            // Any successful HTTP exchange clears the failure count and cooldown,
                            // so a passing test lifts a cooldown at once, even if the reply body
                            // could not be parsed.
                            consecutiveFailures = 0;
                            failureCooldownEnd = 0f;
                            return $"[OK] Connection OK! Model: {model}, Response: {rawResult}";
                        }
                        else
                        {
                            consecutiveFailures = 0;
                            failureCooldownEnd = 0f;
                            return "[OK] Connected but response parse failed (API may still work for chat)";
                        }
                    }
                    else
                    {
                        // A response code of 0 means no HTTP response arrived at all, which is why
                        // it is reported as an unreachable server.
                        long httpCode = www.responseCode;
                        string errorDetail = www.downloadHandler?.text ?? "";
                        
                        string hint = "";
                        if (httpCode == 0)
                        {
                            if (provider == LanviTroProvider.Player2)
                                hint = " — Player2桌面程序未启动或未就绪，请确认Player2正在运行后再试";
                            else
                                hint = " — cannot reach server, check your network connection and endpoint URL";
                        }
                        else if (httpCode == 400)
                            hint = " — bad request: likely wrong model name or invalid request format. Check if model name is correct for this provider";
                        else if (httpCode == 401)
                            hint = " — authentication failed: API key is invalid or expired. Check your API key";
                        else if (httpCode == 403)
                            hint = " — access denied: your API key does not have permission, or account may be restricted";
                        else if (httpCode == 404)
                            hint = " — endpoint not found: check your endpoint URL, it may be wrong for this provider";
                        else if (httpCode == 429)
                            hint = " — rate limited: too many requests, please wait and try again";
                        else if (httpCode >= 500)
                            hint = " — server error: the API provider is having issues, try again later";
                        
                        string detailStr = "";
                        // The server body is appended only when it is non-empty and under 200
                        // characters, keeping long HTML error pages out of the result.
                        if (!string.IsNullOrEmpty(errorDetail) && errorDetail.Length < 200)
                            detailStr = $"\nServer response: {errorDetail}";
                        
                        return $"[FAIL] HTTP {httpCode}{hint}{detailStr}";
                    }
                }
            }
            catch (WebException wex)
            {
                return $"[FAIL] Network error: {wex.Message} - check your internet connection and endpoint URL";
            }
            catch (Exception ex)
            {
                // Non-WebException errors are sorted by substrings of the exception type name, so
                // any type whose name contains "Timeout" or "Socket" is reported as a network
                // error.
                string exType = ex.GetType().Name;
                if (exType.Contains("Timeout") || exType.Contains("Socket"))
                    return $"[FAIL] Network error: {ex.Message} - check your internet connection";
                else if (exType.Contains("Security") || exType.Contains("SSL") || exType.Contains("Tls"))
                    return $"[FAIL] SSL/TLS error: {ex.Message} - may need to check system certificates";
                else
                    return $"[FAIL] Error ({exType}): {ex.Message}";
            }
        }
        
        /// <summary>
        /// Counts the failure, sets the cooldown and queues at most one notice. It always queues a
        /// template message so the chat still gets a line for this event.
        /// </summary>
        private static void OnRequestFailed(string category, Dictionary<string, string> eventContext, string viewerName = null, string viewerShortId = null)
        {
            consecutiveFailures++;
                
            if (consecutiveFailures >= 3)
            {
                // 冷却时间随失败次数增加：45秒、60秒、...最大2分钟
                float cooldown = Mathf.Min(15f * consecutiveFailures, 120f);
                // Cooldown is 15s per failure, capped at 120s: 3 failures give 45s, 4 give 60s,
                // and 8 or more give 120s.
                failureCooldownEnd = Time.time + cooldown;
            }

            // A notice is sent only when the count differs from the last notified one.
            // TestConnection resets the count but not lastNotifiedFailures, so after a reset the
            // failure that reaches the old notified value gets no notice.
            if (consecutiveFailures != lastNotifiedFailures)
            {
                lastNotifiedFailures = consecutiveFailures;
                bool isChinese = Verse.LanguageDatabase.activeLanguage?.FriendlyNameEnglish?.Contains("Chinese") ?? false;
                // One or two failures raise a neutral notice; from the third on a negative notice
                // reports the cooldown length.
                if (consecutiveFailures < 3)
                {
                    string msg = isChinese
                        ? $"[LanviTro] AI请求失败({consecutiveFailures}次)，已使用本地模板替代"
                        : $"[LanviTro] AI request failed ({consecutiveFailures}), local template used instead";
                    pendingNotifications.Enqueue("N:" + msg);
                }
                else
                {
                    // Recomputed with the same formula as above, so the notice shows the cooldown
                    // that was just set (45 for 3 failures).
                    float cooldownSec = Mathf.Min(15f * consecutiveFailures, 120f);
                    string msg = isChinese
                        ? $"[LanviTro] AI连续失败{consecutiveFailures}次，进入冷却({cooldownSec:F0}秒后重试)，冷却期间使用本地模板生成弹幕"
                        : $"[LanviTro] AI failed {consecutiveFailures} times, cooldown {cooldownSec:F0}s, using local templates during cooldown";
                    pendingNotifications.Enqueue("E:" + msg);
                }
            }

            // 使用本地模板作为后备 + 着色
            string fallback = LocalTemplateProvider.GetRandomMessageForCategory(category);
            // Each context key replaces its braced placeholder: a key "name" with value "X" turns
            // "{name}" into "X". Placeholders with no matching key stay as literal text.
            if (eventContext != null)
            {
                foreach (var kvp in eventContext)
                    fallback = fallback.Replace($"{{{kvp.Key}}}", kvp.Value);
            }
            // Only a null or empty name gets a random username. RequestMessageAs normally passes
            // "Viewer" or the viewer's own name.
            if (string.IsNullOrEmpty(viewerName))
            {
                viewerName = UsernameGenerator.GenerateUsername(out _); viewerShortId = null;
            }
            var categoryColor = LiveChatGameComponent.GetCategoryColor(category);
            var chatColor = Color.Lerp(Color.white, categoryColor, 0.3f);
            // Template lines keep the request's own category and colour, unlike AI lines, which
            // get a random display category.
            completedMessages.Enqueue(new ChatMessage(viewerName, fallback, chatColor, false, false, null, category, false, viewerShortId ?? ""));
        }
        
        // 发送OpenAI兼容的chat/completions请求（完全后台线程执行）
        private static string SendChatRequest(string systemPrompt, string userPrompt)
        {
            // Returns null on a missing endpoint, a missing required key, a timeout or any
            // non-success status. The worker treats null as a failed request.
            var provider = LanviTroSettings.APIProvider;
            var endpoint = GetEndpointUrl(provider);
            if (string.IsNullOrEmpty(endpoint))
                return null;
            
            var apiKey = GetApiKey(provider);
            // Unlike TestConnection, an empty model is not rejected here; it is sent as an empty
            // string.
            var model = GetModel(provider);
                
            if (LanviTroProviderRegistry.GetRequiresApiKey(provider) && string.IsNullOrEmpty(apiKey))
                return null;
            
            // Uses the default 500 max tokens and 0.9 temperature from BuildRequestJson.
            string json = BuildRequestJson(model, systemPrompt, userPrompt);
            
            using (var www = new UnityWebRequest(endpoint, "POST"))
            {
                var body = Encoding.UTF8.GetBytes(json);
                www.uploadHandler = new UploadHandlerRaw(body);
                www.downloadHandler = new DownloadHandlerBuffer();
                www.SetRequestHeader("Content-Type", "application/json");
                www.timeout = 15;
                
                if (!string.IsNullOrEmpty(apiKey))
                    www.SetRequestHeader("Authorization", $"Bearer {apiKey}");
                if (provider == LanviTroProvider.Player2)
                    www.SetRequestHeader("player2-game-key", Player2GameClientId);
                
                // Set extra headers from the provider registry (e.g. AIHorde's client-agent)
                var extraHeaders = LanviTroProviderRegistry.GetExtraHeaders(provider);
                if (extraHeaders != null)
                {
                    foreach (var kvp in extraHeaders)
                        www.SetRequestHeader(kvp.Key, kvp.Value);
                }
                
                // 轮询等待请求完成
                var asyncOp = www.SendWebRequest();
                float start = Time.realtimeSinceStartup;
                while (!asyncOp.isDone)
                {
                    Thread.Sleep(50);
                    if (Time.realtimeSinceStartup - start > 20f)
                    {
                        www.Abort();
                        return null;
                    }
                }
                
                // Only the status code and UnityWebRequest's error text are logged, with a short
                // hint for 400, 401 and 429; the body is not read.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    long httpCode = www.responseCode;
                    string hint = "";
                    if (httpCode == 401) hint = " (API key invalid)";
                    else if (httpCode == 400) hint = " (wrong model name or request format)";
                    else if (httpCode == 429) hint = " (rate limited)";
                    Log.Warning($"[LanviTro] API request failed: HTTP {httpCode}{hint} - {www.error}");
                    return null;
                }
                
                return ParseResponse(www.downloadHandler.text);
            }
        }

        /// <summary>
        /// Priority: a detected local companion service, then a custom endpoint from settings, then
        /// the provider registry's default.
        /// </summary>
        private static string GetEndpointUrl(LanviTroProvider provider)
        {
            // Player2 locally running overrides all settings
            if (provider == LanviTroProvider.Player2 && player2LocalAvailable == true)
            {
                return Player2LocalUrl + "/v1/chat/completions";
            }
            
            // 如果用户自定义了 EndpointUrl，使用自定义地址
            if (!string.IsNullOrEmpty(LanviTroSettings.EndpointUrl))
                return LanviTroSettings.EndpointUrl;
            
            // 否则使用 provider 默认地址
            return LanviTroProviderRegistry.GetEndpointUrl(provider);
        }
        
        /// <summary>
        /// The key obtained from the local service is used only while the probe reports it
        /// available; otherwise the settings key applies.
        /// </summary>
        private static string GetApiKey(LanviTroProvider provider)
        {
            // Player2 locally running: use locally obtained key; Player2 cloud: use settings API Key
            if (provider == LanviTroProvider.Player2 && player2LocalAvailable == true)
            {
                return player2LocalKey ?? "";
            }
            
            return LanviTroSettings.APIKey;
        }
        
        /// <summary>
        /// A non-empty model in settings overrides the provider default, whichever provider is
        /// selected.
        /// </summary>
        private static string GetModel(LanviTroProvider provider)
        {
            // 如果用户自定义了 APIModel 则使用它，否则使用 provider 默认模型
            if (!string.IsNullOrEmpty(LanviTroSettings.APIModel))
                return LanviTroSettings.APIModel;
                
            return LanviTroProviderRegistry.GetDefaultModel(provider);
        }
        
        /// <summary>
        /// Builds the same system-plus-user message shape as BuildRequestJson as a serializable
        /// object, with fixed 500 tokens and 0.9 temperature.
        /// </summary>
        private static ChatRequestBody BuildRequestBody(string model, string systemPrompt, string userPrompt)
        {
            var requestBody = new ChatRequestBody();
            requestBody.model = model;
            requestBody.messages = new ChatMessageBody[]
            {
                new ChatMessageBody { role = "system", content = systemPrompt },
                new ChatMessageBody { role = "user", content = userPrompt }
            };
            requestBody.max_tokens = 500;
            requestBody.temperature = 0.9f;
            return requestBody;
        }
        
        private static string BuildRequestJson(string model, string systemPrompt, string userPrompt, int maxTokens = 500, float temperature = 0.9f)
        {
            string sysJson = EscapeJson(systemPrompt);
            string userJson = EscapeJson(userPrompt);
            string modelJson = EscapeJson(model);
            // InvariantCulture forces a period as the decimal mark, so 0.9 is written "0.90" even
            // on locales that use commas. That keeps the JSON number valid.
            string temp = temperature.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                
            // Hand-built JSON with exactly two messages, system then user. Every string value has
            // been passed through EscapeJson first.
            return $"{{\"model\":\"{modelJson}\",\"messages\":[{{\"role\":\"system\",\"content\":\"{sysJson}\"}},{{\"role\":\"user\",\"content\":\"{userJson}\"}}],\"max_tokens\":{maxTokens},\"temperature\":{temp}}}";
        }

        // JSON字符串转义
        private static string EscapeJson(string s)
        {
            // Null and empty both give "". Backslashes are doubled first so the backslashes added
            // for quotes and newlines are not doubled again: a"b becomes a\"b. Carriage returns
            // are removed.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "")
                    .Replace("\t", "\\t");
        }

        // 解析API响应（兼容 OpenAI 和通用格式）
        private static string ParseResponse(string responseText)
        {
            try
            {
                // First attempt: map the body onto the typed classes and take the first choice's
                // message content. That content may itself be null.
                var responseBody = JsonUtility.FromJson<ChatResponseBody>(responseText);
                // If choices is absent or empty the typed parse gives nothing, and the manual scan
                // below runs instead.
                if (responseBody?.choices != null && responseBody.choices.Length > 0)
                {
                    return responseBody.choices[0].message?.content;
                }
            }
            catch { }
            
            // 尝试通用 JSON 格式手动解析
            try
            {
                // Manual scan: 9 is the length of the quoted key "content", so the search resumes
                // after it. For {"content":"hi"} the key is at 1, the opening quote at 11, start
                // 12, end 14, giving "hi".
                int contentIndex = responseText.IndexOf("\"content\"");
                if (contentIndex >= 0)
                {
                    int start = responseText.IndexOf("\"", contentIndex + 9) + 1;
                    int end = responseText.IndexOf("\"", start);
                    // A quote after a backslash is part of the content, so the scan moves past it.
                    while (end > start && responseText[end - 1] == '\\') end = responseText.IndexOf("\"", end + 1);
                    // start > 0 rejects a missing opening quote (IndexOf -1 plus 1 gives 0), and
                    // end > start rejects a missing closing quote or an empty value.
                    if (start > 0 && end > start)
                    {
                        return responseText.Substring(start, end - start)
                            .Replace("\\n", "\n")
                            .Replace("\\\"", "\"")
                            .Replace("\\t", "\t");
                    }
                }
            }
            catch { }
            
            return null;
        }

        // 清理AI响应（去首尾空白、截断过长、检查有效性）
        private static string CleanResponse(string raw)
        {
            // Trims whitespace, then strips all leading and trailing double quotes. Text over 400
            // characters is cut to 400 and then back to its last newline when that newline is past
            // position 200.
            string cleaned = raw.Trim();
            
            // 去掉 AI 可能附带的引号
            cleaned = cleaned.TrimStart('"').TrimEnd('"');
            
            // 截断过长的消息（导演模式多行文本允许更长）
            if (cleaned.Length > 400)
            {
                cleaned = cleaned.Substring(0, 400);
                int lastNewline = cleaned.LastIndexOf('\n');
                // Example: for 450 characters with the last newline (within the first 400) at 350,
                // 350 characters remain. With that newline at 150 the full 400 are kept, possibly
                // ending mid-line.
                if (lastNewline > 200)
                    cleaned = cleaned.Substring(0, lastNewline);
            }
            
            // Returns null rather than an empty string, which the worker treats as a failed reply.
            return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
        }
        // 检测Player2本地服务（localhost:4315）是否可用，供API Key自动填充用
        private static bool CheckPlayer2Local(out string localKey)
        {
            // Two steps, each must succeed: a health GET (2s timeout, 3s poll cap), then a login
            // POST with body "{}" (3s timeout, 4s poll cap). True only when the login reply
            // carries a non-empty key; any exception yields false.
            localKey = null;
            try
            {
                // Step 1: check if local service is running
                using (var healthWww = UnityWebRequest.Get(Player2LocalUrl + "/v1/health"))
                {
                    healthWww.timeout = 2;
                    var op = healthWww.SendWebRequest();
                    float start = Time.realtimeSinceStartup;
                    while (!op.isDone)
                    {
                        Thread.Sleep(50);
                        // Breaking out leaves the request unfinished; its result is then not
                        // Success, so the check below returns false.
                        if (Time.realtimeSinceStartup - start > 3f) break;
                    }
                    if (healthWww.result != UnityWebRequest.Result.Success)
                        return false;
                }
                
                // Step 2: authenticate with local service to get API key
                using (var loginWww = new UnityWebRequest(Player2LocalUrl + "/v1/login/web/" + Player2GameClientId, "POST"))
                {
                    loginWww.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{}"));
                    loginWww.downloadHandler = new DownloadHandlerBuffer();
                    loginWww.SetRequestHeader("Content-Type", "application/json");
                    loginWww.timeout = 3;
                    var op2 = loginWww.SendWebRequest();
                    float start2 = Time.realtimeSinceStartup;
                    while (!op2.isDone)
                    {
                        Thread.Sleep(50);
                        if (Time.realtimeSinceStartup - start2 > 4f) break;
                    }
                    if (loginWww.result != UnityWebRequest.Result.Success)
                        return false;
                    
                    // JsonUtility fills only the p2Key field; a reply without it leaves localKey
                    // null and the probe reports false.
                    var loginResp = JsonUtility.FromJson<Player2LocalResponse>(loginWww.downloadHandler.text);
                    localKey = loginResp?.p2Key;
                    return !string.IsNullOrEmpty(localKey);
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// These nested types exist for JsonUtility; their field names must match the JSON keys
        /// exactly, since JsonUtility maps fields by name.
        /// </summary>
        [System.Serializable]
        class ChatRequestBody
        {
            public string model;
            public ChatMessageBody[] messages;
            public int max_tokens;
            public float temperature;
        }
        
        [System.Serializable]
        class ChatMessageBody
        {
            public string role;
            public string content;
        }
        
        [System.Serializable]
        class ChatResponseBody
        {
            /// <summary>
            /// Only choices is read; any other fields in the service's reply are ignored by
            /// JsonUtility.
            /// </summary>
            public ChatChoiceBody[] choices;
        }
        
        [System.Serializable]
        class ChatChoiceBody
        {
            public ChatMessageBody message;
            public int index;
        }
        
        [System.Serializable]
        class Player2LocalResponse
        {
            public string p2Key;
        }

        // 上次已通知的连续失败次数
        private static int lastNotifiedFailures = 0;
    }
    // 游戏事件类型
    public class GameEventInfo
    {
        public GameEventType eventType;
        public float impactScore;
        public Map map;
        public Dictionary<string, string> context;
        
        /// <summary>
        /// A null context is replaced with an empty dictionary, so the field is non-null right
        /// after construction, though as a public field it can still be reassigned.
        /// </summary>
        public GameEventInfo(GameEventType eventType, float impactScore, Map map = null, Dictionary<string, string> context = null)
        {
            this.eventType = eventType;
            this.impactScore = impactScore;
            this.map = map;
            this.context = context ?? new Dictionary<string, string>();
        }
    }
}
