/*
 * Simulates a live-stream audience for the colony game and draws celebration effects over the game
 * screen. TipEffectHandler keeps three static particle lists that the Trigger methods append to;
 * UpdateAndDraw must run inside a GUI draw pass, where it advances, draws and removes expired
 * particles. AudienceSimulator turns elapsed game ticks and a decaying heat score into a smoothed
 * viewer count, a separate display count and a follower count, all saved with the game.
 * CustomViewerManager holds user-defined viewers as the source list, pushes them into the viewer
 * pool and moves them to and from a pipe-separated text form. ViewerIdentity is a saved viewer
 * profile whose messages, favor and tips promote it through ranks, posting a chat notice on each
 * step.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace LanviTro
{
    // ============================================================
    // Tip 特效处理器（粒子系统）
    // ============================================================

    /// <summary>
    /// Tip 特效处理器 - 管理弹幕显示时的粒子特效
    /// 特效：爱心飘落、超火箭、狂欢模式
    /// </summary>
    public static class TipEffectHandler
    {
        // 粒子列表
        public static List<HeartParticle> heartParticles = new List<HeartParticle>();

        /// <summary>
        /// 是否有激活的粒子特效（用于决定是否需要持续刷新 UI）
        /// </summary>
        public static bool HasActiveEffects => heartParticles.Count > 0 || rocketEffects.Count > 0 || fireworkParticles.Count > 0;
        /// <summary>
        /// Each rocket entry draws a screen flash, rising text and flame trail until its duration
        /// runs out.
        /// </summary>
        public static List<RocketEffect> rocketEffects = new List<RocketEffect>();
        /// <summary>
        /// Holds both spark bursts and flame trail pieces; a particle whose createdAt is in the
        /// future stays in the list undrawn until that time arrives.
        /// </summary>
        public static List<FireworkParticle> fireworkParticles = new List<FireworkParticle>();

        /// <summary>
        /// 触发爱心飘落特效
        /// </summary>
        public static void TriggerHeartBurst(int count, float originX = -1, float originY = -1)
        {
            // Negative coordinates mean use the default origin near the top-right corner, so an
            // explicit origin of 0 is kept as given.
            if (originX < 0) originX = UI.screenWidth - 160;
            if (originY < 0) originY = 100;

            for (int i = 0; i < count; i++)
            {
                // Hearts spread up to 60 px sideways and 30 px vertically around the origin; reds
                // dominate the colour because red is drawn from 0.9 to 1 while green and blue stay
                // low.
                heartParticles.Add(new HeartParticle
                {
                    x = originX + Rand.Range(-60f, 60f),
                    y = originY + Rand.Range(-30f, 30f),
                    velocityY = Rand.Range(80f, 150f),
                    velocityX = Rand.Range(-25f, 25f),
                    scale = Rand.Range(1.5f, 2.5f),
                    alpha = 1f,
                    color = new Color(Rand.Range(0.9f, 1f), Rand.Range(0.1f, 0.4f), Rand.Range(0.2f, 0.5f)),
                    createdAt = Time.time
                });
            }
        }

        /// <summary>
        /// 触发超火箭特效（火焰粒子 + 超火箭文字）
        /// </summary>
        public static void TriggerSuperRocketEffect(string username)
        {
            // The rocket text and the spark burst start together, both stamped with the same
            // Time.time, so the 4 s duration and the spark lifespans run from one moment.
            rocketEffects.Add(new RocketEffect
            {
                username = username,
                createdAt = Time.time,
                duration = 4f
            });

            // 触发火花庆祝
            for (int i = 0; i < 15; i++)
            {
                // A random direction on the full circle with a random speed gives an uneven burst;
                // the 15 sparks start from the point 40% up the drawn y axis, because firework y
                // is flipped when drawn.
                float angle = Rand.Range(0f, 360f) * Mathf.Deg2Rad;
                float speed = Rand.Range(100f, 250f);
                fireworkParticles.Add(new FireworkParticle
                {
                    x = UI.screenWidth / 2f,
                    y = UI.screenHeight * 0.4f,
                    velocityX = Mathf.Cos(angle) * speed,
                    velocityY = Mathf.Sin(angle) * speed,
                    scale = Rand.Range(1.2f, 2f),
                    alpha = 1f,
                    color = new Color(Rand.Range(0.9f, 1f), Rand.Range(0.3f, 0.6f), Rand.Range(0.1f, 0.3f)),
                    createdAt = Time.time,
                    lifespan = Rand.Range(1.5f, 2.5f),
                    isRocketTrail = true
                });
            }
        }

        /// <summary>
        /// 触发狂欢模式特效（烟花爆炸）
        /// </summary>
        public static void TriggerCarnivalEffect(string username)
        {
            // 多个烟花爆炸点
            for (int burst = 0; burst < 3; burst++)
            {
                // Three burst centres are placed at random within the middle of the screen, 20 to
                // 80% across and 30 to 70% down.
                float burstX = UI.screenWidth * Rand.Range(0.2f, 0.8f);
                float burstY = UI.screenHeight * Rand.Range(0.3f, 0.7f);

                for (int i = 0; i < 12; i++)
                {
                    // Twelve evenly spaced directions (30 degrees apart) with up to 0.2 radians of
                    // jitter give a ring-shaped burst rather than a random cloud.
                    float angle = (i / 12f) * 360f * Mathf.Deg2Rad + Rand.Range(-0.2f, 0.2f);
                    float speed = Rand.Range(80f, 180f);
                    // createdAt is offset by 0.3 s per burst, so the bursts go off at 0, 0.3 and
                    // 0.6 s; until then UpdateAndDraw skips their particles.
                    fireworkParticles.Add(new FireworkParticle
                    {
                        x = burstX,
                        y = burstY,
                        velocityX = Mathf.Cos(angle) * speed,
                        velocityY = Mathf.Sin(angle) * speed,
                        scale = Rand.Range(0.8f, 1.5f),
                        alpha = 1f,
                        color = new Color(Rand.Range(0.5f, 1f), Rand.Range(0.2f, 1f), Rand.Range(0.5f, 1f)),
                        createdAt = Time.time + burst * 0.3f,
                        lifespan = Rand.Range(1f, 2f),
                        isRocketTrail = false
                    });
                }
            }
        }

        /// <summary>
        /// 更新并绘制所有粒子（每帧调用）
        /// </summary>
        public static void UpdateAndDraw()
        {
            // One deltaTime value drives all three lists this frame; the per-frame damping factors
            // below are not scaled by it, so slowdown depends on frame rate.
            float deltaTime = Time.deltaTime;

            // 爱心粒子（上飘效果）
            for (int i = heartParticles.Count - 1; i >= 0; i--)
            {
                // Particles are classes, so changes made through p persist in the list; iterating
                // backwards keeps RemoveAt from skipping the next entry.
                var p = heartParticles[i];
                // y grows by the upward-named velocity, which in GUI coordinates moves the heart
                // toward the bottom of the screen.
                p.y += p.velocityY * deltaTime;
                p.x += p.velocityX * deltaTime;
                p.velocityY *= 0.98f;
                // Alpha drops 0.4 per second from 1, so each heart lives about 2.5 s.
                p.alpha -= deltaTime * 0.4f;

                if (p.alpha <= 0)
                {
                    heartParticles.RemoveAt(i);
                    continue;
                }

                Color originalColor = GUI.color;
                GUI.color = new Color(p.color.r, p.color.g, p.color.b, p.alpha);

                // A scale of 1.5 to 2.5 gives a 45 to 75 px label box centred on the particle
                // position.
                float size = 30f * p.scale;
                Rect heartRect = new Rect(p.x - size / 2, p.y - size / 2, size, size);
                Text.Font = GameFont.Medium;
                Text.Anchor = TextAnchor.MiddleCenter;
                GUI.Label(heartRect, "<3");
                // Font and anchor are put back to Small and UpperLeft after each label so later
                // GUI code does not inherit the centred medium style.
                Text.Font = GameFont.Small;
                Text.Anchor = TextAnchor.UpperLeft;

                GUI.color = originalColor;
            }

            // 火箭特效（火焰尾迹 + 超火箭文字）
            for (int i = rocketEffects.Count - 1; i >= 0; i--)
            {
                var effect = rocketEffects[i];
                // Rocket timing uses real time (Time.time) rather than game ticks, so it keeps
                // running while the game is paused.
                float elapsed = Time.time - effect.createdAt;
                if (elapsed > effect.duration)
                {
                    rocketEffects.RemoveAt(i);
                    continue;
                }

                float t = elapsed / effect.duration;
                // With duration 4 the text stays fully opaque until 3.2 s, then fades linearly; at
                // t = 0.9 (3.6 s) fade is 0.5.
                float fade = t < 0.8f ? 1f : 1f - (t - 0.8f) / 0.2f; // 80% 后淡出

                // 顶部闪光
                float flashAlpha = 0;
                // The full-screen tint appears only in the first 0.3 s, going from 0.3 alpha down
                // to 0.
                if (elapsed < 0.3f)
                    flashAlpha = 0.3f * (1f - elapsed / 0.3f);

                if (flashAlpha > 0)
                {
                    Color origColor = GUI.color;
                    GUI.color = new Color(1f, 0.8f, 0.2f, flashAlpha);
                    GUI.DrawTexture(new Rect(0, 0, UI.screenWidth, UI.screenHeight), BaseContent.WhiteTex);
                    GUI.color = origColor;
                }

                // 火箭升天效果（向上飘出的火焰）
                float rocketY = UI.screenHeight * (1f - t * 0.7f);
                // rocketY starts at the screen bottom and moves up to 30% of screen height by the
                // end of the effect.
                float rocketX = UI.screenWidth / 2f;

                // 火焰尾迹
                if (elapsed > 0.2f && elapsed < effect.duration * 0.7f)
                {
                    // Two trail pieces are spawned per frame between 0.2 s and 70% of the duration
                    // (2.8 s for 4 s), so the number of trail particles grows with frame rate.
                    for (int j = 0; j < 2; j++)
                    {
                        // Trail pieces are short-lived, 0.3 to 0.6 s, and are then handled by the
                        // firework loop below like any other particle.
                        fireworkParticles.Add(new FireworkParticle
                        {
                            x = rocketX + Rand.Range(-15f, 15f),
                            y = UI.screenHeight - rocketY - 30f, // particle y counts from the bottom
                            velocityX = Rand.Range(-30f, 30f),
                            velocityY = Rand.Range(20f, 60f),
                            scale = Rand.Range(0.4f, 0.8f),
                            alpha = 0.8f,
                            color = new Color(1f, Rand.Range(0.4f, 0.7f), Rand.Range(0.1f, 0.3f)),
                            createdAt = Time.time,
                            lifespan = Rand.Range(0.3f, 0.6f),
                            isRocketTrail = true
                        });
                    }
                }

                // 超火箭文字
                Color origColor2 = GUI.color;
                GUI.color = new Color(1f, 0.7f, 0.2f, fade);
                Text.Font = GameFont.Medium;
                Text.Anchor = TextAnchor.MiddleCenter;
                float textY = rocketY - 60f;
                // The 400 by 80 px label is centred on rocketX and sits 60 px above rocketY,
                // showing the fixed banner and the username on a second line.
                Widgets.Label(new Rect(rocketX - 200f, textY, 400f, 80f), ">>> SUPER ROCKET! >>>\n" + effect.username);
                Text.Font = GameFont.Small;
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = origColor2;
            }

            // 烟花粒子
            for (int i = fireworkParticles.Count - 1; i >= 0; i--)
            {
                var p = fireworkParticles[i];
                float elapsed = Time.time - p.createdAt;
                // A negative elapsed time marks a delayed carnival burst; it is neither moved nor
                // drawn nor expired yet.
                if (elapsed < 0) continue;

                if (elapsed > p.lifespan)
                {
                    fireworkParticles.RemoveAt(i);
                    continue;
                }

                // Velocity decays by 4% per frame and velocityY gains 30 per second each frame,
                // the line marked as gravity.
                p.x += p.velocityX * deltaTime;
                p.y += p.velocityY * deltaTime;
                p.velocityX *= 0.96f;
                p.velocityY *= 0.96f;
                p.velocityY += 30f * deltaTime; // 重力

                float t = elapsed / p.lifespan;
                // Alpha is recomputed from age each frame, so any starting alpha is replaced on
                // the first update; half-way through the lifespan alpha is 0.5.
                p.alpha = 1f - t;
                // Scale eases toward 0 by half of deltaTime per frame, so a particle can also be
                // removed early once its scale reaches 0.1.
                p.scale = Mathf.Lerp(p.scale, 0f, deltaTime * 0.5f);

                if (p.alpha <= 0 || p.scale <= 0.1f)
                {
                    fireworkParticles.RemoveAt(i);
                    continue;
                }

                Color originalColor = GUI.color;
                GUI.color = new Color(p.color.r, p.color.g, p.color.b, p.alpha);

                // Trail pieces use a 10 px base square and sparks a 14 px base; the drawn y is
                // flipped against screen height, unlike the heart loop.
                float size = (p.isRocketTrail ? 10f : 14f) * p.scale;
                Rect particleRect = new Rect(p.x - size / 2, UI.screenHeight - p.y - size / 2, size, size);

                if (p.isRocketTrail)
                {
                    // 火焰尾迹：使用方形像素粒子
                    GUI.DrawTexture(particleRect, BaseContent.WhiteTex);
                }
                else
                {
                    // 烟花碎片：使用随机星形字符
                    string[] starGlyphs = new string[] { "✦", "✧", "★", "☆", "❋" };
                    // A new star character is picked every frame, so each spark flickers between
                    // glyphs while it lives.
                    string glyph = starGlyphs[Rand.Range(0, starGlyphs.Length)];
                    GUI.Label(particleRect, glyph);
                }

                GUI.color = originalColor;
            }
        }
    }

    /// <summary>
    /// 爱心粒子数据
    /// </summary>
    public class HeartParticle
    {
        /// <summary>
        /// Screen-space position in pixels, updated every frame by UpdateAndDraw.
        /// </summary>
        public float x;
        public float y;
        public float velocityX;
        /// <summary>
        /// Pixels per second; multiplied by 0.98 each frame.
        /// </summary>
        public float velocityY;
        public float scale;
        /// <summary>
        /// Starts at 1 and falls 0.4 per second; the heart is removed at 0.
        /// </summary>
        public float alpha;
        public Color color;
        public float createdAt;
    }

    /// <summary>
    /// 火箭特效数据
    /// </summary>
    public class RocketEffect
    {
        /// <summary>
        /// Shown on the second line of the rocket banner.
        /// </summary>
        public string username;
        public float createdAt;
        /// <summary>
        /// Seconds the effect stays in the list; the trail window and fade-out are fractions of it.
        /// </summary>
        public float duration;
    }

    /// <summary>
    /// 烟花粒子数据
    /// </summary>
    public class FireworkParticle
    {
        public float x;
        public float y;
        public float velocityX;
        public float velocityY;
        public float scale;
        public float alpha;
        public Color color;
        /// <summary>
        /// A value later than the current Time.time delays the particle, which is how the carnival
        /// bursts are staggered.
        /// </summary>
        public float createdAt;
        /// <summary>
        /// Seconds until removal; alpha is 1 minus the fraction of it used.
        /// </summary>
        public float lifespan;
        /// <summary>
        /// Chooses between a plain square and a star glyph when drawn, and a 10 px or 14 px base
        /// size.
        /// </summary>
        public bool isRocketTrail;
    }

    // ============================================================
    // 观众模拟器
    // ============================================================

    /// <summary>
    /// 观众模拟器 - 维护每局对局的动态观看人数
    /// 人数由基础值（随游戏时间增长）+ 热度修正 构成
    /// 玩家状况越好（热度越高），观看人数越多
    /// </summary>
    public class AudienceSimulator : IExposable
    {
        /// <summary>
        /// 当前显示观看人数（即时跳动）
        /// </summary>
        public int currentAudience;

        /// <summary>
        /// 玩家热度分数（0-10 线性衰减）
        /// </summary>
        public float heatScore;

        /// <summary>
        /// 热度衰减速率（每次 Tick 减少的量）
        /// </summary>
        private float heatDecayRate = 0.001f;

        /// <summary>
        /// 基础人数（随机波动）
        /// </summary>
        private int baseAudience;

        /// <summary>
        /// 上次人数波动的 tick
        /// </summary>
        private int audienceFluctuationTick;

        /// <summary>
        /// 每局开始时的 tick（用于计算自然增长）
        /// </summary>
        private int sessionStartTick = -1;

        /// <summary>
        /// 直播间互动增长度
        /// 反映粉丝的持续热情程度，与实时人数部分同步但更平滑
        /// </summary>
        public int displayFollowerCount;

        /// <summary>
        /// 上次增长度更新的 tick
        /// </summary>
        private int followerGrowthTick;

        /// <summary>
        /// 基础人数增长满级所需的 tick 数
        /// </summary>
        private const int GrowthDurationTicks = 75000;

        /// <summary>
        /// 基础人数增长的上限
        /// </summary>
        private const int MaxBaseAudience = 80;

        /// <summary>
        /// 倍率值 = 当前人数 / 100，表示当前人数是基础值的几倍
        /// 限制最小 0.5，人数越多倍率越高
        /// </summary>
        public float AudienceMultiplier => Mathf.Max(0.5f, currentAudience / 100f);

        /// <summary>
        /// All counters start at zero; OnSessionStart or the first Tick gives the audience its
        /// starting value.
        /// </summary>
        public AudienceSimulator()
        {
            currentAudience = 0;
            baseAudience = 0;
            heatScore = 0;
            displayFollowerCount = 0;
        }

        /// <summary>
        /// 新局开始时调用（在 StartSession 中）
        /// </summary>
        public void OnSessionStart()
        {
            // Growth toward the cap is measured from this tick; the value is saved, so after a
            // load the growth curve continues from the original start.
            sessionStartTick = Find.TickManager.TicksGame;

            // 开局时立即给予基础人数（而非从 0 冷启动）
            growthCompleteTick = sessionStartTick + GrowthDurationTicks;

            // 如果是存档加载后恢复已有状态，保留已有的 currentAudience
            if (currentAudience <= 0 && baseAudience <= 0)
            {
                // Seeded with 5 only when both counts are empty, so a loaded save keeps its
                // restored audience.
                currentAudience = 5;
                baseAudience = 5;
            }
        }

        /// <summary>
        /// 基础人数增长截止时间（sessionStart + GrowthDurationTicks）
        /// </summary>
        private int growthCompleteTick;

        /// <summary>
        /// 周期性更新观看人数与热度
        /// </summary>
        public void Tick()
        {
            // Changes per call: the base count every 600 ticks, the follower count every 600
            // ticks, heat decay by 0.001 and a step of currentAudience toward its target. At this
            // rate heat falls from 10 to 0 over 10000 calls.
            int currentTick = Find.TickManager.TicksGame;

            // 每 600 ticks（约 10 秒）刷新一次波动
            if (currentTick - audienceFluctuationTick > 600)
            {
                // The fluctuation and follower tick stamps are not saved, so right after a load
                // both refresh on the first call once the game is past tick 600.
                audienceFluctuationTick = currentTick;

                // 确保 sessionStartTick 已初始化
                if (sessionStartTick < 0)
                {
                    // Covers the case where Tick runs before OnSessionStart has been called or
                    // after loading a save without a start tick.
                    OnSessionStart();
                }

                // 计算基础人数的随时间增长曲线
                // 经过 GrowthDurationTicks 后满级
                float elapsedFraction = Mathf.Clamp01((currentTick - sessionStartTick) / (float)GrowthDurationTicks);
                // Growth is linear over 75000 ticks; after 37500 ticks the fraction is 0.5, so
                // growthTarget is 40 and growthMin is 13.
                int growthTarget = Mathf.RoundToInt(MaxBaseAudience * elapsedFraction);
                int growthMin = Mathf.Max(2, growthTarget / 3); // 波动下限

                // 在增长目标值内做小幅随机波动
                int delta = Rand.RangeInclusive(-1, 2);
                // The random step of -1 to +2 leans upward, so the base count tends to climb to
                // growthTarget and then hover just under it.
                baseAudience = Mathf.Clamp(baseAudience + delta, growthMin, Mathf.Max(growthMin, growthTarget));

                // 偶尔小幅回落（不低于下限）
                if (Rand.Chance(0.05f) && baseAudience > growthMin + 3)
                {
                    // A 5% chance of losing one viewer, but only when the base is more than 3
                    // above the lower bound, so this dip never pushes it below growthMin.
                    baseAudience--;
                }

                // 确保不超出最大基础值
                baseAudience = Mathf.Min(baseAudience, MaxBaseAudience);
            }

            // 每 600 ticks 更新一次粉丝增长度
            if (currentTick - followerGrowthTick > 600)
            {
                // Follower growth uses its own timestamp, so it runs on its own 600-tick schedule
                // independent of the base fluctuation.
                followerGrowthTick = currentTick;
                TickFollowerGrowth();
            }

            // 热度线性衰减：每 tick 减少固定量
            heatScore = Mathf.Max(0, heatScore - heatDecayRate);

            // 计算目标人数
            // 热度上限为 10，映射到额外的 0~200 人
            int heatBonus = Mathf.RoundToInt(heatScore * 20); // 10 个热度对应 200 人
            // heatBonus is heat times 20, rounded: heat 2.5 adds 50 viewers and heat 10 adds 200.
            int target = baseAudience + heatBonus;

            // 目标人数不低于 0
            target = Mathf.Max(target, 0);

            // 逐步逼近目标值（每次最多变化 1-3 人），避免人数跳变
            if (currentAudience < target)
            {
                // Rises by 1 to 3 per call without passing the target; with 40 current and a
                // target of 41 it stops at 41.
                currentAudience = Mathf.Min(target, currentAudience + Rand.RangeInclusive(1, 3));
            }
            else if (currentAudience > target)
            {
                // Falls by 1 to 2 per call without going below the target, so a failure penalty or
                // heat loss shows up gradually.
                currentAudience = Mathf.Max(target, currentAudience - Rand.RangeInclusive(1, 2));
            }
        }

        /// <summary>
        /// 每 600 ticks（约 10 秒）更新粉丝增长度
        /// 规律：增长度 ≈ 实时人数的 1/2000
        /// 热度越高增长越快
        /// </summary>
        private void TickFollowerGrowth()
        {
            // 确保增长度不为负
            if (displayFollowerCount < 0) displayFollowerCount = 0;

            // 增长基根：当前人数的 1/2000
            int currentAudienceValue = GetDisplayAudience();
            // The random factor ranges from -0.5 to 1.2, so growth can be negative; with a display
            // audience of 4000 the base term is about -1 to +2.
            int baseGrowth = Mathf.RoundToInt(currentAudienceValue / 2000f * Rand.Range(-0.5f, 1.2f));

            // 热度倍率：热度越高增长越快
            if (HeatNormalized > 0.5f)
            {
                // HeatNormalized above 0.5 means heatScore above 2.5; that adds 1 to 3 followers
                // per update.
                baseGrowth += Rand.RangeInclusive(1, 3);
            }

            // 偶尔爆发性增长（2% 概率）
            if (Rand.Chance(0.02f) && currentAudienceValue > 500)
            {
                // The 2% burst adds 20 to 80 followers, but only when the display audience (not
                // currentAudience) is above 500.
                baseGrowth += Rand.RangeInclusive(20, 80);
            }

            // The result is floored at 0, so negative growth never makes the follower count
            // negative.
            displayFollowerCount = Mathf.Max(0, displayFollowerCount + baseGrowth);
        }

        /// <summary>
        /// 上回刷新显示人数的 tick
        /// </summary>
        private int displayRefreshTick;

        /// <summary>
        /// 上回计算出的显示人数（缓存）
        /// </summary>
        private int lastDisplayAudience;

        /// <summary>
        /// 获取用于 UI 显示的观看人数
        /// 结合基础人数增长和热度，引入波动
        /// - 增长倍率：5 × (1 + 0.4 × 月份)
        /// - 可根据热度最大增长到 3.5 倍
        /// - 波动 ±6%
        /// - 每 300 ticks 刷新一次
        /// 用于多个地方（弹幕区、设置界面等）使用相同的人数
        /// </summary>
        public int GetDisplayAudience()
        {
            // Calling this consumes random numbers and updates the cache, so callers in the same
            // 300-tick window share one value.
            int currentTick = Find.TickManager.TicksGame;

            // 300 ticks 内返回缓存值，避免人数跳动
            if (currentTick - displayRefreshTick < 300 && lastDisplayAudience > 0)
            {
                // A cached value of 0 is never returned from the cache, so an empty audience is
                // recomputed on every call.
                return lastDisplayAudience;
            }

            // The month count is days passed over days per quadrum, in integer division, floored
            // at 1.
            displayRefreshTick = currentTick;

            // 游戏月份（至少为 1）
            int gameMonths = Mathf.Max(1, GenDate.DaysPassed / GenDate.DaysPerQuadrum);

            // 基础倍率：5 × (1 + 0.4 × 月份)
            float monthMultiplier = 1f + (gameMonths * 0.4f);
            // With gameMonths = 1 the multiplier is 1.4, giving 7 display viewers per base viewer.
            float viewersPerBaseViewer = 5 * monthMultiplier;         // 5 * (1 + 0.4*月份)

            // 使用 baseAudience 作为增长趋势的锚点
            float growthTrend = baseAudience * viewersPerBaseViewer;

            // 热度修正：最大 3.5 倍
            float heatMultiplier = 1f + HeatNormalized * 2.5f;
            // Heat multiplies the trend by 1 to 3.5; at heatScore 5 or more HeatNormalized is 1,
            // so heat above 5 adds nothing here. Example: base 40 × 7 = 280, × 3.5 = 980.
            float calculated = growthTrend * heatMultiplier;

            // 波动范围 ±6%
            float variation = calculated * Rand.Range(-0.06f, 0.06f);
            // ±6% of 980 gives a result between about 921 and 1039 before rounding.
            calculated += variation;

            // Rounded and floored at 0; this cached value is also what a save records.
            lastDisplayAudience = Mathf.Max(0, Mathf.RoundToInt(calculated));

            return lastDisplayAudience;
        }

        /// <summary>
        /// 累积热度增长
        /// </summary>
        public void AddHeat(float amount)
        {
            // Only the upper bound of 10 is applied here; ModifyHeat clamps to both ends.
            heatScore = Mathf.Min(heatScore + amount, 10f);
        }

        /// <summary>
        /// 修改热度（可正可负，负向为惩罚降低）
        /// </summary>
        public void ModifyHeat(float delta)
        {
            // Clamps to 0..10, so a large penalty sets heat to 0 rather than negative.
            heatScore = Mathf.Clamp(heatScore + delta, 0f, 10f);
        }

        /// <summary>
        /// 玩家失利时的人数惩罚
        /// </summary>
        /// <param name="severity">严重度（0-1，越高损失越大）</param>
        public void OnPlayerFailure(float severity)
        {
            // 直接修改展示人数：人数按严重度下滑
            int loss = Mathf.RoundToInt(currentAudience * severity * 0.15f);
            // Severity 1 on 200 viewers removes 30 (15%); Tick then steps currentAudience back
            // toward its target.
            currentAudience = Mathf.Max(0, currentAudience - loss);
            // 基础人数同样受影响
            baseAudience = Mathf.Max(0, baseAudience - Mathf.RoundToInt(loss * 0.5f));

            // 粉丝增长度也受影响
            int followerLoss = Mathf.RoundToInt(displayFollowerCount * severity * 0.05f);
            // Followers lose at most 5% at severity 1, e.g. 50 of 1000.
            displayFollowerCount = Mathf.Max(0, displayFollowerCount - followerLoss);
        }

        /// <summary>
        /// 获取标准化的热度值 0-1
        /// </summary>
        public float HeatNormalized => Mathf.Clamp01(heatScore / 5f);

        /// <summary>
        /// 重大游戏事件：粉丝增长度跃升
        /// </summary>
        public void OnMajorEvent()
        {
            // Adds 30 to 120 followers at once, with no upper cap.
            displayFollowerCount += Rand.RangeInclusive(30, 120);
        }

        /// <summary>
        /// Base, heat, start tick, followers and the last display count are saved; other fields
        /// start from their defaults after a load.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref currentAudience, "currentAudience", 0);
            Scribe_Values.Look(ref heatScore, "heatScore", 0f);
            Scribe_Values.Look(ref baseAudience, "baseAudience", 0);
            Scribe_Values.Look(ref sessionStartTick, "sessionStartTick", -1);
            Scribe_Values.Look(ref displayFollowerCount, "displayFollowerCount", 0);

            // During a save the current cached display count is copied into
            // lastSavedDisplayAudience before it is written, computing one if the cache is empty.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // 保存时记录当前展示人数
                lastSavedDisplayAudience = lastDisplayAudience > 0 ? lastDisplayAudience : GetDisplayAudience();
            }
            // Holds the display count from the previous session so the shown number can be
            // restored near where it was.
            Scribe_Values.Look(ref lastSavedDisplayAudience, "lastSavedDisplayAudience", 0);

            // 读档时微调：随机 +/- 修正，使读档后人数有差异
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                // 增长度随机微调（-8 ~ +15）
                int randomOffset = Rand.RangeInclusive(-8, 15);
                // Loading shifts followers by -8 to +15, floored at 0, so reloading the same save
                // gives slightly different counts.
                displayFollowerCount = Mathf.Max(0, displayFollowerCount + randomOffset);

                // 存档展示人数微波动（+/- 0~5%）
                if (lastSavedDisplayAudience > 0)
                {
                    float variation = lastSavedDisplayAudience * Rand.Range(-0.05f, 0.05f);
                    // A saved display count of 1000 is restored as somewhere between 950 and 1050.
                    lastDisplayAudience = Mathf.Max(0, Mathf.RoundToInt(lastSavedDisplayAudience + variation));
                    // The restored count is kept for the usual 300 ticks from the load.
                    displayRefreshTick = Find.TickManager.TicksGame;
                }
            }
        }

        /// <summary>
        /// Set only inside ExposeData; normal play reads lastDisplayAudience instead.
        /// </summary>
        private int lastSavedDisplayAudience;
    }

    // ============================================================
    // 自定义观众管理
    // ============================================================

    /// <summary>
    /// 自定义观众条目，持久化的自定义观众列表
    /// </summary>
    public class CustomViewerEntry : IExposable
    {
        /// <summary>
        /// Entry name as passed in; AddViewer filters it first, but ImportFromString stores the raw
        /// text.
        /// </summary>
        public string name;
        public string personality;
        /// <summary>
        /// Saved as an index through ViewerFrequencyHelper rather than as the enum value.
        /// </summary>
        public ViewerFrequency frequency = ViewerFrequency.Normal;
        public string viewerType;
        /// <summary>
        /// When true and customPrompt is not empty, customPrompt replaces personality for the
        /// viewer pool.
        /// </summary>
        public bool isCustomPersonality;
        public string customPrompt;

        /// <summary>
        /// Used by the save system and by the object initializer in ImportFromString.
        /// </summary>
        public CustomViewerEntry() { }

        /// <summary>
        /// A null viewerType becomes an empty string; a new entry always starts with the stock
        /// personality, not a custom prompt.
        /// </summary>
        public CustomViewerEntry(string name, string personality, string viewerType = "", ViewerFrequency frequency = ViewerFrequency.Normal)
        {
            this.name = name;
            this.personality = personality;
            this.viewerType = viewerType ?? "";
            this.frequency = frequency;
            this.isCustomPersonality = false;
            this.customPrompt = "";
        }

        /// <summary>
        /// A custom flag with an empty prompt falls back to personality.
        /// </summary>
        public string GetEffectivePersonality()
        {
            if (isCustomPersonality && !string.IsNullOrEmpty(customPrompt))
                return customPrompt;
            return personality;
        }

        /// <summary>
        /// Fields are read back in the same order they are written; each key is matched by name.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref personality, "personality");
            Scribe_Values.Look(ref viewerType, "viewerType");
            // The frequency is converted to an index before saving and converted back after
            // loading; if the key is missing on load the index defaults to 1.
            int freqIdx = ViewerFrequencyHelper.ToIndex(this.frequency);
            Scribe_Values.Look(ref freqIdx, "frequencyIndex", 1);
            this.frequency = ViewerFrequencyHelper.FromIndex(freqIdx);
            Scribe_Values.Look(ref isCustomPersonality, "isCustomPersonality", false);
            Scribe_Values.Look(ref customPrompt, "customPrompt", "");
        }
    }

    /// <summary>
    /// 自定义观众管理器，负责自定义观众的持久化和转换
    /// </summary>
    public static class CustomViewerManager
    {
        /// <summary>
        /// The working list the UI edits; each change is pushed into the viewer pool through
        /// SyncToViewerPool.
        /// </summary>
        public static List<CustomViewerEntry> CustomViewers = new List<CustomViewerEntry>();

        /// <summary>
        /// Adding always appends, so the same name can be added more than once. A non-empty
        /// customPrompt is stored as the viewer's custom personality.
        /// </summary>
        public static void AddViewer(string name, string personality, string viewerType = "", ViewerFrequency frequency = ViewerFrequency.Normal, string customPrompt = null)
        {
            // The name goes through UsernameGenerator.FilterName before it is stored.
            name = UsernameGenerator.FilterName(name);
            CustomViewers.Add(new CustomViewerEntry(name, personality, viewerType, frequency) { isCustomPersonality = !string.IsNullOrEmpty(customPrompt), customPrompt = customPrompt ?? "" });
            // Each add rewrites the pool's whole custom set, so the pool matches this list.
            SyncToViewerPool();
        }

        /// <summary>
        /// Indexes outside 0..Count-1 are ignored, and no sync runs in that case.
        /// </summary>
        public static void RemoveViewer(int index)
        {
            if (index >= 0 && index < CustomViewers.Count)
            {
                CustomViewers.RemoveAt(index);
                SyncToViewerPool();
            }
        }

        public static void ClearAll()
        {
            CustomViewers.Clear();
            SyncToViewerPool();
        }

        /// <summary>
        /// Removes every user custom viewer from the pool and re-adds one per list entry, passing
        /// the effective personality. Does nothing when no pool instance exists.
        /// </summary>
        public static void SyncToViewerPool()
        {
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return;

            var existing = pool.GetUserCustomViewers();
            foreach (var v in existing)
                pool.RemoveUserCustomViewer(v);

            foreach (var entry in CustomViewers)
                pool.AddUserCustomViewer(entry.name, entry.GetEffectivePersonality(), entry.viewerType, entry.frequency);
        }

        /// <summary>
        /// The reverse of SyncToViewerPool: the list is rebuilt from the pool. The pool holds only
        /// the effective text, so a custom prompt comes back as a plain personality with the custom
        /// flag off.
        /// </summary>
        public static void LoadFromViewerPool()
        {
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return;

            CustomViewers.Clear();
            var viewers = pool.GetUserCustomViewers();
            foreach (var v in viewers)
                CustomViewers.Add(new CustomViewerEntry(v.name, v.personality, v.viewerType ?? "", v.frequency));
        }

        /// <summary>
        /// Writes one line per entry with six pipe-separated fields: name, personality, frequency
        /// index, custom flag, custom prompt, viewer type. A backslash, pipe or line break inside a
        /// field is written as \\, \| or \n / \r, so every field reads back whole.
        /// </summary>
        public static string ExportToString()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var entry in CustomViewers)
            {
                // The flag is written by bool.ToString as True or False, which bool.TryParse reads
                // back on import. Example line: Ann|cheerful|1|False||fan.
                sb.AppendLine($"{EscapeField(entry.name)}|{EscapeField(entry.personality)}|{ViewerFrequencyHelper.ToIndex(entry.frequency)}|{entry.isCustomPersonality}|{EscapeField(entry.customPrompt)}|{EscapeField(entry.viewerType)}");
            }
            return sb.ToString();
        }

        private static string EscapeField(string field) =>
            (field ?? "").Replace("\\", "\\\\").Replace("|", "\\|").Replace("\n", "\\n").Replace("\r", "\\r");

        /// <summary>
        /// Splits an exported line on the pipes that ExportToString did not escape, undoing its
        /// escapes.
        /// </summary>
        private static string[] SplitFields(string line)
        {
            var fields = new List<string>();
            var field = new System.Text.StringBuilder();
            for (int c = 0; c < line.Length; c++)
            {
                if (line[c] == '\\' && c + 1 < line.Length)
                {
                    char next = line[++c];
                    field.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else if (line[c] == '|') { fields.Add(field.ToString()); field.Clear(); }
                else field.Append(line[c]);
            }
            fields.Add(field.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Replaces the list rather than merging with it.
        /// </summary>
        public static void ImportFromString(string data)
        {
            // The list is cleared before the input is checked, so null or empty text leaves it
            // empty.
            CustomViewers.Clear();
            if (string.IsNullOrEmpty(data)) return;
            // Splitting on both CR and LF with empty entries removed handles Windows and Unix line
            // endings and drops blank lines.
            var lines = data.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = SplitFields(line);
                // Lines with fewer than three fields are skipped without notice; a non-numeric
                // third field reads as index 1, the default a save without the key gets.
                if (parts.Length >= 3)
                {
                    // Fields 4 to 6 are optional; a missing or unparsable flag counts as false,
                    // and a missing prompt or type becomes an empty string.
                    var entry = new CustomViewerEntry
                    {
                        name = parts[0],
                        personality = parts[1],
                        frequency = ViewerFrequencyHelper.FromIndex(int.TryParse(parts[2], out var freqIdx) ? freqIdx : 1),
                        isCustomPersonality = parts.Length > 3 && bool.TryParse(parts[3], out var isCustom) && isCustom,
                        customPrompt = parts.Length > 4 ? parts[4] : "",
                        viewerType = parts.Length > 5 ? parts[5] : ""
                    };
                    CustomViewers.Add(entry);
                }
            }
            // Syncing once after the loop rather than per line leaves the pool rebuilt a single
            // time.
            SyncToViewerPool();
        }

        /// <summary>
        /// Static, so some other saved object must call this during its own ExposeData for the list
        /// to be stored.
        /// </summary>
        public static void ExposeData()
        {
            // LookMode.Deep saves each entry through its own ExposeData.
            Scribe_Collections.Look(ref CustomViewers, "customViewers", LookMode.Deep);
            // A save without the key loads as null, so an empty list is put back for later code to
            // work with; the pool is not synced here.
            if (Scribe.mode == LoadSaveMode.LoadingVars && CustomViewers == null)
            {
                CustomViewers = new List<CustomViewerEntry>();
            }
        }
    }

    // ============================================================
    // 观众身份模型
    // ============================================================

    /// <summary>
    /// 单个观众的身份档案（随存档保存）
    /// </summary>
    public class ViewerIdentity : IExposable
    {
        /// <summary>
        /// The display handle; realName, when set, is appended in DisplayName.
        /// </summary>
        public string name;
        /// <summary>
        /// A "#" plus a counter number; see GenerateShortIdStatic.
        /// </summary>
        public string shortId;
        public string realName;
        public string personality;
        public string viewerType;
        public string description;
        public string stockDefName;
        public int lastMessageTick;
        public int messageCount;
        /// <summary>
        /// Saved with the rest of the profile.
        /// </summary>
        public bool isTransient;
        public ViewerFrequency frequency = ViewerFrequency.Normal;
        /// <summary>
        /// Stock characters never go up in rank; TryPromote returns early for them.
        /// </summary>
        public bool isStockCharacter;
        public bool isUserCustom;
        public int firstSeenTick;

        // === 会员等级系统 (Subscriber Tiers) ===
        public ViewerRank rank;
        /// <summary>
        /// Ranges 0..100 and starts at 50; rank thresholds check it.
        /// </summary>
        public int favor = 50;
        /// <summary>
        /// Running sum of tip amounts; Commander needs 100 and Governor 500.
        /// </summary>
        public int totalTips;

        // 是否为自定义观众（持久化到存档）
        public bool isCustom = false;

        /// <summary>
        /// For the save system; loading fills the fields, and a missing short id is assigned then.
        /// </summary>
        public ViewerIdentity() { }

        /// <summary>
        /// A new viewer counts its first message, gets a random frequency and the Normal rank.
        /// </summary>
        public ViewerIdentity(string name, string personality, bool isTransient = false)
        {
            this.name = name;
            // Takes the next number from the shared counter, so ids go up in creation order.
            this.shortId = GenerateShortIdStatic();
            this.personality = personality;
            this.frequency = ViewerFrequencyHelper.RollRandom();
            this.isTransient = isTransient;
            // Falls back to tick 0 when no TickManager exists, e.g. outside a running game.
            this.lastMessageTick = Find.TickManager?.TicksGame ?? 0;
            this.messageCount = 1;
            this.firstSeenTick = this.lastMessageTick;
            this.rank = ViewerRank.Normal;
            this.favor = 50;
        }

        /// <summary>
        /// Shared by every profile and not saved itself; loading moves it past the highest id read.
        /// </summary>
        private static int nextId = 1;

        public static string GenerateShortIdStatic()
        {
            // Padded to at least three digits: 7 gives "#007", 1234 gives "#1234".
            return $"#{nextId++:D3}";
        }

        /// <summary>
        /// Shows "#000" for a profile whose id is missing or empty.
        /// </summary>
        public string ShortId => string.IsNullOrEmpty(shortId) ? "#000" : shortId;

        public string DisplayName
        {
            get
            {
                // With a real name the result is like "name(realName)"; otherwise only the name.
                if (string.IsNullOrEmpty(realName)) return name;
                return $"{name}({realName})";
            }
        }

        /// <summary>
        /// Shortens the personality text for prompts. Text at or under maxChars is returned whole,
        /// and null or empty text is returned unchanged.
        /// </summary>
        public string GetPersonalityForAI(int maxChars = 150)
        {
            if (string.IsNullOrEmpty(personality)) return personality;
            if (personality.Length <= maxChars) return personality;
            string text = personality.Substring(0, maxChars);
            int lastBreak = -1;
            // Scans backwards for the last Chinese or Latin sentence or clause mark within the
            // cut.
            for (int i = text.Length - 1; i >= 0; i--)
            {
                char c = text[i];
                if (c == '。' || c == '，' || c == '！' || c == '？' || c == '.' || c == ',' || c == '!' || c == '?')
                {
                    lastBreak = i;
                    break;
                }
            }
            // With maxChars 150, a mark at index 120 keeps 121 characters; a mark at index 40 is
            // not past half (75), so the hard 150-character cut stays.
            if (lastBreak > maxChars / 2)
            {
                text = text.Substring(0, lastBreak + 1);
            }
            return text;
        }

        /// <summary>
        /// True while fewer ticks than the frequency's cooldown have passed since the last message;
        /// needs a running TickManager.
        /// </summary>
        public bool IsOnCooldown
        {
            get
            {
                int cooldownTicks = ViewerFrequencyHelper.GetCooldownTicks(frequency);
                int ticksSinceLast = Find.TickManager.TicksGame - lastMessageTick;
                return ticksSinceLast < cooldownTicks;
            }
        }

        /// <summary>
        /// Weight, burst count and burst interval all come from the frequency through
        /// ViewerFrequencyHelper.
        /// </summary>
        public int GetWeight() => ViewerFrequencyHelper.GetWeight(frequency);
        public int GetBurstCount() => ViewerFrequencyHelper.GetBurstCount(frequency);
        public int GetBurstInterval() => ViewerFrequencyHelper.GetBurstInterval(frequency);

        /// <summary>
        /// Each message raises the count, stamps the tick and checks for a promotion.
        /// </summary>
        public void AddMessage()
        {
            messageCount++;
            lastMessageTick = Find.TickManager?.TicksGame ?? 0;
            TryPromote();
        }

        /// <summary>
        /// Favor rises by a tenth of the tip with integer division: a tip of 95 adds 9, a tip of 9
        /// adds 0; it caps at 100.
        /// </summary>
        public void AddTip(int amount)
        {
            totalTips += amount;
            favor = Mathf.Min(100, favor + amount / 10);
            TryPromote();
        }

        /// <summary>
        /// Accepts negative amounts; the result is clamped to 0..100.
        /// </summary>
        public void AddFavor(int amount)
        {
            favor = Mathf.Clamp(favor + amount, 0, 100);
            TryPromote();
        }

        /// <summary>
        /// Moves at most one rank per call, so a Normal viewer who already meets Commander
        /// thresholds becomes Captain now and Commander on the next message, tip or favor change.
        /// </summary>
        private void TryPromote()
        {
            // Returns once rank is Governor or later in the enum order.
            if (rank >= ViewerRank.Governor) return;
            if (isStockCharacter) return;

            ViewerRank? promoteTo = null;

            if (rank == ViewerRank.Normal)
            {
                // Captain needs 30 messages and favor 60; tips are not checked.
                if (messageCount >= 30 && favor >= 60)
                    promoteTo = ViewerRank.Captain;
            }
            else if (rank == ViewerRank.Captain)
            {
                // Commander needs 100 messages, favor 75 and 100 total tips.
                if (messageCount >= 100 && favor >= 75 && totalTips >= 100)
                    promoteTo = ViewerRank.Commander;
            }
            else if (rank == ViewerRank.Commander)
            {
                // Governor needs 300 messages, favor 90 and 500 total tips.
                if (messageCount >= 300 && favor >= 90 && totalTips >= 500)
                    promoteTo = ViewerRank.Governor;
            }

            if (promoteTo.HasValue)
            {
                rank = promoteTo.Value;

                // The rank is raised even when no chat component exists; only the announcement is
                // skipped.
                if (LiveChatGameComponent.Instance != null)
                {
                    string rankMessage = rank switch
                    {
                        ViewerRank.Captain => $"[FOLLOW] {name} became a Captain!",
                        ViewerRank.Commander => $"[FOLLOW+] {name} upgraded to Commander!",
                        ViewerRank.Governor => $"[FOLLOW++] {name} became Governor! Thank you for your support!",
                        _ => ""
                    };
                    // The notice goes into the chat as a gold system message tagged Event.
                    LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                        "系统", rankMessage, new Color(1f, 0.85f, 0.2f), false, false, null, "Event"));
                }
            }
        }

        /// <summary>
        /// Normal rank gets no tag.
        /// </summary>
        public string GetRankLabel()
        {
            return rank switch
            {
                ViewerRank.Captain => "[CPT]",
                ViewerRank.Commander => "[CMD]",
                ViewerRank.Governor => "[GOV]",
                _ => ""
            };
        }

        public string GetRankIcon()
        {
            return rank switch
            {
                ViewerRank.Captain => "*",
                ViewerRank.Commander => "**",
                ViewerRank.Governor => "***",
                _ => ""
            };
        }

        /// <summary>
        /// Tip chance multiplier: 1 for Normal, then 1.5, 2.5 and 4 by rank.
        /// </summary>
        public float GetTipChanceMultiplier()
        {
            return rank switch
            {
                ViewerRank.Captain => 1.5f,
                ViewerRank.Commander => 2.5f,
                ViewerRank.Governor => 4f,
                _ => 1f
            };
        }

        /// <summary>
        /// Defaults of 1 message, favor 50 and rank 0 are used when older saves lack the keys.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref shortId, "shortId");
            Scribe_Values.Look(ref realName, "realName");
            Scribe_Values.Look(ref personality, "personality");
            Scribe_Values.Look(ref viewerType, "viewerType");
            Scribe_Values.Look(ref description, "description");
            Scribe_Values.Look(ref stockDefName, "stockDefName");
            // Frequency is stored as an index, as in CustomViewerEntry, with 1 as the load
            // default.
            int freqIdx = ViewerFrequencyHelper.ToIndex(this.frequency);
            Scribe_Values.Look(ref freqIdx, "frequencyIndex", 1);
            this.frequency = ViewerFrequencyHelper.FromIndex(freqIdx);
            Scribe_Values.Look(ref lastMessageTick, "lastMessageTick", 0);
            Scribe_Values.Look(ref messageCount, "messageCount", 1);
            Scribe_Values.Look(ref isTransient, "isTransient");
            Scribe_Values.Look(ref isStockCharacter, "isStockCharacter");
            Scribe_Values.Look(ref isUserCustom, "isUserCustom");
            Scribe_Values.Look(ref firstSeenTick, "firstSeenTick", 0);
            // Rank is stored as its integer value and cast back after loading.
            int rankInt = (int)rank;
            Scribe_Values.Look(ref rankInt, "rank", 0);
            rank = (ViewerRank)rankInt;
            Scribe_Values.Look(ref favor, "favor", 50);
            Scribe_Values.Look(ref totalTips, "totalTips", 0);
            Scribe_Values.Look(ref isCustom, "isCustom", false);

            // Runs after the fields are read, so the loaded shortId is available here.
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (string.IsNullOrEmpty(shortId))
                {
                    // A profile saved without an id gets a new one from the shared counter.
                    shortId = GenerateShortIdStatic();
                }
                else if (shortId.StartsWith("#") && int.TryParse(shortId.Substring(1), out int numPart))
                {
                    // Loading "#042" sets nextId to at least 43, so ids made later do not repeat
                    // loaded ones.
                    if (numPart >= nextId) nextId = numPart + 1;
                }
            }
        }
    }
}
