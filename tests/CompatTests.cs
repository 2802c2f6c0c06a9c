using System;
using System.Linq;
using System.Reflection;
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
        private static void ForgetProbes()
        {
            foreach (var name in new[] { "RimTalkBridge", "RimChatBridge", "PhinixBridge" })
            {
                var bridge = typeof(LanviTroMod).Assembly.GetType("LanviTro.Compat." + name);
                foreach (var f in new[] { "_initAttempted", "_isAvailable", "_settingsChecked" })
                    bridge.GetField(f, BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, false);
            }
        }

        private static string[] StatusLines(LanviTroExample.Host host)
        {
            host.OpenSettings();
            host.Frame();
            host.Click("AI");
            return Widgets.DrawnLabels.Where(l => (l.StartsWith("[OK]") || l.StartsWith("○")) && (l.Contains("RimTalk") || l.Contains("RimChat"))).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FillOtherMods()
        {
            var client = PhinixClient.Client.Instance;
            client.Connected = true;
            client.Uuid = "me";
            client.users.Add(new PhinixClient.ImmutableUser { Uuid = "me", DisplayName = "Host Player", LoggedIn = true });
            client.users.Add(new PhinixClient.ImmutableUser { Uuid = "u2", DisplayName = "RemoteRanger", LoggedIn = true });
            var talk = (RimTalk.RimTalkMod)LoadedModManager.ModHandles.First(m => m is RimTalk.RimTalkMod);
            talk.settings.ApiKey = "rimtalk-key";
            talk.settings.ModelName = "rimtalk-model";
            RimChat.Social.SocialCircleService.posts.Clear();
            RimChat.Social.SocialCircleService.TryPost(null, "An old post", 0);
        }

        [Fact]
        public void BridgesDoWithoutOtherModsAndUseThemOnceInstalled()
        {
            var host = TestGame.Start();
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "RimChat"))
            {
                ForgetProbes();
                Assert.Equal(new[] { "○ RimTalk记忆拓展: 未安装", "○ RimChat边缘对话: 未安装（派系粉丝团基于原版好感度运行）" }, StatusLines(host));
                host.Tick(3100);
                Assert.NotEmpty(host.ChatLines());
            }

            host.InstallOtherMods();
            ForgetProbes();
            FillOtherMods();
            LanviTroSettings.PlayerName = "";
            host = TestGame.Start();
            Assert.Equal("Host Player", LanviTroSettings.PlayerName);
            Assert.Equal(new[] { "[OK] RimTalk记忆拓展: 已连接知识库", "[OK] RimChat边缘对话: 已连接 (派系粉丝团+社交圈)" }, StatusLines(host));

            Assert.True(host.Click("Sync RimTalk settings"));
            Assert.Equal("rimtalk-key", LanviTroSettings.APIKey);
            Assert.Equal("rimtalk-model", LanviTroSettings.APIModel);
            LanviTroSettings.APIKey = LanviTroSettings.APIModel = "";

            host.Tick(3100);
            RimChat.Social.SocialCircleService.TryPost(Faction.OfPirates, "Pirates lost their boss", -20);
            Assert.True(host.TickUntil(() => host.ChatLines().Any(l => l.Contains(Faction.OfPirates.Name)), 3100));
            Assert.True(host.TickUntil(() => ViewerPoolWorldComponent.Instance.GetRegularViewers().Any(v => v.name == "RemoteRanger"), 60000));
        }
    }
}
