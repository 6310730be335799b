/*
 * Loads the plugin under BepInEx. On Awake it publishes its instance and logger statically, binds
 * every tunable setting to the plugin's config file, then applies the Harmony patches found in
 * this assembly plus an extra compatibility patch step. Settings are kept as ConfigEntry
 * properties, so other code goes through Instance and reads .Value where it needs it. Binding has
 * to happen before the load message, which reads three of the entries.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;
using Object = UnityEngine.Object;
using Random = System.Random;
using Unity.Netcode;

namespace SuicideBomberMod
{
    /// <summary>
    /// The attribute takes its identity from the constants below, and the same GUID also names the
    /// Harmony instance.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "lethalcompany.suicidebomber";
        public const string ModName = "Suicide Bomber Mod";
        public const string ModVersion = "1.1.1";

        /// <summary>
        /// Set in Awake and null until then, so static access must wait until the plugin has
        /// loaded.
        /// </summary>
        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Wraps BepInEx's per-plugin Logger so that classes without an instance reference can log.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// The Harmony id equals ModGUID, which groups every patch applied through this instance
        /// under the plugin's identity.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModGUID);

        // General Settings
        public ConfigEntry<float> SpawnChancePercent { get; private set; }

        /// <summary>
        /// The acceptable range limits this to 1 through 16, so a zero in the file cannot turn off
        /// a triggered round.
        /// </summary>
        public ConfigEntry<int> MaxBombersPerRound { get; private set; }

        public ConfigEntry<float> SpawnHeightAboveShip { get; private set; }

        // Gliding Movement
        public ConfigEntry<float> NormalDescentSpeed { get; private set; }

        public ConfigEntry<float> FastDescentSpeed { get; private set; }

        public ConfigEntry<float> HorizontalSteerSpeed { get; private set; }

        // Control Keys
        public ConfigEntry<Key> FastDescentKey { get; private set; }

        /// <summary>
        /// The key is a Unity Input System Key value, stored in the config file by its enum name.
        /// </summary>
        public ConfigEntry<Key> DetonateKey { get; private set; }

        public ConfigEntry<bool> DetonateOnGroundImpact { get; private set; }

        // Rewards
        public ConfigEntry<int> TeammateBodyCreditValue { get; private set; }

        // Explosion
        public ConfigEntry<float> ExplosionKillRange { get; private set; }

        public ConfigEntry<float> ExplosionDamageRange { get; private set; }

        public ConfigEntry<int> ExplosionNonLethalDamage { get; private set; }

        public ConfigEntry<float> ExplosionPhysicsForce { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Binding runs first because the log line at the end of Awake dereferences
            // SpawnChancePercent, MaxBombersPerRound and TeammateBodyCreditValue.
            BindConfiguration();
            // PatchAll scans the whole plugin assembly for Harmony patch classes and applies them
            // through this one instance.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            // Takes the same Harmony instance, so any patches added here share the plugin's id.
            SuicideBomberMod.Patches.FacilityMeltdownCompatibilityPatches.ApplyIfPresent(_harmony);

            Log.LogInfo($"{ModName} v{ModVersion} loaded! (Round spawn chance: {SpawnChancePercent.Value}%, Max bombers: {MaxBombersPerRound.Value}, Body value: {TeammateBodyCreditValue.Value} credits)");
        }

        private void BindConfiguration()
        {
            // AcceptableValueRange clamps out-of-range values, so 150 in the file is read as 100
            // and -5 is read as 0.
            SpawnChancePercent = Config.Bind(
                "1. Spawn Settings",
                "SpawnChancePercent",
                5f,
                new ConfigDescription("Percentage chance (0-100) per round that the Suicide Bomber event triggers and picks 1 up to MaxBombersPerRound players when landing on a moon.", new AcceptableValueRange<float>(0f, 100f))
            );

            MaxBombersPerRound = Config.Bind(
                "1. Spawn Settings",
                "MaxBombersPerRound",
                2,
                new ConfigDescription("Maximum number of players that can be picked as a Suicide Bomber when the round roll triggers.", new AcceptableValueRange<int>(1, 16))
            );

            // Unlike the spawn settings above, this one has no range attached, so any float in the
            // file is accepted as written.
            SpawnHeightAboveShip = Config.Bind(
                "1. Spawn Settings",
                "SpawnHeightAboveShip",
                45f,
                "Height (in meters) above the ship landing area where Suicide Bombers spawn and begin floating down."
            );

            NormalDescentSpeed = Config.Bind(
                "2. Movement & Controls",
                "NormalDescentSpeed",
                1.5f,
                "Gentle downward floating speed (meters/sec) when not holding the fast-descent button."
            );

            FastDescentSpeed = Config.Bind(
                "2. Movement & Controls",
                "FastDescentSpeed",
                14f,
                "Downward dive speed (meters/sec) while holding the fast-descent button (Left Ctrl / Crouch)."
            );

            HorizontalSteerSpeed = Config.Bind(
                "2. Movement & Controls",
                "HorizontalSteerSpeed",
                7.5f,
                "Horizontal air-steering speed (meters/sec) using WASD while floating down."
            );

            // Bound with a plain description and no range, so any Key value from the file is
            // accepted.
            FastDescentKey = Config.Bind(
                "2. Movement & Controls",
                "FastDescentKey",
                Key.LeftCtrl,
                "Key to hold (in addition to the in-game Crouch action) to move downwards faster while floating."
            );

            DetonateKey = Config.Bind(
                "2. Movement & Controls",
                "DetonateKey",
                Key.B,
                "Key to press to manually detonate at any time while active as a Suicide Bomber."
            );

            DetonateOnGroundImpact = Config.Bind(
                "2. Movement & Controls",
                "DetonateOnGroundImpact",
                true,
                "If true, the Suicide Bomber automatically explodes upon touching the ground or ship roof."
            );

            // No range is attached, so zero or negative credit values from the file are accepted
            // unchanged.
            TeammateBodyCreditValue = Config.Bind(
                "3. Explosion & Rewards",
                "TeammateBodyCreditValue",
                200,
                "Value in credits of a teammate's dead body when killed by a Suicide Bomber (persisted in the ship across rounds until sold at the Company moon)."
            );

            // The kill radius defaults to 7.5, inside the 11 damage radius, but nothing here
            // forces the kill radius to stay the smaller of the two.
            ExplosionKillRange = Config.Bind(
                "3. Explosion & Rewards",
                "ExplosionKillRange",
                7.5f,
                "Instant kill radius (in meters) of the Suicide Bomber explosion."
            );

            ExplosionDamageRange = Config.Bind(
                "3. Explosion & Rewards",
                "ExplosionDamageRange",
                11f,
                "Non-lethal damage radius (in meters) of the Suicide Bomber explosion."
            );

            // Plain int with no bounds.
            ExplosionNonLethalDamage = Config.Bind(
                "3. Explosion & Rewards",
                "ExplosionNonLethalDamage",
                60,
                "Damage dealt to players in the outer damage range."
            );

            ExplosionPhysicsForce = Config.Bind(
                "3. Explosion & Rewards",
                "ExplosionPhysicsForce",
                35f,
                "Physics knockback force applied by the explosion."
            );
        }
    }
}
