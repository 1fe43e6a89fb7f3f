// Stand-in for Unity's networking (UnityEngine.Networking): the example and tests are the host, so server and client are always active and every object is local.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active => true;
    }

    public sealed class NetworkIdentity : Behaviour
    {
        private static uint lastId;
        public uint netId { get; private set; }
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
    }
}
