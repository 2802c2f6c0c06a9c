/*
 * Holds one chat line with its sender, kind and fade state, and saves it with the game through
 * IExposable. The constructor stamps the spawn moment both in real seconds and in game ticks.
 * ShouldAutoFade uses these to decide when a line should start fading. StartFadeOut begins a
 * two-second fade that Alpha follows, and IsExpired turns true once that fade is over. The
 * internal cache fields hold layout data for ChatRenderer and are not saved.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;
using RimWorld;

namespace LanviTro
{
    public class ChatMessage : IExposable
    {
        public string username;
        public string text;
        public Color color;
        public float spawnTime;
        public int spawnTick;
        public bool isAI;
        public bool isPlayer;
        public bool fadingOut;
        private float fadeStartTime;
        public ChatMessageType messageType;
        public TipTierType tipTier;
        public string category;
        public bool isOnCall;
        public string viewerId;

        private const float FadeDuration = 2.0f;
        private const int MaxLifetimeTicks = 5400;

        internal List<ChatRenderer.TextSegment> cachedSegments;
        internal float cachedTextHeight = -1f;
        internal float cachedLineH = -1f;
        internal int cacheFrame = -1;

        public ChatMessage()
        {
        }

        /// <summary>
        /// tipTier arrives as text and is parsed; a null category or viewerId becomes an empty
        /// string.
        /// </summary>
        public ChatMessage(string username, string text, Color color, bool isAI = false, bool isPlayer = false, string tipTier = null, string category = null, bool isOnCall = false, string viewerId = null)
        {
            this.username = username;
            this.text = text;
            this.color = color;
            this.spawnTime = Time.time;
            this.spawnTick = Find.TickManager?.TicksGame ?? 0;
            this.isAI = isAI;
            this.isPlayer = isPlayer;
            this.messageType = ChatMessageType.Normal;
            this.tipTier = ParseTipTier(tipTier);
            this.category = category ?? "";
            this.isOnCall = isOnCall;
            this.viewerId = viewerId ?? "";
            this.fadingOut = false;

            // The kind is chosen by priority: on-call beats tip, and tip beats normal. For
            // example, tipTier "large" with isOnCall true gives OnCall, while tipTier stays Large.
            if (this.tipTier != TipTierType.None)
            {
                this.messageType = ChatMessageType.Tip;
            }
            if (isOnCall)
            {
                this.messageType = ChatMessageType.OnCall;
            }
        }

        private static TipTierType ParseTipTier(string tier)
        {
            if (string.IsNullOrEmpty(tier))
            {
                return TipTierType.None;
            }

            // Matching ignores case. Any unrecognised text gives None, which leaves the message
            // Normal unless it is on call.
            switch (tier.ToLower())
            {
                case "small": return TipTierType.Small;
                case "medium": return TipTierType.Medium;
                case "large": return TipTierType.Large;
                case "carnival": return TipTierType.Carnival;
                case "superrocket": return TipTierType.SuperRocket;
                default: return TipTierType.None;
            }
        }

        public float Age => Time.time - spawnTime;

        public bool IsExpired => fadingOut && (Time.time - fadeStartTime > FadeDuration);

        public bool ShouldAutoFade
        {
            get
            {
                // A line already fading returns false so it is not faded again, and player lines
                // never auto-fade. Other lines should fade after more than 5400 game ticks or 120
                // real seconds, whichever comes first. The tick check is skipped while spawnTick
                // is 0 or the current tick is not past it.
                if (fadingOut)
                {
                    return false;
                }
                if (isPlayer)
                {
                    return false;
                }
                int nowTick = Find.TickManager?.TicksGame ?? 0;
                if (spawnTick > 0 && nowTick > spawnTick && (nowTick - spawnTick) > MaxLifetimeTicks)
                {
                    return true;
                }
                float maxAge = 120f;
                if (Age > maxAge)
                {
                    return true;
                }
                return false;
            }
        }

        public float Alpha
        {
            get
            {
                if (!fadingOut)
                {
                    return 1.0f;
                }
                // Linear fade: 0.5 s in, alpha is 0.75, and from 2 s on it stays 0.
                return Mathf.Clamp01(1.0f - (Time.time - fadeStartTime) / FadeDuration);
            }
        }

        public void StartFadeOut()
        {
            // Repeat calls keep the first start time, so a fade is never restarted.
            if (!fadingOut)
            {
                fadingOut = true;
                fadeStartTime = Time.time;
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref username, "username");
            Scribe_Values.Look(ref text, "text");
            Scribe_Values.Look(ref spawnTime, "spawnTime", 0f);
            Scribe_Values.Look(ref spawnTick, "spawnTick", 0);
            Scribe_Values.Look(ref isAI, "isAI", false);
            Scribe_Values.Look(ref isPlayer, "isPlayer", false);
            Scribe_Values.Look(ref fadingOut, "fadingOut", false);
            Scribe_Values.Look(ref category, "category");
            Scribe_Values.Look(ref isOnCall, "isOnCall", false);
            Scribe_Values.Look(ref viewerId, "viewerId");
            Scribe_Values.Look(ref fadeStartTime, "fadeStartTime", 0f);

            // Enums pass through an int so that one Scribe call serves both saving and loading.
            // Missing keys load as Normal and None.
            int messageTypeIndex = (int)messageType;
            Scribe_Values.Look(ref messageTypeIndex, "messageType", (int)ChatMessageType.Normal);
            messageType = (ChatMessageType)messageTypeIndex;

            int tipTierIndex = (int)tipTier;
            Scribe_Values.Look(ref tipTierIndex, "tipTier", (int)TipTierType.None);
            tipTier = (TipTierType)tipTierIndex;

            // Color is stored as three channels under colorR, colorG and colorB. Alpha is not
            // saved and comes back as 1.
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                float r = 1.0f;
                float g = 1.0f;
                float b = 1.0f;
                Scribe_Values.Look(ref r, "colorR", 1.0f);
                Scribe_Values.Look(ref g, "colorG", 1.0f);
                Scribe_Values.Look(ref b, "colorB", 1.0f);
                color = new Color(r, g, b);
                // Loaded lines start a fresh lifetime and are fully visible again. This overrides
                // the spawnTime, spawnTick and fadingOut values read above.
                spawnTime = Time.time;
                spawnTick = Find.TickManager?.TicksGame ?? 0;
                fadingOut = false;
            }
            else if (Scribe.mode == LoadSaveMode.Saving)
            {
                float r = color.r;
                float g = color.g;
                float b = color.b;
                Scribe_Values.Look(ref r, "colorR", 1.0f);
                Scribe_Values.Look(ref g, "colorG", 1.0f);
                Scribe_Values.Look(ref b, "colorB", 1.0f);
            }
        }
    }
}
