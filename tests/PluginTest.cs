using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using SuicideBomberMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuicideBomberMod.Tests
{
    /// <summary>
    /// Loads the plugin once per test run, as the mod loader does, over a settings file that holds two
    /// saved values and with the FacilityMeltdown add-on's stand-in loaded first; before each test it rebuilds the stand-in ship scene, clears the round state and
    /// puts the settings back to what was loaded. Console output (log and HUD) is captured per test.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected const string ConfigPath = "BepInEx/config/lethalcompany.suicidebomber.cfg";
        protected static string LoadOutput;
        private static readonly Dictionary<object, object> LoadedSettings = LoadPlugin();
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        protected readonly StartOfRound Round;

        protected PluginTest()
        {
            BomberManager.ClearAllPersistedBodies();
            foreach (var setting in LoadedSettings) setting.Key.GetType().GetProperty("Value").SetValue(setting.Key, setting.Value);
            Round = ShipScene.Build();
            Console.SetOut(_output);
        }

        public void Dispose() => Console.SetOut(_console);

        protected string Output => _output.ToString();

        private static Dictionary<object, object> LoadPlugin()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[1. Spawn Settings]\nSpawnChancePercent = 250\nSpawnHeightAboveShip = 30\n");
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            Assembly.Load("FacilityMeltdown");
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Console.SetOut(console);
            LoadOutput = output.ToString();
            return typeof(Plugin).GetProperties()
                .Where(p => p.PropertyType.Name.StartsWith("ConfigEntry"))
                .Select(p => p.GetValue(Plugin.Instance))
                .ToDictionary(e => e, e => e.GetType().GetProperty("Value").GetValue(e));
        }

        /// <summary>Lands with seed 12, which picks the local player alone.</summary>
        protected PlayerControllerB LocalBomber()
        {
            PlayerControllerB bomber = Land(12).Single();
            Assert.Same(Round.localPlayerController, bomber);
            return bomber;
        }

        protected PlayerControllerB Player(string name) => Round.allPlayerScripts.Single(p => p.playerUsername == name);

        protected static void Step(float seconds, float frame = 0.125f)
        {
            for (float t = 0f; t < seconds; t += frame) Engine.Step(frame);
        }

        /// <summary>Lands with the seed and waits for the doors plus 4.5 s; returns the active bombers.</summary>
        protected List<PlayerControllerB> Land(int seed)
        {
            Round.randomMapSeed = seed;
            Round.StartCoroutine(Round.openingDoorsSequence());
            Step(7f);
            return Round.allPlayerScripts.Where(BomberManager.IsActiveBomber).ToList();
        }
    }
}
