/*
 * Drives the mod's windows through the host's simulated UI. Clicks target drawn labels or icon
 * texture paths, Type writes into text fields, and Frame draws so that Widgets.DrawnLabels can be
 * read. It covers the chat window toggle and status labels, the custom viewer tab with clipboard
 * export and import, and the display building's gizmos for listing and selling goods. It also
 * covers the shipping subscription, the lottery, chat votes and the stream title editor. Each
 * window is opened and drawn before its labels are clicked, because clicks match what the last
 * frame drew.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace LanviTro.Tests
{
    [Collection("game")]
    public class WindowTests
    {
        [Fact]
        public void PlaySettingsToggleClosesAndOpensTheChatWindow()
        {
            var host = TestGame.Start();
            // Records the starting state, so the test holds whether the chat window starts open or
            // closed.
            bool open = Find.WindowStack.IsOpen<LiveChatWindow>();
            Assert.True(host.Click("UI/Icons/StreamLive"));
            Assert.NotEqual(open, Find.WindowStack.IsOpen<LiveChatWindow>());
            Assert.True(host.Click("UI/Icons/StreamLive"));
            Assert.Equal(open, Find.WindowStack.IsOpen<LiveChatWindow>());
        }

        [Fact]
        public void ChatWindowDrawsChatStatusAndHeat()
        {
            var host = TestGame.Start();
            host.OpenChat();
            host.Tick(300);
            // Added heat must show as a heat label other than 0% once the next frame is drawn.
            LanviTroAPI.AddHeat(0.5f);
            host.Frame();
            var last = LiveChatGameComponent.Instance.messages.Last();
            Assert.Contains(last.text, string.Concat(Widgets.DrawnLabels)); // names in it are drawn as runs of their own
            Assert.Contains(Widgets.DrawnLabels, l => l.StartsWith("在线:"));
            Assert.Contains(Widgets.DrawnLabels, l => l.StartsWith("热度:") && l != "热度:0%");
            // A body too long for one line, with a colonist's name past the edge, is drawn whole.
            string name = host.Map.mapPawns.FreeColonistsSpawned[0].Name.ToStringShort;
            // A 400-character word forces wrapping, so the colonist's name after it falls past the
            // first line.
            var longMessage = new ChatMessage("Viewer", new string('a', 400) + " " + name + " end", UnityEngine.Color.white);
            LiveChatGameComponent.Instance.AddMessage(longMessage);
            host.Frame();
            Assert.Contains(longMessage.text, Widgets.DrawnLabels);
            // The shown audience grows with the months played.
            var audience = LiveChatGameComponent.Instance.audienceSimulator;
            int firstMonth = audience.GetDisplayAudience();
            // Moves the game clock forward three quadrums; the shown audience must then exceed its
            // first value by more than 30%.
            Find.TickManager.ticksGameInt += 3 * GenDate.DaysPerQuadrum * GenDate.TicksPerDay;
            Assert.True(audience.GetDisplayAudience() > firstMonth * 1.3f);
        }

        [Fact]
        public void SettingsViewersTabAddsAndRemovesACustomViewer()
        {
            var host = TestGame.Start();
            host.OpenSettings();
            host.Frame();
            Assert.True(host.Click("Viewers"));
            // Counts before adding, so the checks hold even with custom viewers left by earlier
            // tests.
            int before = CustomViewerManager.CustomViewers.Count;
            // The second argument picks which text field receives the typed text.
            host.Type("ZedTheTester", 1);
            Assert.True(host.Click("+ 添加"));
            Assert.Equal(before + 1, CustomViewerManager.CustomViewers.Count);
            Assert.Contains(ViewerPoolWorldComponent.Instance.GetUserCustomViewers(), v => v.name == "ZedTheTester");
            Assert.True(host.Click("X"));
            Assert.Equal(before, CustomViewerManager.CustomViewers.Count);
            // A custom personality keeps the description typed in its editor.
            host.Type("RhymeBot", 1);
            // A preset personality is clicked before the custom entry is chosen from the list.
            Assert.True(host.Click(GameContextBuilder.PersonalityTypesEN[0]));
            Assert.True(host.Click("自定义人格..."));
            const string prompt = "rhymes | riddles\nall day";
            // The typed prompt holds a pipe and a line break, and must come back unchanged on the
            // added viewer.
            host.Type(prompt, 3);
            Assert.True(host.Click("+ 添加"));
            Assert.Contains(ViewerPoolWorldComponent.Instance.GetUserCustomViewers(), v => v.name == "RhymeBot" && v.personality == prompt);
            // Export and import keep a pipe and a line break in a field; a bad frequency does not stop the import.
            Assert.True(host.Click("导出观众到剪贴板"));
            // Importing what was just exported must leave the viewer's multi-line personality
            // unchanged.
            Assert.True(host.Click("从剪贴板导入"));
            Assert.Contains(ViewerPoolWorldComponent.Instance.GetUserCustomViewers(), v => v.name == "RhymeBot" && v.personality == prompt);
            // Three pipe-separated fields whose third is not a number; the viewer must still be
            // imported.
            UnityEngine.GUIUtility.systemCopyBuffer = "Oddly|chatty|often";
            Assert.True(host.Click("从剪贴板导入"));
            Assert.Contains(ViewerPoolWorldComponent.Instance.GetUserCustomViewers(), v => v.name == "Oddly");
            // Switching back to the General tab must draw its show-chat label.
            Assert.True(host.Click("General"));
            Assert.Contains("Show live chat", Widgets.DrawnLabels);
        }

        [Fact]
        public void DisplayGizmosListGoodsAndViewersBuyThem()
        {
            var host = TestGame.Start();
            host.SleepMsPerTick = 0;
            var meals = LanviTroExample.Host.MakeStack(DefDatabase<ThingDef>.GetNamed("MealSimple"), 10);
            GenSpawn.Spawn(meals, new IntVec3(24, 0, 25), host.Map);
            // Builds the display building so that its gizmos can be used.
            host.Build("LanviTro_LivestreamDisplay");
            Assert.True(host.UseGizmo("选品上架"));
            host.Frame();
            // The first Type goes to the default field to filter by "simple"; field 1 then takes
            // the count 5.
            host.Type("simple");
            host.Type("5", 1);
            Assert.True(host.Click("确认上架"));
            var sales = LivestreamSalesManager.Instance;
            Assert.Equal(5, sales.salesItems.Single().count);
            Assert.True(host.UseGizmo("开始带货"));
            Assert.True(sales.isSelling);
            // Heat is raised by 1 before waiting up to 60000 ticks for a letter headed by the
            // sales income label.
            LanviTroAPI.AddHeat(1f);
            string income = "LanviTro_SalesIncomeLabel".Translate();
            Assert.True(host.TickUntil(() => host.Letters().Any(l => l.StartsWith(income)), 60000));
            // Sold meals either shrink the stack or remove it from the map.
            Assert.True(meals.stackCount < 10 || !meals.Spawned);
            Assert.True(host.UseGizmo("停止带货"));
            Assert.False(sales.isSelling);
            LivestreamSalesManager.Instance = null; // with no manager, start selling makes one
            Assert.True(host.UseGizmo("开始带货"));
            Assert.True(LivestreamSalesManager.Instance.isSelling);
        }

        [Fact]
        public void SalesManagerSubscriptionAsksThenTakesSilver()
        {
            var host = TestGame.Start();
            host.OpenChat();
            Assert.True(host.Click("UI/Icons/Cart1"));
            Assert.True(Find.WindowStack.IsOpen<Window_SalesManager>());
            host.Frame();
            // Finds the subscription option by its drawn label, which starts with 2 and the silver
            // word.
            string monthly = Widgets.DrawnLabels.First(l => l.StartsWith("2" + "LanviTro_Silver".Translate()));
            Assert.True(host.Click(monthly));
            // The purchase opens a confirmation dialog before anything is paid.
            Assert.True(Find.WindowStack.IsOpen<Dialog_Confirm>());
            Assert.True(host.Click("Confirm".Translate()));
            // After confirming, the map holds no silver and the shipping fee is 2.
            Assert.Equal(0, host.Map.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(t => t.stackCount));
            Assert.Equal(2, LivestreamSalesManager.Instance.CurrentShippingFee);
        }

        [Fact]
        public void LotteryWindowStartsADrawThatPaysAWinner()
        {
            var host = TestGame.Start();
            host.SleepMsPerTick = 0;
            host.OpenChat();
            Assert.True(host.Click("UI/Icons/Gift1"));
            // The potato prize is picked before the draw is started.
            Assert.True(host.Click("potatoes"));
            Assert.True(host.Click("LanviTro_StartLottery".Translate()));
            Assert.True(StreamInteractionSystem.IsLotteryActive);
            // Potatoes are counted after the draw starts, so the rise must come from the prize
            // paid to the winner.
            int potatoes = host.Map.listerThings.ThingsOfDef(ThingDefOf.RawPotatoes).Sum(t => t.stackCount);
            Assert.True(host.TickUntil(() => !StreamInteractionSystem.IsLotteryActive, 3000));
            Assert.Contains(host.ChatLines(), l => l.Contains("[中奖]"));
            Assert.True(host.Map.listerThings.ThingsOfDef(ThingDefOf.RawPotatoes).Sum(t => t.stackCount) > potatoes);
        }

        [Fact]
        public void VotePickerStartsAVoteThatChatDecides()
        {
            var host = TestGame.Start();
            host.OpenChat();
            Assert.True(host.Click("UI/Icons/ChatBubble"));
            var preset = VoteTopicPresets.AllPresets[0];
            Assert.True(host.Click(preset.title));
            Assert.True(Text.WordWrap); // the picker leaves labels wrapping as it found them
            Assert.True(ChatVoteSystem.Instance.IsVoteActive);
            Assert.Equal(preset.title, ChatVoteSystem.Instance.VoteTitle);
            // The player's vote is cast by the option's number as a string.
            Assert.True(ChatVoteSystem.Instance.TryCastPlayerVote("1"));
            Assert.True(host.TickUntil(() => !ChatVoteSystem.Instance.IsVoteActive, 20000));
            // Two more ticks give the result line time to reach the chat.
            host.Tick(2);
            Assert.Contains(host.ChatLines(), l => preset.options.Any(o => l.Contains(o)));
            // A poll's callback that starts a follow-up poll keeps that poll's own callback.
            var votes = ChatVoteSystem.Instance;
            string followUpWinner = null;
            // The first poll's callback starts a second poll with its own callback. The first
            // ForceEnd ends poll one, the vote then goes into poll two, and the second ForceEnd
            // must pass one of the options to the follow-up callback.
            votes.StartVote("first", preset.options, _ => votes.StartVote("second", preset.options, w => followUpWinner = w));
            votes.ForceEnd();
            Assert.True(votes.TryCastPlayerVote("2"));
            votes.ForceEnd();
            Assert.Contains(followUpWinner, preset.options);
        }

        [Fact]
        public void EditTitleWindowSavesTheStreamTitle()
        {
            var host = TestGame.Start();
            host.OpenChat();
            string title = StreamTitleManager.GetDisplayTitle();
            // The title may be drawn cut short with trailing dots, so the label is found by
            // matching the title's start with the dots trimmed.
            Assert.True(host.Click(Widgets.DrawnLabels.First(l => title.StartsWith(l.TrimEnd('.')))));
            Assert.True(Find.WindowStack.IsOpen<Window_EditTitle>());
            host.Type("Building a castle");
            Assert.True(host.Click("💾 保存"));
            Assert.Equal("Building a castle", StreamTitleManager.GetDisplayTitle());
            // English titles take English mood and threat words.
            var titles = Enumerable.Range(0, 200).Select(_ => StreamTitleManager.GenerateRandomTitle()).ToList();
            Assert.DoesNotContain(titles, t => new[] { "和平", "敌人", "不错", "一般", "很差" }.Any(t.Contains));
        }
    }
}
