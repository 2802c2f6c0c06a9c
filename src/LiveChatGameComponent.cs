/*
 * Runs the simulated livestream chat for one game as a RimWorld game component. When a game
 * starts, initialises or loads, it seeds its timers and resets the stream subsystems; on each tick
 * while chat is enabled it advances them and schedules idle chatter, queued per-viewer bursts,
 * spam waves, sales purchases and colonist-need alerts, then ages messages out of the shared
 * on-screen list. Chat lines built here go through AddMessage, which also feeds an active lottery
 * and caps the list. Game events enter through OnGameEvent, which picks one viewer, asks the AI
 * service and/or local templates for text, and raises audience heat; ShouldUseLocalTemplate
 * decides, from the local template mode, whether a local line goes out alongside an AI request.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace LanviTro
{
    public class LiveChatGameComponent : GameComponent
    {
        /// <summary>
        /// Pool for the random category of local lines sent with AI requests; each entry has its
        /// own tint in GetCategoryColor.
        /// </summary>
        private static readonly string[] ChatCategories = { "Praise", "Mock", "Tease", "Exclaim" };

        /// <summary>
        /// One queued follow-up message from a viewer who is typing several in a row. The viewer is
        /// stored so every message in the burst keeps the same name and id.
        /// </summary>
        private struct PendingBurst
        {
            public ViewerIdentity viewer;
            public string category;
        }

        /// <summary>
        /// Static handle to the newest component. Constructors, GameComponentTick and loading
        /// re-set it, so code that reaches the chat through Instance finds the live game's
        /// component.
        /// </summary>
        public static LiveChatGameComponent Instance { get; private set; }
        public AudienceSimulator audienceSimulator;

        /// <summary>
        /// Game ticks run at about 60 per second, so 60 ticks are about 1 second and 3600 about 1
        /// minute; every schedule below is measured in these ticks.
        /// </summary>
        private int CurTick => Find.TickManager.TicksGame;
        /// <summary>
        /// On-screen chat, oldest first: AddMessage appends, so index 0 is the oldest line and is
        /// the first to be faded when the list is over its cap.
        /// </summary>
        public List<ChatMessage> messages = new List<ChatMessage>();

        private int sessionStartTick = -1; // -1 = not initialized this session

        // Spam mode
        public bool spamMode;
        /// <summary>
        /// Measured in Unity Time.time seconds, not game ticks, so a spam wave's length follows the
        /// real-time clock rather than game speed.
        /// </summary>
        public float spamModeEndTime;

        // Chat window
        private LiveChatWindow chatWindow;

        // Idle chat
        private int nextIdleChatTick;

        // Sales AI
        private int nextSalesTick;
        private const int WarmupTicks = 3600; // idle chat ramps up to its normal pace over this span
        private const int SalesCheckInterval = 1800; // 30 seconds

        // Message burst for same user
        private Queue<PendingBurst> burstQueue = new Queue<PendingBurst>();
        /// <summary>
        /// Earliest tick for the next queued burst message; only checked while burstQueue holds
        /// entries.
        /// </summary>
        private int nextBurstTick;

        // Cleanup
        private int nextCleanupTick;
        private const int CleanupInterval = 3600; // 1 minute

        // Alert generation (colonist needs warnings)
        private int nextAlertCheckTick;
        /// <summary>
        /// Base gap between colonist checks; the tick loop adds -500..+500 jitter, so checks fall
        /// 2000 to 3000 ticks apart.
        /// </summary>
        private const int AlertCheckInterval = 2500;
        /// <summary>
        /// Keyed by the pawn's short label. Cleared once more than 6000 ticks have passed since the
        /// last clear, so a pawn can be alerted again after roughly that long.
        /// </summary>
        private HashSet<string> recentAlertPawns = new HashSet<string>(); // pawns recently alerted, to avoid spam
        private int lastAlertCleanupTick;
        /// <summary>
        /// -1 means no count yet, which forces a rebuild on the first alert check; bedCacheTick
        /// records when the count was last rebuilt.
        /// </summary>
        private int cachedBedCount = -1;
        private int bedCacheTick = -1;

        /// <summary>
        /// Both constructors set the static Instance and create a fresh audience simulator. On
        /// load, ExposeData can replace that simulator with the saved one.
        /// </summary>
        public LiveChatGameComponent()
        {
            Instance = this;
            audienceSimulator = new AudienceSimulator();
        }

        public LiveChatGameComponent(Game game)
        {
            Instance = this;
            audienceSimulator = new AudienceSimulator();
        }

        /// <summary>
        /// Runs on new and loaded games alike, so it keeps the sales manager (a loaded one is
        /// restored by ExposeData, a new game gets a fresh one in StartedNewGame). It restarts the
        /// session clock for the warm-up ramp and schedules the first idle chat 60 ticks out. It then resets the session subsystems and
        /// posts three greetings.
        /// </summary>
        public override void FinalizeInit()
        {
            base.FinalizeInit();
            sessionStartTick = Find.TickManager.TicksGame;
            // Only fills an empty player name; a name the user already set is left untouched.
            if (string.IsNullOrEmpty(LanviTroSettings.PlayerName))
            {
                string phinixName = Compat.PhinixBridge.GetPlayerDisplayName();
                if (!string.IsNullOrEmpty(phinixName))
                {
                    LanviTroSettings.PlayerName = phinixName;
                    Log.Message($"[LanviTro] Auto-detected Phinix player name: {phinixName}");
                }
            }
            // Load RimTalk config preemptively; otherwise an early chat-tick fire
            // can lock RimTalkBridge.configLoaded=true with no models, making
            // all-disabled-from-spawn games silently fail.
            Compat.RimTalkBridge.LoadRimTalkSettings();
            if (LanviTroSettings.ChatEnabled)
                OpenChatWindow();
            // Short delay so the first idle line appears about a second after the map is ready
            // rather than on the very first tick.
            nextIdleChatTick = Find.TickManager.TicksGame + 60;
            nextCleanupTick = Find.TickManager.TicksGame + CleanupInterval;
            nextAlertCheckTick = Find.TickManager.TicksGame + AlertCheckInterval;
            audienceSimulator.OnSessionStart();
            StreamInteractionSystem.Reset();
            FactionFanSystem.Reset();
            SocialCircleMonitor.Reset();
            GenerateGreetings();

            // Detect player name from Player2 auth
            if (LanviTroSettings.UseNetworkAPI)
                AIProviderManager.RequestPlayer2Detection();
        }

        /// <summary>
        /// Unlike the other start paths, keeps a sales manager that already exists, such as one
        /// restored by ExposeData, and creates one only when none is set. It posts no greetings and
        /// waits 120 ticks before the first idle line.
        /// </summary>
        public override void LoadedGame()
        {
            base.LoadedGame();
            if (LivestreamSalesManager.Instance == null)
                LivestreamSalesManager.Instance = new LivestreamSalesManager();
            sessionStartTick = Find.TickManager.TicksGame;
            if (LanviTroSettings.ChatEnabled)
                OpenChatWindow();
            nextIdleChatTick = Find.TickManager.TicksGame + 120;
            nextCleanupTick = Find.TickManager.TicksGame + CleanupInterval;
            nextAlertCheckTick = Find.TickManager.TicksGame + AlertCheckInterval;
            audienceSimulator.OnSessionStart();
            StreamInteractionSystem.Reset();
            FactionFanSystem.Reset();
            SocialCircleMonitor.Reset();

        }

        /// <summary>
        /// Same setup as FinalizeInit minus the name and AI detection steps, plus a fresh sales
        /// manager: reset subsystems and three greetings.
        /// </summary>
        public override void StartedNewGame()
        {
            base.StartedNewGame();
            LivestreamSalesManager.Instance = new LivestreamSalesManager();
            sessionStartTick = Find.TickManager.TicksGame;
            if (LanviTroSettings.ChatEnabled)
                OpenChatWindow();
            nextIdleChatTick = Find.TickManager.TicksGame + 60;
            nextCleanupTick = Find.TickManager.TicksGame + CleanupInterval;
            nextAlertCheckTick = Find.TickManager.TicksGame + AlertCheckInterval;
            audienceSimulator.OnSessionStart();
            StreamInteractionSystem.Reset();
            FactionFanSystem.Reset();
            SocialCircleMonitor.Reset();
            GenerateGreetings();
        }

        /// <summary>
        /// Order matters: votes and completed AI replies are handled first, then the 120-tick
        /// subsystem updates and the timed sales, cleanup and alert checks. Spam, idle chat and
        /// bursts follow, and fading runs last so it also sees the lines added this tick.
        /// </summary>
        public override void GameComponentTick()
        {
            base.GameComponentTick();
            // Re-set here in case Instance was left pointing at another component; each tick
            // restores it to the running one.
            if (Instance == null)
                Instance = this;
            if (!LanviTroSettings.ChatEnabled)
                return;

            // The vote system ticks on every game tick; the subsystems below only tick on
            // multiples of 120.
            ChatVoteSystem.Instance.Tick();

            if (LanviTroSettings.UseNetworkAPI)
                AIProviderManager.ConsumeCompletedMessages();

            // Update audience simulator (every 120 ticks ~ 2 seconds)
            if (CurTick % 120 == 0)
            {
                audienceSimulator.Tick();
                StreamThoughtHelper.Tick();
            }

            // Stream interaction system (every 120 ticks)
            if (CurTick % 120 == 0)
                StreamInteractionSystem.Tick();

            // PK system tick (handles animation)
            if (CurTick % 120 == 0)
                StreamPKSystem.Tick();

            // Faction fan system tick
            if (CurTick % 120 == 0)
                FactionFanSystem.Tick();

            // Social circle monitor (pawn-as-streamer behavior detection)
            if (CurTick % 120 == 0)
                SocialCircleMonitor.Tick();

            // Livestream sales AI
            if (CurTick >= nextSalesTick)
            {
                // nextSalesTick starts at 0, so the first purchase roll happens on the first tick
                // with chat enabled. After that, rolls come 1500 to 2100 ticks apart.
                ProcessSalesTick();
                nextSalesTick = CurTick + SalesCheckInterval + Rand.RangeInclusive(-300, 300);
            }

            // Cleanup expired messages
            if (CurTick >= nextCleanupTick)
            {
                CleanupExpiredMessages();
                nextCleanupTick = CurTick + CleanupInterval;
            }

            // Alert generation (check colonist needs periodically)
            if (CurTick >= nextAlertCheckTick)
            {
                CheckColonistAlerts();
                nextAlertCheckTick = CurTick + AlertCheckInterval + Rand.RangeInclusive(-500, 500);
            }

            // Called each tick with no throttle here; any rate limiting has to happen inside the
            // listener.
            GameEventListener.CheckWeatherAndSeason();

            // Handle spam mode expiry
            if (spamMode && Time.time > spamModeEndTime)
                spamMode = false;

            // Spam mode: generate a message every 60 ticks (~1 second)
            if (spamMode && CurTick % 60 == 0)
            {
                // Runs instead of idle chat: the idle block below is skipped while spamMode is on,
                // so spam lines replace the normal schedule rather than adding to it.
                GenerateSpamMessage();
            }

            // Periodic diagnostics while the network API is in use
            if (CurTick % 600 == 0 && LanviTroSettings.UseNetworkAPI)
                Log.Message($"[LanviTro] tick={CurTick} nextIdle={nextIdleChatTick} aiAvail={AIProviderManager.IsAvailable} inFlight={AIProviderManager.IsRequestInFlight} cooldown={AIProviderManager.IsInCooldown} msgs={messages.Count} mode={LanviTroSettings.LocalTemplateMode}");

            // Process pending message bursts FIRST so queue drains even when
            // idle chat fires too fast to let the burst timer through.
            if (!spamMode && CurTick >= nextIdleChatTick)
            {
                // While bursts are pending, nextIdleChatTick is not reseeded, so this block is
                // entered on each tick and only nextBurstTick spaces the messages. The tick that
                // drains the last burst falls through and reseeds the idle timer below.
                if (burstQueue.Count > 0 && CurTick >= nextBurstTick)
                {
                    var burst = burstQueue.Dequeue();
                    string sentMsg = EmitChatMessageFromViewer(burst.viewer, burst.category, null);
                    // Burst spacing: next message waits roughly as long as the
                    // viewer would spend typing the previous one. A fast typist
                    // bursting 4 "wow wow wow wow" messages won't spam every
                    // 1-2 seconds. Falls back to the fixed minimum when AI was
                    // silent and there's no message to measure.
                    int interval = string.IsNullOrEmpty(sentMsg)
                        ? ViewerFrequencyHelper.GetBurstInterval(burst.viewer.frequency)
                        : ViewerFrequencyHelper.CalcTypingTicks(sentMsg, burst.viewer.frequency);
                    // Each gap is based on the message just posted, so longer lines are followed
                    // by longer pauses.
                    nextBurstTick = CurTick + interval;
                }
                else if (burstQueue.Count == 0)
                {
                    // Only emit new idle chat if burst queue is empty (don't stack)
                    GenerateIdleChat();
                }

                // Schedule next idle chat. Always reseed the timer after a
                // successful emit — a stalled timer never recovers because
                // the Rand.Range candidate is tick-scoped, not retry-scoped.
                if (burstQueue.Count == 0)
                {
                    // Ticks since this session's start hook ran; used only for the warm-up ramp.
                    int sessionElapsed = Find.TickManager.TicksGame - (sessionStartTick >= 0 ? sessionStartTick : 0);
                    // Density formula: bigger audience → chatter faster.
                    // At 1 viewer: slow drip (baseline 600 ticks ≈ 10s).
                    // At 300 viewers: storm (80 ticks ≈ 1.3s, lerp'd on a
                    // log-ish tail so peaks stay readable).
                    float idleBase = 600f;
                    if (audienceSimulator != null)
                    {
                        int audience = Mathf.Max(1, audienceSimulator.GetDisplayAudience());
                        // Example: 150 viewers gives (150-1)/299 ≈ 0.498, so idleBase ≈ 600 - 520
                        // × 0.498 ≈ 341 ticks. 1 viewer stays at 600, and 300 or more is clamped
                        // to 80.
                        idleBase = Mathf.Lerp(600f, 80f, Mathf.Clamp01((audience - 1) / 299f));
                    }
                    // AI backpressure: when the rate limiter pushes back or a
                    // request is still in-flight, stretch the next idle so we
                    // don't hammer the endpoint. Pure-AI mode gets a harsher
                    // multiplier because it has no local fallback to absorb
                    // the lost chatter volume.
                    if (LanviTroSettings.LocalTemplateMode == 2 && AIProviderManager.IsAIEnabled)
                    {
                        // In AI-only mode the audience-based base is stretched to at least 180
                        // ticks while a request is pending, or 300 while the provider is
                        // unavailable; a longer base stays.
                        if (AIProviderManager.IsRequestInFlight)
                            idleBase = Mathf.Max(idleBase, 180f);
                        else if (!AIProviderManager.IsAvailable)
                            idleBase = Mathf.Max(idleBase, 300f);
                    }
                    float interval;
                    if (sessionElapsed < WarmupTicks)
                    {
                        // Example: 1800 ticks into the session with idleBase 341 gives t = 0.5 and
                        // an interval of about 200, so chat starts near 60 ticks and slows to the
                        // normal pace by tick 3600.
                        float t = (float)sessionElapsed / WarmupTicks;
                        interval = Mathf.Lerp(60f, idleBase, t);
                        // ChatDensity divides the interval, so a density of 2 halves the gap and
                        // doubles how often people chat.
                        interval /= LanviTroSettings.ChatDensity;
                    }
                    else
                    {
                        interval = idleBase / LanviTroSettings.ChatDensity;
                    }
                    nextIdleChatTick = CurTick + (int)Rand.Range(interval * 0.7f, interval * 1.3f);
                }
            }

            // Fade management
            if (CurTick % 60 == 0)
            {
                // Walks backwards so RemoveAt does not shift unvisited entries. Expired lines are
                // dropped at once; lines due to fade start fading and are removed on a later pass.
                for (int i = messages.Count - 1; i >= 0; i--)
                {
                    if (messages[i].IsExpired)
                        messages.RemoveAt(i);
                    else if (messages[i].ShouldAutoFade)
                        messages[i].StartFadeOut();
                }

                // Enforce max
                if (messages.Count > LanviTroSettings.MaxMessagesOnScreen)
                {
                    // Example: cap 20 with 23 messages gives excess 3, so the three oldest lines
                    // start fading. The count only drops once they expire and are removed.
                    int excess = messages.Count - LanviTroSettings.MaxMessagesOnScreen;
                    for (int i = 0; i < excess; i++)
                    {
                        if (!messages[i].fadingOut)
                            messages[i].StartFadeOut();
                    }
                }
            }
        }

        /// <summary>
        /// Drawn here rather than in the chat window because the tip and gift effects use
        /// whole-screen coordinates; the window draws itself through the window stack.
        /// </summary>
        public override void GameComponentOnGUI()
        {
            base.GameComponentOnGUI();
            // Chat window (IMGUI) is drawn by Window system automatically
            // Tip effects drawn here since they need global screen coords
            if (!LanviTroSettings.ChatEnabled)
                return;
            if (TipEffectHandler.HasActiveEffects)
                TipEffectHandler.UpdateAndDraw();

            // Gift effects drawn here (global screen coords)
            if (GiftEffectRenderer.HasActiveEffects)
                GiftEffectRenderer.UpdateAndDraw();
        }

        /// <summary>
        /// Entry point for chat lines built in this component. Each viewer line is forwarded to an
        /// active lottery, and the oldest lines beyond the on-screen cap start fading; nothing is
        /// deleted here.
        /// </summary>
        public void AddMessage(ChatMessage msg)
        {
            messages.Add(msg);
            // If lottery is active, auto-register matching participants
            if (StreamInteractionSystem.IsLotteryActive && !msg.isPlayer)
                StreamInteractionSystem.ParticipateLottery(msg.username);
            if (messages.Count > LanviTroSettings.MaxMessagesOnScreen)
            {
                int excess = messages.Count - LanviTroSettings.MaxMessagesOnScreen;
                for (int i = 0; i < excess; i++)
                {
                    if (!messages[i].fadingOut)
                        messages[i].StartFadeOut();
                }
            }
        }

        /// <summary>
        /// Only removes lines that are both expired and fading. This once-a-minute pass backs up
        /// the 60-tick loop in the tick method.
        /// </summary>
        private void CleanupExpiredMessages()
        {
            for (int i = messages.Count - 1; i >= 0; i--)
                if (messages[i].IsExpired && messages[i].fadingOut)
                    messages.RemoveAt(i);
        }

        /// <summary>
        /// One viewer is picked for both the AI request and any local line, so the same identity
        /// speaks either way. Audience heat grows by a fifth of the event's impact, so an impact of
        /// 0.8 adds 0.16.
        /// </summary>
        public void OnGameEvent(GameEventInfo info)
        {
            if (!LanviTroSettings.ChatEnabled)
                return;

            string category = LocalTemplateProvider.EventToCategoryPublic(info.eventType);
            Color baseColor = GetCategoryColor(category);
            // A 30% blend toward the category colour keeps text light. For example, Praise (0.4,
            // 0.9, 0.4) becomes (0.82, 0.97, 0.82).
            Color color = Color.Lerp(Color.white, baseColor, 0.3f);
            ViewerIdentity viewer = GameContextBuilder.PickViewer();

            if (AIProviderManager.IsAIEnabled)
            {
                bool aiSent = false;
                if (AIProviderManager.IsAvailable)
                {
                    AIProviderManager.RequestMessageAs(viewer, category, info.context);
                    aiSent = true;
                }
                if (ShouldUseLocalTemplate(aiSent))
                {
                    // Only the tint is random here; the text still comes from the event type and
                    // its context, so it matches the event whatever the chosen colour.
                    string localCategory = RandomChatCategory();
                    Color localColor = Color.Lerp(Color.white, GetCategoryColor(localCategory), 0.3f);
                    string localMsg = LocalTemplateProvider.GetRandomMessage(info.eventType, info.context);
                    AddMessage(new ChatMessage(viewer.name, localMsg, localColor, false, false, null, localCategory, false, viewer.ShortId));
                }
            }
            else
            {
                string msg = LocalTemplateProvider.GetRandomMessage(info.eventType, info.context);
                AddMessage(new ChatMessage(viewer.name, msg, color, false, false, null, category, false, viewer.ShortId));
            }

            // Boost audience heat
            audienceSimulator.AddHeat(info.impactScore * 0.2f);

            // Delegate to TipManager for viewer tips on positive/negative events
            TipManager.OnGameEvent(info);

            // Social circle broadcast for major stream events (death, insanity)
            SocialCircleMonitor.OnMajorStreamEvent(info.eventType, info.context);
        }

        /// <summary>
        /// Overlapping triggers never shorten a running wave: the end time only moves later. For
        /// example, 10 seconds left plus a new 5-second trigger keeps the 10.
        /// </summary>
        public void TriggerSpamMode(float durationSeconds)
        {
            spamMode = true;
            spamModeEndTime = Mathf.Max(spamModeEndTime, Time.time + durationSeconds);
        }

        /// <summary>
        /// Posts one spam line from a random viewer in grey. The heart-burst effect only fires on
        /// the path without AI.
        /// </summary>
        private void GenerateSpamMessage()
        {
            ViewerIdentity viewer = GameContextBuilder.PickViewer();
            Color color = Color.Lerp(Color.white, new Color(0.6f, 0.6f, 0.6f), 0.3f);

            if (AIProviderManager.IsAIEnabled)
            {
                bool aiSent = false;
                if (AIProviderManager.IsAvailable)
                {
                    AIProviderManager.RequestMessageAs(viewer, "Spam");
                    aiSent = true;
                }
                if (ShouldUseLocalTemplate(aiSent))
                    AddLocalMessage(viewer, "Spam", null, color);
            }
            else
            {
                AddLocalMessage(viewer, "Spam", null, color);
                TipEffectHandler.TriggerHeartBurst(1);
            }
        }

        /// <summary>
        /// Posts one idle line about a random colonist, if one is spawned, and queues the rest of
        /// that viewer's burst. For example, a burst count of 3 queues 2 follow-ups that reuse this
        /// line's category.
        /// </summary>
        private void GenerateIdleChat()
        {
            // Mix of all categories for natural variety.
            string category = ChatCategories[Rand.RangeInclusive(0, ChatCategories.Length - 1)];

            Dictionary<string, string> context = new Dictionary<string, string>();
            Map map = Find.CurrentMap;
            if (map != null)
            {
                Pawn pawn = map.mapPawns.FreeColonistsSpawned.RandomElementWithFallback();
                // Key used by AddLocalMessage, which replaces "{pawn}" in a template with this
                // short name.
                if (pawn != null) context["pawn"] = pawn.Name?.ToStringShort ?? "???";
            }

            // Pick the viewer FIRST so AI + local fallback + bursts all see the
            // same identity → hash colour stays stable for the whole burst.
            ViewerIdentity viewer = GameContextBuilder.PickViewer();

            string sentMessage = EmitChatMessageFromViewer(viewer, category, context);

            // Burst: viewer typing multiple messages. Spacing is computed when
            // the burst actually runs (see CalcTypingTicks) so messages reflect
            // the viewer's typing speed.
            int burstCount = viewer.GetBurstCount();
            for (int i = 1; i < burstCount; i++)
                burstQueue.Enqueue(new PendingBurst { viewer = viewer, category = category });
            if (burstCount > 1)
            {
                int minBurstInterval = string.IsNullOrEmpty(sentMessage)
                    ? ViewerFrequencyHelper.GetBurstInterval(viewer.frequency)
                    : ViewerFrequencyHelper.CalcTypingTicks(sentMessage, viewer.frequency);
                // The first follow-up is spaced by this line's typing time. When only the AI
                // replied and no local text came back, the viewer's fixed burst interval is used
                // instead.
                nextBurstTick = CurTick + minBurstInterval;
            }
        }

        private static string RandomChatCategory()
        {
            // Rand.Range with ints excludes the upper bound, so this picks an index from 0 to 3.
            return ChatCategories[Rand.Range(0, ChatCategories.Length)];
        }

        /// <summary>
        /// Emit one chat message. If AI is enabled and available, request AI
        /// output on the caller-picked viewer; a local template message under
        /// that same viewer identity may be added as well, depending on the
        /// local template mode. Without AI, emit a local template message.
        /// Returns the message text that was added locally, or null if no
        /// local message was produced — lets callers size burst spacing to
        /// the actual post length.
        /// </summary>
        private string EmitChatMessageFromViewer(ViewerIdentity viewer, string category, Dictionary<string, string> context = null)
        {
            if (AIProviderManager.IsAIEnabled)
            {
                bool aiSent = false;
                if (AIProviderManager.IsAvailable)
                {
                    AIProviderManager.RequestMessageAs(viewer, category, context);
                    aiSent = true;
                }
                else
                {
                    Log.Warning($"[LanviTro] AI not available: enabled={AIProviderManager.IsAIEnabled} cooldown={AIProviderManager.IsInCooldown} inFlight={AIProviderManager.IsRequestInFlight}");
                }
                // The local line gets a random category and its tint, not the requested category.
                if (ShouldUseLocalTemplate(aiSent, idle: true))
                {
                    string localCategory = RandomChatCategory();
                    Color localColor = Color.Lerp(Color.white, GetCategoryColor(localCategory), 0.3f);
                    return AddLocalMessage(viewer, localCategory, context, localColor);
                }
                return null;
            }
            // Without AI, the requested category sets both the template pool and the tint.
            Color catColor = GetCategoryColor(category);
            Color color = Color.Lerp(Color.white, catColor, 0.3f);
            return AddLocalMessage(viewer, category, context, color);
        }

        /// <summary>
        /// Decide whether local template should fire alongside the AI request.
        /// Reads LanviTroSettings.LocalTemplateMode (0=Always, 1=Auto, 2=AI-only, 3=Off).
        /// aiSent = true when the caller just dispatched to the AI;
        /// idle = true for low-priority periodic chatter where 20% local in
        /// Auto mode keeps the feed lively.
        /// </summary>
        private static bool ShouldUseLocalTemplate(bool aiSent, bool idle = false)
        {
            // Any value other than 0, 2 or 3 falls through to the Auto rules at the end.
            int mode = LanviTroSettings.LocalTemplateMode;
            if (mode == 3) return false;        // Local Off
            if (mode == 0) return true;         // Always Local
            if (mode == 2)
            {
                // AI-only: skip local when the model is actually on the
                // hook; if AI is cooling down, fall back to local for that
                // tick so the user never sees dead air. While an AI request
                // is mid-flight, also fill the remaining gap locally so the
                // wait time is filled. 50% rate keeps most ticks AI.
                if (AIProviderManager.IsRequestInFlight)
                    return Rand.Chance(0.5f);
                // In AI-only mode, a provider that is neither busy nor cooling down gets no local
                // line, leaving the chat to the AI.
                if (AIProviderManager.IsInCooldown)
                    return true;
                return false;
            }
            // Auto (default)
            if (aiSent)
            {
                // AI handled it. While the request is still in flight, fire
                // local to fill the wait gap (otherwise heavy models look
                // like dead air while they think). Otherwise idle chatter
                // keeps the screen lively with a ~20% chance.
                if (AIProviderManager.IsRequestInFlight)
                    return true;
                // Non-idle callers never get an extra local line once a finished AI request has
                // handled them.
                return idle && Rand.Chance(0.2f);
            }
            // AI was bypassed (rate limit, no model, rejected). Always fire
            // so the user sees the chat stream rather than a dead-air gap.
            return true;
        }

        /// <summary>
        /// Pick a random local template in `category`, substitute any context
        /// keys, push to AddMessage. Returns the rendered text.
        /// </summary>
        private string AddLocalMessage(ViewerIdentity viewer, string category, Dictionary<string, string> context, Color color)
        {
            // Example: a context with pawn=Ann turns "{pawn} is amazing" into "Ann is amazing";
            // keys with no placeholder in the template change nothing.
            string msg = LocalTemplateProvider.GetRandomMessageForCategory(category);
            if (context != null)
            {
                foreach (var kv in context)
                    msg = msg.Replace($"{{{kv.Key}}}", kv.Value);
            }
            // The viewer's ShortId goes with the name so every line from one identity is tagged
            // the same way.
            AddMessage(new ChatMessage(viewer.name, msg, color, false, false, null, category, false, viewer.ShortId));
            return msg;
        }

        /// <summary>
        /// Three separate viewer picks, each with its own greeting template, all tinted light blue
        /// like the Greeting category. A chat that already has lines (a loaded game, or a new game
        /// greeted by FinalizeInit) gets none.
        /// </summary>
        private void GenerateGreetings()
        {
            if (messages.Count > 0) return;
            for (int i = 0; i < 3; i++)
            {
                string msg = LocalTemplateProvider.GetRandomMessageForCategory("Greeting");
                ViewerIdentity viewer = GameContextBuilder.PickViewer();
                Color color = Color.Lerp(Color.white, new Color(0.4f, 0.7f, 1f), 0.3f);
                AddMessage(new ChatMessage(viewer.name, msg, color, false, false, null, "Greeting", false, viewer.ShortId));
            }
        }

        /// <summary>
        /// Unknown categories get a light grey. Callers blend these colours 30% toward white before
        /// showing them.
        /// </summary>
        public static Color GetCategoryColor(string category)
        {
            switch (category)
            {
                case "Praise": return new Color(0.4f, 0.9f, 0.4f);
                case "Mock": return new Color(1f, 0.4f, 0.3f);
                case "Tease": return new Color(0.7f, 0.4f, 0.9f);
                case "Exclaim": return new Color(1f, 0.85f, 0.2f);
                case "Spam": return new Color(0.6f, 0.6f, 0.6f);
                case "Greeting": return new Color(0.4f, 0.7f, 1f);
                default: return new Color(0.8f, 0.8f, 0.8f);
            }
        }

        /// <summary>
        /// Returns early if our window is still open, so repeated calls never stack windows. A
        /// saved layout is applied only when the saved X is 0 or more.
        /// </summary>
        public void OpenChatWindow()
        {
            if (chatWindow != null && Find.WindowStack.IsOpen(chatWindow))
                return;
            chatWindow = new LiveChatWindow();
            Find.WindowStack.Add(chatWindow);
            if (LanviTroSettings.ChatWindowX >= 0f)
            {
                // Width, height and Y each fall back to the window's default when their saved
                // value is unset. A saved X alone is enough to move the window.
                float w = LanviTroSettings.ChatWindowW > 0f ? LanviTroSettings.ChatWindowW : chatWindow.windowRect.width;
                float h = LanviTroSettings.ChatWindowH > 0f ? LanviTroSettings.ChatWindowH : chatWindow.windowRect.height;
                float y = LanviTroSettings.ChatWindowY >= 0f ? LanviTroSettings.ChatWindowY : chatWindow.windowRect.y;
                chatWindow.windowRect = new Rect(LanviTroSettings.ChatWindowX, y, w, h);
            }
        }

        public void CloseChatWindow()
        {
            // Drop any IMGUI keyboard focus on the chat textfield before
            // closing. Otherwise the focus state outlives the window, and
            // Return keeps being routed to the chat field rather than to
            // RimWorld's in-game speed-toggle shortcut.
            UI.UnfocusCurrentControl();
            // Clearing the field lets the next OpenChatWindow build a fresh window instead of
            // reusing a closed one.
            if (chatWindow != null)
            {
                Find.WindowStack.TryRemove(chatWindow, doCloseSound: false);
                chatWindow = null;
            }
        }

        /// <summary>
        /// Rolls at most one purchase per check, and only while a sale is running with items
        /// listed. The buyer is a randomly picked viewer.
        /// </summary>
        private void ProcessSalesTick()
        {
            LivestreamSalesManager mgr = LivestreamSalesManager.Instance;
            if (mgr == null || !mgr.isSelling || mgr.salesItems.Count == 0)
                return;

            // Chat fires more often when audience is hot. Cap raised so a
            // packed stream feels actually alive — the item queue still
            // serializes one purchase at a time, so no double-darken.
            float heat = audienceSimulator?.HeatNormalized ?? 0f;
            // Example: heat 0.5 gives a 15% chance to buy, from 5% at zero heat up to 25% at full
            // heat.
            float buyChance = Mathf.Lerp(0.05f, 0.25f, heat);
            if (!Rand.Chance(buyChance))
                return;

            // Pick random item
            var available = mgr.salesItems.Where(s => !s.IsSoldOut).ToList();
            // Every listed item may be sold out even though the list is not empty.
            if (available.Count == 0) return;
            SalesItem item = available.RandomElement();

            // Pick viewer and sell
            ViewerIdentity buyer = GameContextBuilder.PickViewer();
            mgr.TrySellItem(item, buyer.name);
        }

        /// <summary>
        /// Periodically check colonists for needs/conditions and generate
        /// thematic "alert" events so chat reacts to colony state.
        /// </summary>
        private void CheckColonistAlerts()
        {
            if (!LanviTroSettings.ChatEnabled) return;
            Map map = Find.CurrentMap;
            if (map == null) return;

            // Clear recent alert memory periodically
            int now = Find.TickManager.TicksGame;
            // lastAlertCleanupTick starts at 0, so the first clear happens once the game passes
            // tick 6000.
            if (now - lastAlertCleanupTick > 6000)
            {
                recentAlertPawns.Clear();
                lastAlertCleanupTick = now;
            }

            List<Pawn> colonists = map.mapPawns.FreeColonistsSpawned;
            if (colonists.Count == 0) return;

            // Check for individual colonist conditions
            foreach (Pawn pawn in colonists.InRandomOrder())
            {
                string pawnName = pawn.LabelShort;
                if (recentAlertPawns.Contains(pawnName)) continue;

                string alertType = null;
                float impactScore = 0.5f;

                // Conditions are tried in priority order, and only the first match counts. A
                // starving pawn reports hunger even if also exhausted or in pain. Missing needs or
                // health data compare as false and are skipped.
                if (pawn.needs?.food?.CurLevelPercentage < 0.1f)
                {
                    alertType = "hunger";
                    impactScore = 0.8f; // Critical
                }
                else if (pawn.needs?.rest?.CurLevelPercentage < 0.1f)
                {
                    alertType = "exhausted";
                    impactScore = 0.7f;
                }
                else if (pawn.health?.capacities?.GetLevel(PawnCapacityDefOf.Moving) < 0.3f)
                {
                    alertType = "injured";
                    impactScore = 0.7f;
                }
                else if (pawn.health?.hediffSet?.PainTotal > 0.5f)
                {
                    alertType = "pain";
                    impactScore = 0.6f;
                }
                else if (pawn.needs?.mood?.CurLevelPercentage < 0.15f)
                {
                    alertType = "sad";
                    impactScore = 0.5f;
                }

                // A matching pawn that loses the 30% roll is not remembered, so it can be picked
                // on the next check.
                if (alertType != null && Rand.Chance(0.3f)) // 30% chance per pawn
                {
                    recentAlertPawns.Add(pawnName);
                    var ctx = new Dictionary<string, string>
                    {
                        ["pawn"] = pawn.Name?.ToStringShort ?? "???",
                        ["alertType"] = alertType
                    };
                    // Sent through OnGameEvent so the alert gets the normal viewer reaction, heat
                    // boost, tip handling and social broadcast.
                    Instance?.OnGameEvent(new GameEventInfo(GameEventType.LetterReceived, impactScore, map, ctx));
                    break; // Only one alert per check
                }
            }

            // Check for colony-wide bedroom conditions (throttled: the bed
            // count is rebuilt at most every 6000 ticks rather than every
            // alert check).
            bool rebuildBeds = now - bedCacheTick > 6000 || cachedBedCount < 0;
            if (rebuildBeds)
            {
                cachedBedCount = map.listerBuildings.allBuildingsColonist.Count(b => b.def.IsBed);
                bedCacheTick = now;
            }
            int bedCount = cachedBedCount;
            int colonistCount = colonists.Count;
            // Example: 5 colonists with 4 beds is eligible and fires 15% of the time; 3 colonists
            // with no beds never fires because the count must be over 3.
            if (colonistCount > bedCount && colonistCount > 3 && Rand.Chance(0.15f))
            {
                var ctx = new Dictionary<string, string>
                {
                    ["alertType"] = "noBeds",
                    ["colonists"] = colonistCount.ToString(),
                    ["beds"] = bedCount.ToString()
                };
                Instance?.OnGameEvent(new GameEventInfo(GameEventType.LetterReceived, 0.5f, map, ctx));
            }
        }

        /// <summary>
        /// Messages, the audience simulator and the sales manager are saved by this component. The
        /// static subsystems save their own data inside the same save block, so they must stay in
        /// step with the load order here.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref messages, "messages", LookMode.Deep);
            Scribe_Deep.Look(ref audienceSimulator, "audienceSimulator");
            StreamPKSystem.ExposeData();
            StreamInteractionSystem.ExposeData();
            ChatVoteSystem.Instance.ExposeData();
            TipManager.ExposeData();
            FactionFanSystem.ExposeData();
            SocialCircleMonitor.ExposeData();
            // Static properties cannot be passed by ref, so the manager goes through a local. On
            // save, a missing manager is replaced by a new empty one; on load, the restored one
            // becomes the shared Instance.
            LivestreamSalesManager mgr = LivestreamSalesManager.Instance ?? new LivestreamSalesManager();
            Scribe_Deep.Look(ref mgr, "salesManager");
            LivestreamSalesManager.Instance = mgr;

            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                // A save without these entries would leave them null, so empty defaults are put
                // back before any tick uses them.
                if (messages == null) messages = new List<ChatMessage>();
                if (audienceSimulator == null) audienceSimulator = new AudienceSimulator();
                Instance = this;
            }
        }
    }
}
