// Stand-in for UnityEngine's networking layer as a single-player host; not Unity.
using System;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // This process is always the server.
        public static bool active => true;

        public static void Destroy(GameObject obj) => UnityEngine.Object.Destroy(obj);
    }

    public class NetworkBehaviour : MonoBehaviour { }

    public sealed class NetworkIdentity : MonoBehaviour { }

    // On a host the command simply runs in place when called.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute { }
}
