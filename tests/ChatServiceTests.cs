/*
 * Drives the chat feature against a local chat service started by the host. It ticks the game
 * until AI-marked messages appear and reads the prompt the service last received at each context
 * level. It also runs the settings connection test for a success and an HTTP 401, and checks the
 * fallback once the service is gone. Each test starts a new game through TestGame.Start and resets
 * in a finally block the static LanviTroSettings values it changed, since every test in the
 * collection shares them.
 */
using System.Linq;
using LanviTroExample;
using Verse;
using Xunit;

namespace LanviTro.Tests
{
    [Collection("game")]
    public class ChatServiceTests
    {
        /// <summary>
        /// Returns the first drawn label that is a connection test result, or null while none has
        /// been drawn yet, which is why callers compare the StartsWith result with == true.
        /// </summary>
        private static string DrawnResult(Host host) => Widgets.DrawnLabels.FirstOrDefault(l => l.StartsWith("[OK]") || l.StartsWith("[FAIL]"));

        [Fact]
        public void ChatTickAddsServiceWrittenLinesWithTheColonyContext()
        {
            var host = TestGame.Start();
            using var service = host.StartChatService();
            try
            {
                // TickUntil returns false if the condition never holds within the tick limit, so a
                // missing AI message fails here rather than hanging.
                Assert.True(host.TickUntil(() => LiveChatGameComponent.Instance.messages.Any(m => m.isAI && m.text.Contains("Colony wealth")), 4000));
                Assert.Contains("Weather: ", service.LastUserPrompt); // AIContextLevel 0, the detailed default
                LanviTroSettings.AIContextLevel = 2; // the compact choice
                // The level change shows up only in a later request, so the test waits for a
                // compact prompt instead of reading the current one.
                Assert.True(host.TickUntil(() => service.LastUserPrompt.Contains("3 colonists, wealth"), 4000));
                Assert.DoesNotContain("Weather: ", service.LastUserPrompt);
                // A message with "will" in it is no sickness.
                Assert.True(host.TickUntil(() => AIProviderManager.IsAvailable, 2000));
                Messages.Message("Everyone will rest tonight", RimWorld.MessageTypeDefOf.NeutralEvent);
                // The prompt is read right after posting, with no ticks between, so the message
                // must reach the provider at once.
                Assert.Contains("eventType: notice", AIProviderManager.LastUserPrompt);
                host.Map.dangerWatcher.DangerRating = StoryDanger.High; // as in a raid
                // The context prompt is built on demand, so the raised danger rating must show in
                // it without ticking.
                Assert.Contains("Very dangerous!", GameContextBuilder.BuildContextPrompt());
            }
            finally { LanviTroSettings.UseNetworkAPI = false; LanviTroSettings.AIContextLevel = 0; }
        }

        [Fact]
        public void SettingsConnectionTestReportsOkAndHttpFailure()
        {
            var host = TestGame.Start();
            using var service = host.StartChatService();
            try
            {
                host.OpenSettings();
                host.Frame();
                Assert.True(host.Click("AI"));
                Assert.True(host.Click("Test connection"));
                // The result arrives from a worker thread, so the test ticks until it is drawn
                // instead of checking right after the click.
                Assert.True(host.TickUntil(() => DrawnResult(host)?.StartsWith("[OK]") == true, 3000));

                LanviTroSettings.APIKey = "wrong-key";
                System.Threading.Thread.Sleep(500); // the worker thread clears its busy flag just after the result
                Assert.True(host.Click("Test connection"));
                // The last argument puts the drawn result into the failure message when the label
                // never appears.
                Assert.True(host.TickUntil(() => DrawnResult(host)?.StartsWith("[FAIL] HTTP 401") == true, 3000), DrawnResult(host));
            }
            finally { LanviTroSettings.UseNetworkAPI = false; }
        }

        [Fact]
        public void Player2ProbeSignsInThroughTheLocalServiceAtGameStart()
        {
            var host = TestGame.Start();
            using var service = new LanviTroStubs.ChatService(4315, "unused"); // the port the Player2 calls name
            LanviTroSettings.UseNetworkAPI = true;
            LanviTroSettings.APIProvider = LanviTroProvider.Player2;
            // With the endpoint left empty, the test expects the game start to report the local
            // service as detected and then produce AI messages.
            LanviTroSettings.EndpointUrl = "";
            LanviTroSettings.APIModel = "Default";
            try
            {
                // NewGame is called only after the provider settings above, because the detection
                // is expected at game start.
                host.NewGame();
                Assert.True(host.TickUntil(() => host.MessagesShown().Any(m => m.Contains("Player2 detected")), 3000));
                Assert.True(host.TickUntil(() => LiveChatGameComponent.Instance.messages.Any(m => m.isAI), 4000));
            }
            finally
            {
                LanviTroSettings.UseNetworkAPI = false;
                LanviTroSettings.APIProvider = LanviTroProvider.OpenAI;
            }
        }

        [Fact]
        public void ServiceDownFallsBackToLocalTemplates()
        {
            var host = TestGame.Start();
            var service = host.StartChatService();
            // Disposing the service right away leaves nothing to answer requests, so chat must
            // come from local templates.
            service.Dispose();
            try
            {
                Assert.True(host.TickUntil(() => host.MessagesShown().Any(m => m.Contains("local template used instead")), 3000));
                // A message marked neither AI nor player is taken as a template-made line.
                Assert.Contains(LiveChatGameComponent.Instance.messages, m => !m.isAI && !m.isPlayer);
            }
            finally { LanviTroSettings.UseNetworkAPI = false; }
        }
    }
}
