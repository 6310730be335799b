// Stand-in for Unity's netcode (Unity.Netcode): this process is the host; only the local player's
// object is owned here.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; internal set; }

        public bool IsServer => true;
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }

        public void Spawn() => IsSpawned = true;
    }
}
