/*
 * Keeps host players alive on configured stages by cancelling deaths that happen while they fall
 * into a pit. FixedUpdate records each grounded player's foot position. Four Harmony prefixes sit
 * on the kill paths (map zones, suicide, lethal environment damage and TrueKill), and they share
 * that record and a rescue timestamp. When a prefix judges a death to be a pit fall, Rescue
 * teleports the body back and the prefix returns false to skip the original method. OnSceneChanged
 * clears both dictionaries and decides per stage whether any of this runs.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SoulboundNoKill
{
    // Cancels pit deaths on the stage named in the config. The mod handles
    // MapZone.TryZoneStart / HealthComponent.Suicide / HealthComponent.TakeDamage / CharacterMaster.TrueKill
    // on its own, and if the player is falling toward a pit the death is cancelled and the
    // player is put back on the last ground they stood on for a couple of seconds.
    // Death is only cancelled while the player is actually in a falling state.
    // Everything only runs in the stage named in the config, so other stages are unaffected entirely.
    [BepInPlugin(Guid, Name, Version)]
    public class SoulboundNoKillPlugin : BaseUnityPlugin
    {
        public const string Guid = "ralrorio.SoulboundNoKill";
        public const string Name = "SoulboundNoKill";
        public const string Version = "0.1.0";
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> SceneMatch;
        internal static ConfigEntry<float> FallDepth;
        internal static ConfigEntry<float> InvulnSeconds;
        internal static ConfigEntry<bool> InterceptMapZones;
        internal static ConfigEntry<bool> InterceptSuicide;
        internal static ConfigEntry<bool> InterceptEnvironmentDamage;
        internal static ConfigEntry<bool> InterceptTrueKill;
        internal static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Set only by OnSceneChanged; it stays false until the first scene change arrives.
        /// </summary>
        static bool inTargetScene;
        /// <summary>
        /// The foot position from the most recent physics tick in which the body was grounded. It
        /// is the teleport target and the reference height for pit detection.
        /// </summary>
        static readonly Dictionary<CharacterBody, Vector3> lastSafePosition = new Dictionary<CharacterBody, Vector3>();
        /// <summary>
        /// The Time.time of each body's last rescue, which Rescue uses for its half-second window.
        /// </summary>
        static readonly Dictionary<CharacterBody, float> lastRescueTime = new Dictionary<CharacterBody, float>();

        /// <summary>
        /// Binds every config entry before patching, because the prefixes read these entries as
        /// soon as they can fire.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Turn the mod on or off.");
            SceneMatch = Config.Bind("General", "SceneMatch", "soulbound", "Comma-separated, case-insensitive substrings. The mod is active on a stage whose internal name, name token or English name contains any of them. The stage name is written to the log on every stage load.");
            FallDepth = Config.Bind("Detection", "FallDepth", 8f, "A death only counts as a pit death if the player is this many meters below the last ground they stood on. Protects normal deaths (enemies, timers) from being cancelled.");
            InvulnSeconds = Config.Bind("Rescue", "InvulnerabilitySeconds", 2f, "Seconds of invulnerability after being put back on the ground.");
            InterceptMapZones = Config.Bind("Detection", "InterceptKillZones", true, "Intercept map trigger zones of a type other than the vanilla OutOfBounds/KickOutPlayers (a new kill zone type) and treat them as out of bounds.");
            InterceptSuicide = Config.Bind("Detection", "InterceptSuicide", true, "Intercept HealthComponent.Suicide on a falling player.");
            InterceptEnvironmentDamage = Config.Bind("Detection", "InterceptEnvironmentDamage", true, "Intercept lethal damage that does not come from an enemy (no attacker body) on a falling player.");
            InterceptTrueKill = Config.Bind("Detection", "InterceptTrueKill", true, "Intercept CharacterMaster.TrueKill on a falling player.");
            DebugLogging = Config.Bind("Debug", "VerboseLogging", true, "Log every player death in the target stage with its details. Send this log to the mod author if the pit still kills you.");

            var harmony = new Harmony(Guid);
            TryPatch(harmony, typeof(MapZone), "TryZoneStart", nameof(MapZoneTryZoneStartPrefix));
            TryPatch(harmony, typeof(HealthComponent), "Suicide", nameof(SuicidePrefix));
            TryPatch(harmony, typeof(HealthComponent), "TakeDamage", nameof(TakeDamagePrefix));
            TryPatch(harmony, typeof(CharacterMaster), "TrueKill", nameof(TrueKillPrefix));
            SceneCatalog.onMostRecentSceneDefChanged += OnSceneChanged;
        }

        /// <summary>
        /// Patches every instance overload declared on the type itself that has the given name. The
        /// prefix is looked up as a static non-public method of this class, so it must stay private
        /// static.
        /// </summary>
        static void TryPatch(Harmony harmony, System.Type type, string methodName, string prefixName)
        {
            var prefix = new HarmonyMethod(typeof(SoulboundNoKillPlugin).GetMethod(prefixName, BindingFlags.Static | BindingFlags.NonPublic));
            int patched = 0;
            foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (m.Name != methodName) continue;
                // A failure on one overload is logged and the loop goes on to the next overload.
                try { harmony.Patch(m, prefix: prefix); patched++; }
                catch (System.Exception e) { Log.LogWarning($"Could not patch {type.Name}.{methodName}: {e.Message}"); }
            }
            // Counts only overloads that patched successfully, so an overload that exists but
            // failed to patch also ends up here.
            if (patched == 0) Log.LogWarning($"{type.Name}.{methodName} not found; that detection path is off.");
        }

        /// <summary>
        /// Runs on every stage change, so saved positions and rescue times never carry over to
        /// another stage.
        /// </summary>
        static void OnSceneChanged(SceneDef sceneDef)
        {
            lastSafePosition.Clear();
            lastRescueTime.Clear();
            inTargetScene = false;
            if (!sceneDef) return;
            string english = "";
            // A failed lookup leaves english empty, and matching then relies on the internal name
            // and token.
            try { english = Language.GetString(sceneDef.nameToken, "en") ?? ""; } catch { }
            // Internal name, token and English name are joined with '|' and lowercased, so a
            // needle can match any one of them.
            string haystack = ((sceneDef.cachedName ?? "") + "|" + (sceneDef.nameToken ?? "") + "|" + english).ToLowerInvariant();
            // For example, "soulbound, abyss" gives the needles "soulbound" and "abyss". Blank
            // entries such as ",," are skipped because of the Length check, and any single match
            // activates the mod.
            foreach (var part in SceneMatch.Value.Split(','))
            {
                string needle = part.Trim().ToLowerInvariant();
                if (needle.Length > 0 && haystack.Contains(needle)) inTargetScene = true;
            }
            Log.LogInfo($"Stage loaded: name='{sceneDef.cachedName}' token='{sceneDef.nameToken}' english='{english}' -> mod {(inTargetScene ? "ACTIVE" : "idle")}");
        }

        /// <summary>
        /// The NetworkServer.active check limits the mod to the host or server, where the kill
        /// logic runs.
        /// </summary>
        static bool Active => Enabled.Value && inTargetScene && UnityEngine.Networking.NetworkServer.active;

        /// <summary>
        /// Runs once per physics tick. A body that never touches ground in this stage gets no
        /// entry, and IsFallingIntoPit then always returns false for it.
        /// </summary>
        void FixedUpdate()
        {
            if (!Active) return;
            foreach (var playerController in PlayerCharacterMasterController.instances)
            {
                // Players whose master or body is missing, for example while dead, are skipped.
                var body = playerController && playerController.master ? playerController.master.GetBody() : null;
                if (body && body.characterMotor && body.characterMotor.isGrounded)
                    lastSafePosition[body] = body.footPosition;
            }
        }

        static bool IsPlayer(CharacterBody body) => body && body.master && body.master.playerCharacterMasterController;

        // True only if the player is in the air and well below the last ground they touched.
        static bool IsFallingIntoPit(CharacterBody body)
        {
            if (body.characterMotor && body.characterMotor.isGrounded) return false;
            // Without a recorded ground position there is no reference height, so the death is
            // left alone.
            if (!lastSafePosition.TryGetValue(body, out Vector3 safe)) return false;
            // With the last ground at y=10 and FallDepth=8, only a foot position below y=2 counts
            // as a pit fall.
            return body.footPosition.y < safe.y - FallDepth.Value;
        }

        static void LogDeath(string source, CharacterBody body, string details)
        {
            if (!DebugLogging.Value) return;
            // If there is no entry, safe keeps its default of Vector3.zero in the log line.
            lastSafePosition.TryGetValue(body, out Vector3 safe);
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            Log.LogInfo($"[{source}] player={body.GetDisplayName()} pos={body.footPosition} lastGround={safe} grounded={grounded} {details}");
        }

        // Cancels the death: puts the player back on solid ground near where they were, gives them
        // a moment of invulnerability. Returns false (so the death proceeds) if there is nowhere
        // safe to put them, instead of pinning them somewhere.
        static bool Rescue(CharacterBody body, string source)
        {
            // A second call within 0.5 s of a rescue reports success without teleporting again.
            // This lets a burst of kill calls from one fall all be cancelled.
            if (lastRescueTime.TryGetValue(body, out float last) && Time.time - last < 0.5f) return true;

            Vector3 dest;
            // The recorded ground is preferred. The game's safe-destination search is used only
            // when no ground was ever recorded.
            if (!lastSafePosition.TryGetValue(body, out dest))
            {
                var safeDest = TeleportHelper.FindSafeTeleportDestination(body.footPosition, body, RoR2Application.rng);
                if (safeDest == null) { Log.LogWarning($"[{source}] No safe ground found for {body.GetDisplayName()}; letting the death happen."); return false; }
                dest = safeDest.Value;
            }
            // The timestamp is written only once a destination is found.
            lastRescueTime[body] = Time.time;
            // Velocity is zeroed before the teleport so the body doesn't keep its falling speed at
            // the new spot.
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            TeleportHelper.TeleportBody(body, dest);
            // An InvulnerabilitySeconds value of zero or less skips the buff.
            if (InvulnSeconds.Value > 0) body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, InvulnSeconds.Value);
            Log.LogInfo($"[{source}] Saved {body.GetDisplayName()} from the pit, moved to {dest}.");
            return true;
        }

        // Any map zone of a type other than the vanilla OutOfBounds/KickOutPlayers that a player's
        // body triggers is treated as out of bounds. Vanilla OutOfBounds/KickOutPlayers zones keep
        // their original behavior.
        static bool MapZoneTryZoneStartPrefix(MapZone __instance, Collider other)
        {
            // Returning true from a Harmony prefix lets the original method run, and false skips
            // it.
            if (!Active || !InterceptMapZones.Value || !other) return true;
            string zoneType = __instance.zoneType.ToString();
            // Zone types are compared by enum name, so any other value counts as a kill zone.
            if (zoneType == "OutOfBounds" || zoneType == "KickOutPlayers") return true;
            var body = other.GetComponent<CharacterBody>();
            // Only colliders that carry a player's CharacterBody are handled, so enemies and
            // objects get the normal zone behavior.
            if (!IsPlayer(body)) return true;
            LogDeath("MapZone", body, $"zoneType={zoneType} zone='{__instance.name}'");
            // Unlike the other prefixes, this one does not check IsFallingIntoPit, so any
            // qualifying zone touch is rescued.
            return !Rescue(body, "MapZone");
        }

        static bool SuicidePrefix(HealthComponent __instance)
        {
            if (!Active || !InterceptSuicide.Value) return true;
            var body = __instance.body;
            if (!IsPlayer(body)) return true;
            LogDeath("Suicide", body, "");
            // The death is logged before the fall check, so deaths that are not pit falls also
            // appear in the debug log.
            if (!IsFallingIntoPit(body)) return true;
            return !Rescue(body, "Suicide");
        }

        // Environmental damage has no attacker body; enemy hits do. Only lethal damage
        // on a falling player is held back.
        static bool TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            // Non-lethal hits leave this prefix early, so logging covers only potentially killing
            // blows.
            if (!Active || !InterceptEnvironmentDamage.Value || damageInfo == null) return true;
            var body = __instance.body;
            if (!IsPlayer(body) || !__instance.alive) return true;
            // Compares raw damageInfo.damage with combinedHealth. For example, with 80 health and
            // 20 shield (100 combined), a hit of exactly 100 counts as lethal.
            if (damageInfo.damage < __instance.combinedHealth) return true;
            var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            LogDeath("TakeDamage", body, $"damage={damageInfo.damage} type={damageInfo.damageType} attacker='{(damageInfo.attacker ? damageInfo.attacker.name : "none")}' " +
                                          $"inflictor='{(damageInfo.inflictor ? damageInfo.inflictor.name : "none")}'");
            // A hit with an attacker body is logged and then allowed, so kills by enemies are
            // never cancelled.
            if (attackerBody) return true;
            if (!IsFallingIntoPit(body)) return true;
            return !Rescue(body, "TakeDamage");
        }

        static bool TrueKillPrefix(CharacterMaster __instance)
        {
            if (!Active || !InterceptTrueKill.Value) return true;
            // Uses the master's current body, and a missing body fails IsPlayer.
            var body = __instance.GetBody();
            if (!IsPlayer(body)) return true;
            LogDeath("TrueKill", body, "");
            if (!IsFallingIntoPit(body)) return true;
            return !Rescue(body, "TrueKill");
        }
    }
}
