/*
 * Checks that ticking a new game for up to 3000 ticks writes chat lines that hold a name, a
 * colon-space separator and text.
 */
using Xunit;

namespace LanviTro.Tests
{
    [Collection("game")]
    public class LiveChatTests
    {
        [Fact]
        public void TickingTheGameWritesChatLines()
        {
            var host = TestGame.Start();
            Assert.True(host.TickUntil(() => host.ChatLines().Count > 0, 3000));
            Assert.Contains(host.ChatLines(), l => l.Contains(": ") && l.Length > 3);
        }
    }
}
