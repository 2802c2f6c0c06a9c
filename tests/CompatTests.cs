/*
 * Checks the bridges to other mods in two stages. Before those mods' assemblies are loaded, it
 * expects not-installed status lines and ordinary chat. Once their types are installed and filled
 * in, it expects connected status lines, a settings sync, chat reactions to new feed posts, and
 * chat from the other mod's users and faction leader. The status helper opens the AI settings tab
 * and reads the drawn labels, so each check reflects what the tab draws.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;
using Xunit;

namespace LanviTro.Tests
{
    /// <summary>The only tests that install the other mods' stand-ins; the bridges are probed before and after.</summary>
    [Collection("game")]
    public class CompatTests
    {
        /// <summary>
        /// Keeps only drawn status lines, connected or not, that name one of the two bridged mods,
        /// in drawing order.
        /// </summary>
        private static string[] StatusLines(LanviTroExample.Host host)
        {
            host.OpenSettings();
            host.Frame();
            host.Click("AI");
            return Widgets.DrawnLabels.Where(l => (l.StartsWith("[OK]") || l.StartsWith("○")) && (l.Contains("RimTalk") || l.Contains("RimChat"))).ToArray();
        }

        // The other mods' types are named only in these out-of-line helpers, so the test method
        // itself does not load the stand-ins' assemblies before they are installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PostInRimChat(Faction faction, string summary) => RimChat.Social.SocialCircleService.TryPost(faction, summary, -20);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string RimChatLeader() => RimChat.Social.SocialCircleService.leaderFaction.leader.Name.ToStringFull;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string[] OtherPhinixPlayers() => PhinixClient.Client.Instance.GetUsers(false).Select(u => u.DisplayName).ToArray();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FillOtherMods()
        {
            // Finds the loaded mod by its type to set the key and model that the sync button later
            // copies.
            var talk = (RimTalk.RimTalkMod)LoadedModManager.ModHandles.First(m => m is RimTalk.RimTalkMod);
            talk.settings.ApiKey = "rimtalk-key";
            talk.settings.ModelName = "rimtalk-model";
            // Clearing the feed first leaves a known feed holding one old post tied to no faction.
            RimChat.Social.SocialCircleService.posts.Clear();
            RimChat.Social.SocialCircleService.TryPost(null, "An old post", 0);
        }

        [Fact]
        public void BridgesDoWithoutOtherModsAndUseThemOnceInstalled()
        {
            var host = TestGame.Start();
            // Loaded assemblies stay for the whole process, so the not-installed stage runs only
            // when no earlier test has installed them.
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "RimChat"))
            {
                // Clears earlier probe results before the status lines are read.
                LanviTroExample.Host.ForgetBridgeProbes();
                Assert.Equal(new[] { "○ RimTalk记忆拓展: 未安装", "○ RimChat边缘对话: 未安装（派系粉丝团基于原版好感度运行）" }, StatusLines(host));
                host.Tick(3100);
                Assert.NotEmpty(host.ChatLines());
            }

            host.InstallOtherMods();
            FillOtherMods();
            // An empty player name followed by a new game shows the name gets filled in when the
            // game starts.
            LanviTroSettings.PlayerName = "";
            host = TestGame.Start();
            Assert.Equal("Host Player", LanviTroSettings.PlayerName);
            host.InstallOtherMods(); // the new game's faction leader is the one talking in RimChat
            Assert.Equal(new[] { "[OK] RimTalk记忆拓展: 已连接知识库", "[OK] RimChat边缘对话: 已连接 (派系粉丝团+社交圈)" }, StatusLines(host));

            // The sync copies the other mod's key and model; both are emptied afterwards so later
            // tests start blank.
            Assert.True(host.Click("Sync RimTalk settings"));
            Assert.Equal("rimtalk-key", LanviTroSettings.APIKey);
            Assert.Equal("rimtalk-model", LanviTroSettings.APIModel);
            LanviTroSettings.APIKey = LanviTroSettings.APIModel = "";

            host.Tick(3100);
            PostInRimChat(Faction.OfPirates, "Pirates lost their boss");
            // Waits up to 3100 ticks for a chat line that names the posting faction.
            Assert.True(host.TickUntil(() => host.ChatLines().Any(l => l.Contains(Faction.OfPirates.Name)), 3100));
            // Once the feed holds more than the 20 posts polled, a new post still draws reactions.
            for (int i = 0; i < 20; i++) PostInRimChat(null, "Filler news " + i);
            // After twenty filler posts, the poster is chosen as a non-player faction that no chat
            // line names yet, so a match can only come from the new post.
            host.Tick(3100);
            var poster = Find.FactionManager.AllFactions.First(f => !f.IsPlayer && !host.ChatLines().Any(l => l.Contains(f.Name)));
            PostInRimChat(poster, "A new post past the twentieth");
            Assert.True(host.TickUntil(() => host.ChatLines().Any(l => l.Contains(poster.Name)), 3100));
            // Waits up to 60000 ticks for a regular viewer whose name matches a user of the other
            // mod.
            Assert.True(host.TickUntil(() => ViewerPoolWorldComponent.Instance.GetRegularViewers().Any(v => OtherPhinixPlayers().Contains(v.name)), 60000));
            string leader = RimChatLeader();
            // The leader's name is read once, then the test waits for a chat line that contains
            // it.
            Assert.True(host.TickUntil(() => host.ChatLines().Any(l => l.Contains(leader)), 60000));
        }
    }
}
