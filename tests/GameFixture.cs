using LanviTroExample;
using Xunit;

namespace LanviTro.Tests
{
    /// <summary>The mod loads once per process, as in the game; each test starts a new game.</summary>
    public static class TestGame
    {
        private static readonly object gate = new object();

        // Each test run keeps its own mod settings file, so one run's saved settings do not leak into the next.
        static TestGame() => Verse.LoadedModManager.ConfigFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvitro-test-config-" + System.Guid.NewGuid());

        public static Host Start(int colonists = 3)
        {
            lock (gate)
            {
                var host = new Host();
                host.LoadMod();
                host.NewGame(colonists);
                return host;
            }
        }
    }

    [CollectionDefinition("game", DisableParallelization = true)]
    public class GameCollection { }
}
