/*
 * Static entry points for other add-ons to read and drive the stream. Readers return neutral
 * values (false, 0, 0f or an empty list) when the live chat component or viewer pool is absent.
 * Writers return silently in that case, so callers need no null checks. Every message writer goes
 * through LiveChatGameComponent.AddMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using RimWorld;

namespace LanviTro
{
    /// <summary>
    /// MOD 间 API，供其他 MOD 查询直播状态
    /// </summary>
    public static class LanviTroAPI
    {
        /// <summary>检查直播间是否开播</summary>
        public static bool IsLive()
        {
            // Needs both the chat setting and an existing component; the component alone does not
            // count as live.
            return LanviTroSettings.ChatEnabled && LiveChatGameComponent.Instance != null;
        }

        /// <summary>获取当前观众数</summary>
        public static int GetViewerCount()
        {
            return LiveChatGameComponent.Instance?.audienceSimulator?.currentAudience ?? 0;
        }

        /// <summary>获取直播间热度（0-1 归一化）</summary>
        public static float GetHeatLevel()
        {
            return LiveChatGameComponent.Instance?.audienceSimulator?.HeatNormalized ?? 0f;
        }

        /// <summary>发送直播间消息</summary>
        public static void PostMessage(string text, string username = null, Color? color = null, string category = null)
        {
            if (LiveChatGameComponent.Instance == null) return;
            if (string.IsNullOrEmpty(text)) return;

            // A null username is replaced by a generated one and the color it yields is dropped;
            // an empty string is kept as given.
            string name = username ?? UsernameGenerator.GenerateUsername(out Color _);
            Color msgColor = color ?? new Color(0.8f, 0.8f, 0.8f);

            LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                name, text, msgColor, false, false, null, category, false, null));
        }

        /// <summary>发送系统消息</summary>
        public static void PostSystemMessage(string text, Color? color = null)
        {
            if (LiveChatGameComponent.Instance == null) return;
            if (string.IsNullOrEmpty(text)) return;

            // System messages are always sent as "系统" with category Event, in gold-yellow unless a
            // color is given.
            Color sysColor = color ?? new Color(1f, 0.85f, 0.2f);
            LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                "系统", text, sysColor, false, false, null, "Event", false, null));
        }

        /// <summary>触发直播间游戏事件响应</summary>
        public static void TriggerGameEvent(GameEventType eventType, float impact = 0.5f, Dictionary<string, string> context = null)
        {
            if (LiveChatGameComponent.Instance == null) return;

            // CurrentMap may be null; it is passed on to the event info as it is.
            var map = Find.CurrentMap;
            LiveChatGameComponent.Instance.OnGameEvent(
                new GameEventInfo(eventType, impact, map, context));
        }

        /// <summary>增加直播间热度</summary>
        public static void AddHeat(float amount)
        {
            LiveChatGameComponent.Instance?.audienceSimulator?.AddHeat(amount);
        }

        /// <summary>触发弹幕刷屏模式</summary>
        public static void TriggerSpamMode(float durationSeconds)
        {
            LiveChatGameComponent.Instance?.TriggerSpamMode(durationSeconds);
        }

        /// <summary>获取观众池大小</summary>
        public static int GetTotalViewerCount()
        {
            // Counts the pool's regular viewers, not the current audience that GetViewerCount
            // returns.
            return ViewerPoolWorldComponent.Instance?.GetRegularViewers()?.Count ?? 0;
        }

        /// <summary>获取直播间当前标题</summary>
        public static string GetStreamTitle()
        {
            return StreamTitleManager.GetDisplayTitle();
        }

        /// <summary>获取直播间活跃度排行前 N 的观众</summary>
        public static List<ViewerIdentity> GetTopViewers(int count = 5)
        {
            var pool = ViewerPoolWorldComponent.Instance;
            if (pool == null) return new List<ViewerIdentity>();

            var regular = pool.GetRegularViewers();
            // Ascending sorts on negated keys put higher rank first, then more messages: rank 2
            // with 50 messages is ahead of rank 1 with 1200. SortBy reorders the list returned by
            // GetRegularViewers in place.
            regular.SortBy(v => -(int)v.rank, v => -v.messageCount);
            // A count of zero or less yields an empty list.
            return regular.Take(Math.Min(count, regular.Count)).ToList();
        }
    }
}
