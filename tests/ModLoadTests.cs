/*
 * Checks that loading the mod logs no errors and resolves its thought defs, an English translation
 * key, an icon texture 24 pixels wide and exactly five tip tier defs.
 */
using System.Linq;
using Verse;
using Xunit;

namespace LanviTro.Tests
{
    [Collection("game")]
    public class ModLoadTests
    {
        [Fact]
        public void LoadingTheModFindsEveryDefKeyAndTexture()
        {
            TestGame.Start();
            Assert.DoesNotContain(Log.Lines, l => l.StartsWith("[error]"));
            Assert.NotNull(LanviTroThoughtDefOf.LanviTro_HaterRaid);
            Assert.Equal("Show live chat", "LanviTro_ChatEnabled".Translate().RawText);
            Assert.Equal(24, LanviTroIcons.SellCart.width);
            Assert.Equal(5, DefDatabase<LiveChatTipTierDef>.AllDefs.Count());
        }
    }
}
