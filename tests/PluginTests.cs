using System.IO;
using SoulboundNoKill.Example;
using Xunit;

namespace SoulboundNoKill.Tests
{
    public class PluginTests
    {
        // The plug-in's patches and its stage event are process-wide: it is created once.
        static readonly Host host;

        static PluginTests()
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/ralrorio.SoulboundNoKill.cfg", "[General]\nSceneMatch = Pit_Stage, ,Ruins\n");
            host = new Host();
        }

        [Fact]
        public void LoaderCreatesPluginThatReadsItsSettingsAndPatchesTheGame()
        {
            host.LoadStage("pit_stage", "MAP_PIT", null);
            host.StandThenFall();
            host.Kill("suicide");
            Assert.True(host.health.alive);
            Assert.Equal(20, host.player.footPosition.y);
        }
    }
}
