/*
 * Drives the plug-in through one shared Host. The static constructor writes a settings file whose
 * SceneMatch list holds Pit_Stage, a blank entry and Ruins, and only then creates the host, whose
 * loader adds the plug-in, so the file exists before the plug-in reads it. Before each test, the
 * instance constructor sends console output to that test's log, turns the bool settings back on,
 * sets InvulnSeconds to 2, registers one ground node at (5, 0, 5) and loads pit_stage. Most tests
 * then stand the player on ground at y = 20, drop it to y = -30, kill it in one of the host's
 * ways, and check whether it is still alive and where it stands.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using RoR2;
using SoulboundNoKill.Example;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SoulboundNoKill.Tests
{
    public class PluginTests
    {
        // The plug-in's patches and its stage event are process-wide: it is created once.
        static readonly Host host;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets an empty log.
        /// </summary>
        readonly StringWriter log = new StringWriter();

        static PluginTests()
        {
            Directory.CreateDirectory("BepInEx/config");
            // Only the key General.SceneMatch is set, so every other setting keeps the default
            // given to Bind.
            File.WriteAllText("BepInEx/config/ralrorio.SoulboundNoKill.cfg", "[General]\nSceneMatch = Pit_Stage, ,Ruins\n");
            host = new Host();
        }

        // Each test starts on a fresh active stage with the default settings.
        public PluginTests()
        {
            // The stub log source writes to Console, so the plug-in's lines land in this test's
            // log.
            Console.SetOut(log);
            // This resets every non-public static bool setting, including the intercept switches
            // that a test turns off by name.
            foreach (var field in typeof(SoulboundNoKillPlugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (field.GetValue(null) is ConfigEntry<bool> entry) entry.Value = true;
            SoulboundNoKillPlugin.InvulnSeconds.Value = 2;
            NetworkServer.active = true;
            // This undoes a vanilla zone type that a MapZone test may have left.
            host.zone.zoneType = (MapZone.ZoneType)2;
            // One test empties the node list, so the list is rebuilt here and not just added to.
            TeleportHelper.groundNodes.Clear();
            TeleportHelper.groundNodes.Add(new Vector3(5, 0, 5));
            // Loading the stage makes the plug-in active again and drops the ground it recorded,
            // as NewStageForgetsTheLastGroundOfTheOneBefore shows.
            host.LoadStage("pit_stage", "MAP_PIT", null);
        }

        /// <summary>
        /// A saved player is alive and back at y = 20, the ground StandThenFall stood it on during
        /// the plug-in's FixedUpdate.
        /// </summary>
        static void AssertSaved(bool saved)
        {
            Assert.Equal(saved, host.health.alive);
            if (saved) Assert.Equal(20, host.player.footPosition.y);
        }

        // Also the test of a suicide in a pit.
        [Fact]
        public void LoaderCreatesPluginThatReadsItsSettingsAndPatchesTheGame()
        {
            host.StandThenFall();
            host.Kill("suicide");
            AssertSaved(true);
        }

        [Theory]
        [InlineData("PIT_STAGE_2", "MAP_A", null, "ACTIVE")]
        [InlineData("arena", "MAP_PIT_STAGE", null, "ACTIVE")]
        [InlineData("arena", "MAP_B", "Sunken ruins", "ACTIVE")]
        [InlineData("arena", "MAP_C", "Void Fields", "idle")]
        public void StageLoadTurnsThePluginActiveWhereASceneMatchEntryIsFound(string name, string token, string english, string state)
        {
            host.LoadStage(name, token, english);
            Assert.EndsWith($"-> mod {state}", log.ToString().Trim());
        }

        [Fact]
        public void FixedUpdateKeepsTheFootPositionOfAGroundedPlayerOnly()
        {
            // The ground at y = 20 is recorded, then the player is lifted to y = 50 while
            // airborne. The extra FixedUpdate must not record y = 50, or the rescue would put the
            // player there and not at 20.
            host.StandThenFall(50);
            host.loader.SendMessage("FixedUpdate");
            host.player.footPosition = new Vector3(0, -30, 0);
            host.Kill("suicide");
            AssertSaved(true);
        }

        [Theory]
        [InlineData("kill zone")]
        [InlineData("fall damage")]
        [InlineData("true kill")]
        public void PitDeathIsCancelled(string way)
        {
            host.StandThenFall();
            host.Kill(way);
            AssertSaved(true);
        }

        [Theory]
        [InlineData(3f, true)]
        [InlineData(0f, false)]
        public void RescueStopsTheFallAndGivesInvulnerabilitySeconds(float seconds, bool buffed)
        {
            // Kill leaves Time.time unchanged, so with 3 seconds the buff ends at Time.time + 3.
            // With 0, no buff is added and the report ends with the position.
            SoulboundNoKillPlugin.InvulnSeconds.Value = seconds;
            host.StandThenFall();
            host.Kill("suicide");
            Assert.Equal(0, host.motor.velocity.y);
            Assert.EndsWith(buffed ? $"invulnerable until {Time.time + 3}" : "(0.00, 20.00, 0.00)", host.Report(""));
        }

        [Theory]
        [InlineData(12f, false, "fall damage")]
        [InlineData(-30f, true, "suicide")]
        public void OnlyAnAirborneFallDeeperThanFallDepthIsAPitFall(float y, bool grounded, string way)
        {
            // A drop from 20 to 12 is only 8 units, so it is too shallow; at y = -30 a grounded
            // player is not falling. Either way the death goes ahead.
            host.StandThenFall(y);
            host.motor.isGrounded = grounded;
            host.Kill(way);
            AssertSaved(false);
        }

        [Fact]
        public void NewStageForgetsTheLastGroundOfTheOneBefore()
        {
            host.StandThenFall();
            // With no ground recorded on the new stage, the true kill is not cancelled.
            host.LoadStage("pit_stage", "MAP_PIT", null);
            host.Kill("true kill");
            AssertSaved(false);
        }

        [Theory]
        [InlineData(50f, 100f, false)]
        [InlineData(1000f, 0f, false)]
        [InlineData(1000f, 100f, true)]
        public void TakeDamageLetsThroughNonLethalDamageHitsOnTheDeadAndEnemyKills(float damage, float health, bool fromEnemy)
        {
            // Worked cases: 50 on 100 health leaves 50 (not lethal); 1000 on 0 health gives -1000
            // (already dead); 1000 from the enemy gives -900. None of these teleports the player,
            // so y stays -30.
            host.StandThenFall();
            host.health.combinedHealth = health;
            host.health.TakeDamage(new DamageInfo { damage = damage, attacker = fromEnemy ? host.enemy.gameObject : null });
            Assert.Equal(health - damage, host.health.combinedHealth);
            Assert.Equal(-30, host.player.footPosition.y);
        }

        [Theory]
        [InlineData(MapZone.ZoneType.OutOfBounds, false)]
        [InlineData(MapZone.ZoneType.KickOutPlayers, false)]
        [InlineData((MapZone.ZoneType)2, true)]
        public void MapZoneKeepsVanillaZonesAndLeavesOtherBodiesAlone(MapZone.ZoneType type, bool enemy)
        {
            var body = enemy ? host.enemy : host.player;
            host.zone.zoneType = type;
            host.StandThenFall();
            // StandThenFall resets only the player's health, and an earlier case may have killed
            // the enemy.
            host.enemy.GetComponent<HealthComponent>().combinedHealth = 100;
            // Types 0 and 1 test the player in vanilla zones, and type 2 tests the enemy; in each
            // case the stub's kill must go through.
            host.zone.TryZoneStart(body.GetComponent<Collider>());
            Assert.False(body.GetComponent<HealthComponent>().alive);
        }

        [Fact]
        public void PlayerThatNeverTouchedGroundIsPutOnSafeGroundOrDiesWithNone()
        {
            // The constructor's stage load left no recorded ground, so the plug-in can only look
            // for a safe teleport destination, and with no nodes the player dies.
            host.player.footPosition = new Vector3(0, -30, 0);
            TeleportHelper.groundNodes.Clear();
            host.Kill("kill zone");
            Assert.False(host.health.alive);
            // A failed attempt does not hold back the next hook's rescue within half a second.
            TeleportHelper.groundNodes.Add(new Vector3(5, 0, 5));
            host.health.combinedHealth = 100;
            host.Kill("kill zone");
            Assert.Equal("(5.00, 0.00, 5.00)", host.player.footPosition.ToString());
        }

        [Fact]
        public void SecondDeathWithinHalfASecondIsCancelledWithoutTeleport()
        {
            host.StandThenFall();
            // The first death is rescued to y = 20. The second comes at the same Time.time, is
            // cancelled, and leaves the player at -30 with no teleport.
            host.Kill("fall damage");
            host.player.footPosition = new Vector3(0, -30, 0);
            host.Kill("true kill");
            Assert.True(host.health.alive);
            Assert.Equal(-30, host.player.footPosition.y);
        }

        [Theory]
        [InlineData("Enabled", "suicide")]
        [InlineData("InterceptMapZones", "kill zone")]
        [InlineData("InterceptSuicide", "suicide")]
        [InlineData("InterceptEnvironmentDamage", "fall damage")]
        [InlineData("InterceptTrueKill", "true kill")]
        [InlineData(null, "suicide")]
        public void DeathGoesAheadWithASwitchOffOrOffTheHost(string setting, string way)
        {
            // With the server flag off, this machine is not the host.
            if (setting == null) NetworkServer.active = false;
            else ((ConfigEntry<bool>)typeof(SoulboundNoKillPlugin).GetField(setting, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Value = false;
            host.StandThenFall();
            host.Kill(way);
            AssertSaved(false);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VerboseLoggingWritesTheDeathLineWithItsDetails(bool verbose)
        {
            SoulboundNoKillPlugin.DebugLogging.Value = verbose;
            host.StandThenFall();
            host.Kill("enemy hit");
            // The expected line shows lastGround (0, 20, 0) from the FixedUpdate and the enemy's
            // GameObject name for both attacker and inflictor. An enemy hit is not cancelled, so
            // the line is the only effect checked.
            Assert.Equal(verbose, log.ToString().Contains("[TakeDamage] player=Player pos=(0.00, -30.00, 0.00) lastGround=(0.00, 20.00, 0.00) grounded=False damage=1000 type=Generic attacker='Lemurian' inflictor='Lemurian'"));
        }
    }
}
