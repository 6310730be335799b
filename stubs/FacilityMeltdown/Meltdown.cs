// Stand-in for the FacilityMeltdown add-on, written from the plugin's calls: a meltdown that counts
// down, explodes (killing the local player unless ignored) and starts the ship's take-off. Not the add-on.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace FacilityMeltdown
{
    public class MeltdownConfig
    {
        public bool ShortenMeltdownTimerOnShipLeave { get; set; } = true;
    }

    public static class MeltdownPlugin
    {
        public static MeltdownConfig config { get; } = new MeltdownConfig();
    }
}

namespace FacilityMeltdown.MeltdownSequence.Behaviours
{
    public class MeltdownHandler : MonoBehaviour
    {
        private const float TakeOffSeconds = 2f;

        private static readonly Dictionary<string, string> Dialogue = new Dictionary<string, string>
        {
            ["meltdown.dialogue.shiptakeoff"] = "The reactor has gone. The ship is taking off, get aboard!"
        };

        private bool _exploded;

        public static MeltdownHandler Instance { get; private set; }

        public float meltdownTimer = 120f;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (_exploded) return;
            meltdownTimer -= Time.deltaTime;
            if (meltdownTimer > 0f) return;

            _exploded = true;
            new GameObject("FacilityExplosion").AddComponent<FacilityExplosionHandler>();
            StartCoroutine(ShipTakeOff());
        }

        public DialogueSegment[] GetDialogue(string dialogueKey)
        {
            return Dialogue.TryGetValue(dialogueKey, out string text)
                ? new[] { new DialogueSegment { speakerText = "Meltdown", bodyText = text } }
                : new DialogueSegment[0];
        }

        public IEnumerator ShipTakeOff()
        {
            HUDManager.Instance.ReadDialogue(GetDialogue("meltdown.dialogue.shiptakeoff"));
            yield return new WaitForSeconds(TakeOffSeconds);
            StartOfRound.Instance.ShipLeave();
        }
    }

    public class FacilityExplosionHandler : MonoBehaviour
    {
        private void Start()
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (!ShouldIgnorePlayer(player)) KillPlayer(player);
        }

        private bool ShouldIgnorePlayer(PlayerControllerB player)
        {
            return player.isPlayerDead;
        }

        private void KillPlayer(PlayerControllerB player)
        {
            player.KillPlayer(Vector3.up * 50f, true, CauseOfDeath.Blast);
        }
    }
}
