/*
 * Checks what loading the plugin does. Loading writes the settings file with each setting's
 * default under its own section. Values saved before loading are read back, and out-of-range ones
 * are clamped. The load message reports the resulting values, and Harmony patches owned by the
 * plugin sit on the round's door-opening sequence and on the player's Update.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using GameNetcodeStuff;
using Xunit;

namespace SuicideBomberMod.Tests
{
    public class LoadTests : PluginTest
    {
        [Fact]
        public void Load_BindsTheSettingsFileReadsSavedValuesAndAppliesThePatches()
        {
            string file = File.ReadAllText(ConfigPath);
            var defaults = new[]
            {
                ("1. Spawn Settings", "SpawnChancePercent", "5"), ("1. Spawn Settings", "MaxBombersPerRound", "2"),
                ("1. Spawn Settings", "SpawnHeightAboveShip", "45"), ("2. Movement & Controls", "NormalDescentSpeed", "1.5"),
                ("2. Movement & Controls", "FastDescentSpeed", "14"), ("2. Movement & Controls", "HorizontalSteerSpeed", "7.5"),
                ("2. Movement & Controls", "FastDescentKey", "LeftCtrl"), ("2. Movement & Controls", "DetonateKey", "B"),
                ("2. Movement & Controls", "DetonateOnGroundImpact", "True"), ("3. Explosion & Rewards", "TeammateBodyCreditValue", "200"),
                ("3. Explosion & Rewards", "ExplosionKillRange", "7.5"), ("3. Explosion & Rewards", "ExplosionDamageRange", "11"),
                ("3. Explosion & Rewards", "ExplosionNonLethalDamage", "60"), ("3. Explosion & Rewards", "ExplosionPhysicsForce", "35"),
            };
            // Multiline makes ^ match at every line start, so exactly 14 default lines means the
            // file holds only the 14 settings listed above.
            Assert.Equal(14, Regex.Matches(file, "^# Default value: ", RegexOptions.Multiline).Count);
            foreach (var (section, key, value) in defaults)
            {
                // The match starts at the section header and then allows only characters other
                // than "[", so it cannot run into the next section. The default line must come
                // next, then an optional range line, then the key, and \r?\n accepts either line
                // ending.
                Assert.Matches($@"\[{Regex.Escape(section)}\][^\[]*# Default value: {value}\r?\n(# Acceptable value range: .*\r?\n)?{key} = ", file);
            }

            // Saved before loading: SpawnHeightAboveShip = 30 is used, SpawnChancePercent = 250 is clamped.
            Assert.Equal(30f, Plugin.Instance.SpawnHeightAboveShip.Value);
            // A saved 250 reads back as 100, the top of the percentage range.
            Assert.Equal(100f, Plugin.Instance.SpawnChancePercent.Value);
            // The message shows 100, not 250, so it is written after clamping.
            Assert.Contains("v1.1.1 loaded! (Round spawn chance: 100%, Max bombers: 2, Body value: 200 credits)", LoadOutput);

            // Only patches whose owners include the plugin's GUID count, so patches made by other
            // mods cannot satisfy the checks below.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGUID)).ToList();
            Assert.Contains(AccessTools.Method(typeof(StartOfRound), "openingDoorsSequence"), patched);
            Assert.Contains(AccessTools.Method(typeof(PlayerControllerB), "Update"), patched);
        }
    }
}
