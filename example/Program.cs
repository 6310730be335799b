// Does the host's part: loads the plugin the way the BepInEx mod loader does, inside the stand-in game.
using SuicideBomberMod;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Plugin>();
