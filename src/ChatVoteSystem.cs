/*
 * Runs one chat poll at a time, timed against Unity's Time.time. StartVote posts the question and
 * numbered options to chat and seeds a batch of simulated viewer votes. Viewers then vote through
 * CastViewerVote and the player through TryCastPlayerVote, and both are refused once the time runs
 * out. Tick must be called regularly, because it is what notices the expired timer and calls
 * CompleteVote. CompleteVote posts a bar chart of the results and passes the winner to the
 * completion callback; ForceEnd ends a poll early through the same path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Verse;

namespace LanviTro
{
    public class ChatVoteSystem
    {
        private static ChatVoteSystem instance;
        /// <summary>
        /// Created on first access; every caller shares this one object.
        /// </summary>
        public static ChatVoteSystem Instance => instance ?? (instance = new ChatVoteSystem());

        /// <summary>
        /// Tallies are keyed by option text, so two options with the same text share one count.
        /// </summary>
        private Dictionary<string, int> votes = new Dictionary<string, int>();
        private List<string> options = new List<string>();
        private int totalVotes = 0;
        private float voteStartTime = 0f;
        private float voteDuration = 30f;
        private bool voteActive = false;
        private Action<string> onVoteComplete;
        private string voteTitle;
        private bool playerVoted = false;

        /// <summary>
        /// This is time-based, so it turns false as soon as the duration passes, even though
        /// voteActive stays true until the next Tick.
        /// </summary>
        public bool IsVoteActive => voteActive && Time.time - voteStartTime < voteDuration;
        public float TimeRemaining => Mathf.Max(0f, voteDuration - (Time.time - voteStartTime));
        public float VoteProgress => voteDuration > 0f ? Mathf.Clamp01((Time.time - voteStartTime) / voteDuration) : 0f;

        public string VoteTitle => voteTitle;
        public List<string> Options => options;
        public bool PlayerVoted => playerVoted;

        /// <summary>
        /// Only the tallies, options and duration are saved, not the start time, because Time.time
        /// restarts with the game.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref voteActive, "voteActive", false);
            Scribe_Values.Look(ref voteTitle, "voteTitle");
            Scribe_Collections.Look(ref options, "voteOptions", LookMode.Value);
            Scribe_Collections.Look(ref votes, "voteVotes", LookMode.Value, LookMode.Value);
            Scribe_Values.Look(ref totalVotes, "totalVotes", 0);
            Scribe_Values.Look(ref voteDuration, "voteDuration", 30f);
            // A loaded poll never resumes: it is marked inactive and the player's vote flag is
            // cleared. Null collections from the load are replaced so later code can index them.
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                voteActive = false;
                playerVoted = false;
                if (votes == null)
                    votes = new Dictionary<string, int>();
                if (options == null)
                    options = new List<string>();
            }
        }

        public void StartVote(string title, List<string> voteOptions, Action<string> onComplete = null)
        {
            voteTitle = title;
            // The list is copied so later changes to the caller's list do not alter the poll.
            options = new List<string>(voteOptions);
            votes.Clear();
            foreach (var opt in options)
                votes[opt] = 0;
            totalVotes = 0;
            playerVoted = false;
            voteStartTime = Time.time;
            // This must be set before the seeding loop below, because CastViewerVote ignores votes
            // while IsVoteActive is false.
            voteActive = true;
            onVoteComplete = onComplete;

            if (LiveChatGameComponent.Instance != null)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < options.Count; i++)
                {
                    if (i > 0) sb.Append("  ");
                    sb.Append($"{i + 1}.{options[i]}");
                }
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统", "[投票] " + title, new Color(0.5f, 0.8f, 1f), false, false, null, "Vote", false, null));
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统", sb.ToString(), new Color(0.7f, 0.85f, 1f), false, false, null, "Vote", false, null));
            }

            var viewerPool = ViewerPoolWorldComponent.Instance;
            try
            {
                // Seeds up to eight votes from the pool's regular viewers, or six when there is no
                // pool, each going to a random option.
                int viewersToVote = viewerPool != null
                    ? Mathf.Min(viewerPool.GetRegularViewers().Count, 8)
                    : 6;
                for (int i = 0; i < viewersToVote; i++)
                {
                    ViewerIdentity viewer = viewerPool != null ? viewerPool.PickViewer() : null;
                    if (viewer == null || viewer.name == null)
                    {
                        UsernameGenerator.GenerateUsername(out var _);
                    }
                    CastViewerVote(options.RandomElement());
                }
            }
            catch (Exception ex)
            {
                // Any error while seeding is logged as a warning, so the poll still opens and spam
                // mode still starts.
                Log.Warning("[LanviTro] Vote viewer casting error: " + ex.Message);
            }

            LiveChatGameComponent.Instance?.TriggerSpamMode(5f);
        }

        public bool TryCastPlayerVote(string input)
        {
            if (!IsVoteActive || playerVoted) return false;
            string trimmed = input.Trim();
            // Only a single character passes, so only options 1 to 9 can be chosen; for example
            // "2" becomes index 1, the second option.
            if (trimmed.Length != 1) return false;
            if (!int.TryParse(trimmed, out int voteNum)) return false;
            voteNum -= 1;
            if (voteNum < 0 || voteNum >= options.Count) return false;

            string chosen = options[voteNum];
            votes[chosen]++;
            totalVotes++;
            playerVoted = true;

            if (LiveChatGameComponent.Instance != null)
            {
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    LanviTroSettings.GetPlayerName(),
                    $"[投票] {voteNum + 1}. {chosen}",
                    new Color(1f, 0.85f, 0.3f), false, true, null, "Vote", false, null));
                // A player vote also adds a little audience heat.
                LiveChatGameComponent.Instance.audienceSimulator?.AddHeat(0.02f);
            }

            return true;
        }

        public void CastViewerVote(string option)
        {
            if (!IsVoteActive) return;
            if (!votes.ContainsKey(option)) return;

            votes[option]++;
            totalVotes++;

            // About 15% of viewer votes echo the chosen option number into chat under a generated
            // name.
            if (LiveChatGameComponent.Instance != null && Rand.Chance(0.15f))
            {
                int voteNum = options.IndexOf(option);
                string name = UsernameGenerator.GenerateUsername(out var _);
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    name, $"{voteNum + 1}", new Color(0.6f, 0.7f, 0.8f), false, false, null, "Vote", false, null));
            }
        }

        /// <summary>
        /// The strict comparison keeps the first option reached with the top count. Returns null
        /// when every count is zero.
        /// </summary>
        public string GetCurrentLeader()
        {
            string leader = null;
            int leaderVotes = 0;
            foreach (var kv in votes)
            {
                if (kv.Value > leaderVotes)
                {
                    leaderVotes = kv.Value;
                    leader = kv.Key;
                }
            }
            return leader;
        }

        public void Tick()
        {
            if (!voteActive) return;

            // Uses the same clock as IsVoteActive, so the poll closes on the first Tick after the
            // duration has passed.
            if (Time.time - voteStartTime >= voteDuration)
            {
                CompleteVote();
            }
        }

        private void CompleteVote()
        {
            // Cleared first so that ForceEnd and IsVoteActive see the poll as closed before the
            // callback runs.
            voteActive = false;
            string winner = GetCurrentLeader();

            // With no votes at all, the result message is skipped, but the callback below still
            // runs with null.
            if (winner != null && LiveChatGameComponent.Instance != null)
            {
                int winnerIdx = options.IndexOf(winner);
                var sb = new StringBuilder();
                sb.AppendLine("[投票结果] " + voteTitle);
                for (int i = 0; i < options.Count; i++)
                {
                    int v = votes.ContainsKey(options[i]) ? votes[options[i]] : 0;
                    float pct = totalVotes > 0 ? (float)v / totalVotes : 0f;
                    // Bar length is the vote share times fifteen, with at least one mark. For
                    // example, 3 of 10 votes gives 0.3 × 15 = 4.5, which is cut to 4 marks.
                    string bar = new string('|', Mathf.Max(1, (int)(pct * 15)));
                    string marker = i == winnerIdx ? " <<" : "";
                    sb.AppendLine($"  {i + 1}.{options[i]} [{bar}] {v}/{totalVotes}{marker}");
                }
                LiveChatGameComponent.Instance.AddMessage(new ChatMessage(
                    "系统", sb.ToString(), new Color(0.3f, 1f, 0.5f), false, false, null, "Vote", false, null));
            }

            // The callback is dropped before it runs, so it is not kept after the poll ends and a
            // follow-up poll that the callback starts keeps its own.
            var callback = onVoteComplete;
            onVoteComplete = null;
            callback?.Invoke(winner);
        }

        public string GetVoteStatusBarText()
        {
            // Returns null when no poll is running, so callers can hide the bar.
            if (!IsVoteActive) return null;
            var sb = new StringBuilder();
            // Remaining seconds are rounded up, so 0.2 seconds shows as 1.
            sb.Append($"[投票] {voteTitle} ({Mathf.CeilToInt(TimeRemaining)}秒)  ");
            for (int i = 0; i < options.Count; i++)
            {
                if (i > 0) sb.Append(" ");
                int v = votes.ContainsKey(options[i]) ? votes[options[i]] : 0;
                sb.Append($"{i + 1}.{options[i]}:{v}");
            }
            if (!playerVoted) sb.Append("  输入1-4投票！");
            return sb.ToString();
        }

        public void ForceEnd()
        {
            if (voteActive) CompleteVote();
        }
    }
}
