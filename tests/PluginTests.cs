using System.IO;
using RoR2;
using SoulboundNoKill;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SoulboundNoKill.Tests
{
    public class PluginTests
    {
        // The plug-in's patches and its stage event are process-wide: it is created once.
        static readonly GameObject loader = new GameObject("BepInEx_Manager");

        static PluginTests()
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/ralrorio.SoulboundNoKill.cfg", "[General]\nSceneMatch = Pit_Stage, ,Ruins\n");
            NetworkServer.active = true;
            loader.AddComponent<SoulboundNoKillPlugin>();
        }

        [Fact]
        public void LoaderCreatesPluginThatReadsItsSettingsAndPatchesTheGame()
        {
            var master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<PlayerCharacterMasterController>();
            var player = new GameObject("Player");
            var motor = player.AddComponent<CharacterMotor>();
            var health = player.AddComponent<HealthComponent>();
            master.body = player.AddComponent<CharacterBody>();
            master.body.master = master;
            SceneCatalog.LoadScene(new SceneDef { cachedName = "pit_stage", nameToken = "MAP_PIT" });

            health.combinedHealth = 100;
            master.body.footPosition = new Vector3(0, 20, 0);
            motor.isGrounded = true;
            loader.SendMessage("FixedUpdate");
            master.body.footPosition = new Vector3(0, -30, 0);
            motor.isGrounded = false;
            health.Suicide();

            Assert.True(health.alive);
            Assert.Equal(20, master.body.footPosition.y);
        }
    }
}
