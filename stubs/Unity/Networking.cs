// Stand-in for Unity's networking (UnityEngine.Networking): the example and tests are the host, so server and client are always active and every object is local.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active => true;

        public static void Spawn(GameObject obj)
        {
            obj.GetComponent<NetworkIdentity>()?.Assign();
        }

        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public static class NetworkClient
    {
        public static bool active => true;
    }

    public sealed class NetworkIdentity : Behaviour
    {
        private static uint lastId;
        public uint netId { get; private set; }
        public bool localPlayerAuthority;
        // Stand-in: the host marks the local player's objects.
        public bool isLocalPlayer { get; set; }
        public bool isServer => true;
        public bool isClient => true;
        public bool hasAuthority => true;

        internal void Assign()
        {
            if (netId == 0)
            {
                netId = ++lastId;
            }
        }

        private void Awake() => Assign();

        protected internal override void OnCloned() => netId = 0;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();
        public bool isServer => true;
        public bool isClient => true;
        public bool hasAuthority => true;
        public bool isLocalPlayer => networkIdentity && networkIdentity.isLocalPlayer;
        public uint netId => networkIdentity ? networkIdentity.netId : 0;
    }
}
