// Does the host's part in place of the loader and the game: creates the plug-in, makes one player,
// one enemy and one kill zone, loads the stage named on the command line and lets the player die
// in each way the game kills.
// dotnet run --project example -- <internal name> [<name token> [<English name>]]
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SoulboundNoKill.Example
{
    public class Host
    {
        public readonly GameObject loader = new GameObject("BepInEx_Manager");
        public readonly CharacterMaster master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
        public readonly CharacterBody player = MakeBody("Player");
        public readonly CharacterBody enemy = MakeBody("Lemurian");
        public readonly MapZone zone = new GameObject("PitZone").AddComponent<MapZone>();

        public Host()
        {
            // This machine is the game's host; the loader creates the plug-in.
            NetworkServer.active = true;
            loader.AddComponent<SoulboundNoKillPlugin>();
            master.gameObject.AddComponent<PlayerCharacterMasterController>();
            master.body = player;
            player.master = master;
            // A kill zone of a type the game did not have before.
            zone.zoneType = (MapZone.ZoneType)2;
            TeleportHelper.groundNodes.Add(new Vector3(5, 0, 5));
        }

        public HealthComponent health => player.GetComponent<HealthComponent>();

        public CharacterMotor motor => player.GetComponent<CharacterMotor>();

        static CharacterBody MakeBody(string name)
        {
            var body = new GameObject(name);
            body.AddComponent<CharacterMotor>();
            body.AddComponent<HealthComponent>().combinedHealth = 100;
            body.AddComponent<Collider>();
            return body.AddComponent<CharacterBody>();
        }

        public void LoadStage(string name, string token, string english)
        {
            if (english != null) Language.strings[(token, "en")] = english;
            SceneCatalog.LoadScene(new SceneDef { cachedName = name, nameToken = token });
        }

        // Resets the player, stands it on ground at y = 20 for one physics frame a second later,
        // then lets it fall.
        public void StandThenFall(float fallY = -30)
        {
            health.combinedHealth = 100;
            player.timedBuffs.Clear();
            player.footPosition = new Vector3(0, 20, 0);
            motor.isGrounded = true;
            Time.time += 1;
            loader.SendMessage("FixedUpdate");
            motor.isGrounded = false;
            motor.velocity = new Vector3(0, -40, 0);
            player.footPosition = new Vector3(0, fallY, 0);
        }

        public void Kill(string way)
        {
            var attacker = way == "enemy hit" ? enemy.gameObject : null;
            if (way == "kill zone") zone.TryZoneStart(player.GetComponent<Collider>());
            else if (way == "suicide") health.Suicide();
            else if (way == "true kill") master.TrueKill();
            else health.TakeDamage(new DamageInfo { damage = 1000, attacker = attacker, inflictor = attacker });
        }

        public string Report(string way)
        {
            bool invulnerable = player.timedBuffs.TryGetValue(RoR2Content.Buffs.HiddenInvincibility, out float until);
            return $"{way}: {(health.alive ? "alive" : "dead")} at {player.footPosition}" + (invulnerable ? $", invulnerable until {until}" : "");
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var host = new Host();
            host.LoadStage(args[0], args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : null);
            // After spawning, the player drops into the kill zone before ever touching ground.
            host.player.footPosition = new Vector3(0, -30, 0);
            host.Kill("kill zone");
            Console.WriteLine(host.Report("spawn drop"));
            foreach (var way in new[] { "kill zone", "suicide", "fall damage", "true kill", "enemy hit" })
            {
                host.StandThenFall();
                host.Kill(way);
                Console.WriteLine(host.Report(way));
            }
        }
    }
}
