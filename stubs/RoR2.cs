// Stand-in for the game, which these machines lack: only the members the plug-in calls and the
// host's part (the example and the tests) needs. A death only sets the health to zero; the host
// loads stages, registers strings and ground nodes, and calls the deaths itself.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
    }

    public static class SceneCatalog
    {
        public static event Action<SceneDef> onMostRecentSceneDefChanged;

        // The host loads a stage.
        public static void LoadScene(SceneDef sceneDef) => onMostRecentSceneDefChanged?.Invoke(sceneDef);
    }

    public static class Language
    {
        // Registered by the host, keyed by (token, language).
        public static readonly Dictionary<(string, string), string> strings = new Dictionary<(string, string), string>();

        public static string GetString(string token, string language) => strings.TryGetValue((token, language), out string text) ? text : token;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        void Awake()
        {
            instances.Add(this);
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public CharacterBody body;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => body;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrueKill()
        {
            if (body) body.GetComponent<HealthComponent>().combinedHealth = 0;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
        public Vector3 footPosition;
        // Each timed buff with the time it ends.
        public readonly Dictionary<BuffDef, float> timedBuffs = new Dictionary<BuffDef, float>();

        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();

        /// <summary>
        /// This gives the GameObject's name, so the tests see 'Lemurian'; the game's version
        /// returns the body's localized name.
        /// </summary>
        public string GetDisplayName() => name;

        public void AddTimedBuff(BuffDef buffDef, float duration) => timedBuffs[buffDef] = Time.time + duration;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded;
        public Vector3 velocity;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float combinedHealth;

        public CharacterBody body => GetComponent<CharacterBody>();

        public bool alive => combinedHealth > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Suicide()
        {
            combinedHealth = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            // Subtracts the damage with no checks, so a HiddenInvincibility buff blocks nothing
            // here, unlike the game, which ignores damage while that buff is on.
            combinedHealth -= damageInfo.damage;
        }
    }

    public enum DamageType
    {
        Generic
    }

    public class DamageInfo
    {
        public float damage;
        public DamageType damageType;
        public GameObject attacker;
        public GameObject inflictor;
    }

    public class MapZone : MonoBehaviour
    {
        public enum ZoneType
        {
            OutOfBounds,
            KickOutPlayers
        }

        public ZoneType zoneType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryZoneStart(Collider other)
        {
            var body = other.GetComponent<CharacterBody>();
            if (body) body.GetComponent<HealthComponent>().combinedHealth = 0;
        }
    }

    public static class TeleportHelper
    {
        // Ground the host registered for safe teleports.
        public static readonly List<Vector3> groundNodes = new List<Vector3>();

        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) => body.footPosition = targetFootPosition;

        // The nearest registered ground node, or null when there is none.
        public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody body, Xoroshiro128Plus rng)
        {
            Vector3? nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (var node in groundNodes)
            {
                float dx = node.x - characterFootPosition.x, dy = node.y - characterFootPosition.y, dz = node.z - characterFootPosition.z;
                float distance = dx * dx + dy * dy + dz * dz;
                if (distance < nearestDistance) { nearest = node; nearestDistance = distance; }
            }
            return nearest;
        }
    }

    public class Xoroshiro128Plus
    {
    }

    public static class RoR2Application
    {
        public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus();
    }

    public class BuffDef : ScriptableObject
    {
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = new BuffDef { name = "HiddenInvincibility" };
        }
    }
}
