/*
 * Registers the mod with BepInEx. In Awake it publishes the singleton and logger, binds every
 * config entry, applies all Harmony patches in this assembly and logs a summary. Patch code reads
 * settings through Plugin.Instance, as the ragdoll Update postfix does with
 * TeammateBodyCreditValue. That order matters: patches become active only after Instance and the
 * entries exist.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SuicideBomberMod
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID below, so the patches applied by PatchAll are owned
        /// by this identifier.
        /// </summary>
        public const string ModGUID = "lethalcompany.suicidebomber";
        public const string ModName = "Suicide Bomber Mod";
        public const string ModVersion = "1.0.0";

        /// <summary>
        /// Written only in Awake and read statically by patch classes to reach the config entries.
        /// </summary>
        public static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        // --- Config Entries ---
        public ConfigEntry<float> SpawnChancePercent { get; private set; }
        public ConfigEntry<int> MaxBombersPerRound { get; private set; }
        public ConfigEntry<float> SpawnHeightAboveShip { get; private set; }
        public ConfigEntry<float> NormalDescentSpeed { get; private set; }
        public ConfigEntry<float> FastDescentSpeed { get; private set; }
        public ConfigEntry<float> HorizontalSteerSpeed { get; private set; }
        public ConfigEntry<Key> FastDescentKey { get; private set; }
        public ConfigEntry<Key> DetonateKey { get; private set; }
        public ConfigEntry<bool> DetonateOnGroundImpact { get; private set; }

        // --- Bomb & Reward Settings ---
        public ConfigEntry<int> TeammateBodyCreditValue { get; private set; }
        public ConfigEntry<float> ExplosionKillRange { get; private set; }
        public ConfigEntry<float> ExplosionDamageRange { get; private set; }
        public ConfigEntry<int> ExplosionNonLethalDamage { get; private set; }
        public ConfigEntry<float> ExplosionPhysicsForce { get; private set; }

        /// <summary>
        /// Constructed with the object before Awake runs, so it is ready when PatchAll is called.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModGUID);

        private void Awake()
        {
            // Set first so that any patched method running after PatchAll already sees a non-null
            // Instance.
            Instance = this;
            Log = Logger;
            
            // Must come before the log line, which reads the Value of three entries, and before
            // PatchAll, whose patches read entries through Instance.
            BindConfiguration();
            
            // Scans the plugin's own assembly for HarmonyPatch classes, which picks up the ragdoll
            // and StartOfRound patch classes.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{ModName} v{ModVersion} loaded! (Spawn chance: {SpawnChancePercent.Value}%, Max bombers: {MaxBombersPerRound.Value}, Body value: {TeammateBodyCreditValue.Value} credits)");
        }

        /// <summary>
        /// Each Bind reads its section and key from the config file and falls back to the given
        /// default when the key is absent.
        /// </summary>
        private void BindConfiguration()
        {
            // 1. Spawn Settings
            SpawnChancePercent = Config.Bind("1. Spawn Settings", "SpawnChancePercent", 5f, 
                new ConfigDescription("Percentage chance (0-100) for each player to spawn as a Suicide Bomber when landing on a moon.", new AcceptableValueRange<float>(0f, 100f)));
            
            // The accepted range starts at 1, so zero bombers per round is out of range.
            MaxBombersPerRound = Config.Bind("1. Spawn Settings", "MaxBombersPerRound", 2, 
                new ConfigDescription("Maximum number of players that can become a Suicide Bomber in a single round.", new AcceptableValueRange<int>(1, 16)));
            
            // No AcceptableValueRange is attached here or on any entry below, so any value of the
            // type is accepted.
            SpawnHeightAboveShip = Config.Bind("1. Spawn Settings", "SpawnHeightAboveShip", 45f, 
                "Height (in meters) above the ship landing area where Suicide Bombers spawn and begin floating down.");

            // 2. Movement & Controls
            NormalDescentSpeed = Config.Bind("2. Movement & Controls", "NormalDescentSpeed", 1.5f, 
                "Gentle downward floating speed (meters/sec) when not holding the fast-descent button.");
            
            // With the defaults, diving at 14 m/s is about 9.3 times the 1.5 m/s float speed.
            FastDescentSpeed = Config.Bind("2. Movement & Controls", "FastDescentSpeed", 14.0f, 
                "Downward dive speed (meters/sec) while holding the fast-descent button (Left Ctrl / Crouch).");
            
            HorizontalSteerSpeed = Config.Bind("2. Movement & Controls", "HorizontalSteerSpeed", 7.5f, 
                "Horizontal air-steering speed (meters/sec) using WASD while floating down.");
            
            FastDescentKey = Config.Bind("2. Movement & Controls", "FastDescentKey", Key.LeftCtrl, 
                "Key to hold (in addition to the in-game Crouch action) to move downwards faster while floating.");
                
            DetonateKey = Config.Bind("2. Movement & Controls", "DetonateKey", Key.B, 
                "Key to press to manually detonate at any time while active as a Suicide Bomber.");
            
            DetonateOnGroundImpact = Config.Bind("2. Movement & Controls", "DetonateOnGroundImpact", true, 
                "If true, the Suicide Bomber automatically explodes upon touching the ground or ship roof.");

            // 3. Explosion & Rewards
            TeammateBodyCreditValue = Config.Bind("3. Explosion & Rewards", "TeammateBodyCreditValue", 200, 
                "Value in credits of a teammate's dead body when killed by a Suicide Bomber.");
            
            // The default kill radius of 7.5 m sits inside the 11 m damage radius, which leaves a
            // 3.5 m non-lethal ring. Nothing here keeps the kill range below the damage range.
            ExplosionKillRange = Config.Bind("3. Explosion & Rewards", "ExplosionKillRange", 7.5f, 
                "Instant kill radius (in meters) of the Suicide Bomber explosion.");
            
            ExplosionDamageRange = Config.Bind("3. Explosion & Rewards", "ExplosionDamageRange", 11f, 
                "Non-lethal damage radius (in meters) of the Suicide Bomber explosion.");
            
            ExplosionNonLethalDamage = Config.Bind("3. Explosion & Rewards", "ExplosionNonLethalDamage", 60, 
                "Damage dealt to players in the outer damage range.");
            
            ExplosionPhysicsForce = Config.Bind("3. Explosion & Rewards", "ExplosionPhysicsForce", 35f, 
                "Physics knockback force applied by the explosion.");
        }
    }
}
