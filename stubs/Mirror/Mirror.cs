// Stand-in for Mirror networking (namespaces Mirror, Mirror.SimpleWeb, kcp2k): server and client live in
// this one process, with no remote transport, so a client started alone reaches no server. No weaver
// runs: a [SyncVar] is a plain field whose hook is not called, and a [Command] or [ClientRpc] call runs
// at once, as Mirror runs them on a host. Only the members the game's scripts, the example and the tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    public class CommandAttribute : Attribute { }

    public class ClientRpcAttribute : Attribute { }

    public class ServerAttribute : Attribute { }

    public class NetworkConnectionToClient
    {
        public readonly int connectionId;
        public NetworkIdentity identity;

        public NetworkConnectionToClient(int connectionId) { this.connectionId = connectionId; }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isOwned { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint netId => netIdentity.netId;
        public bool isServer => netIdentity.isServer;
        public bool isClient => netIdentity.isClient;
        public bool isOwned => netIdentity.isOwned;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
    }

    public class NetworkTransformUnreliable : NetworkBehaviour { }

    public abstract class Transport : MonoBehaviour { }

    public static class NetworkServer
    {
        static uint lastNetId;
        internal static readonly List<NetworkConnectionToClient> connections = new List<NetworkConnectionToClient>();

        public static bool active { get; internal set; }

        /// <summary>
        /// No check that the server is active: Mirror logs an error and spawns nothing while
        /// NetworkServer.active is false, but this stub still assigns a netId and marks the
        /// identity as the server's.
        /// </summary>
        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            identity.netId = ++lastNetId;
            identity.isServer = true;
            identity.connectionToClient = ownerConnection;
            identity.isOwned = ownerConnection != null && ownerConnection == NetworkClient.connection;
            if (NetworkClient.active)
            {
                identity.isClient = true;
                NetworkClient.spawned[identity.netId] = identity;
            }
        }

        public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            conn.identity = player.GetComponent<NetworkIdentity>();
            conn.identity.isLocalPlayer = conn == NetworkClient.connection;
            Spawn(player, conn);
        }

        public static void Destroy(GameObject obj)
        {
            NetworkClient.spawned.Remove(obj.GetComponent<NetworkIdentity>().netId);
            UnityEngine.Object.Destroy(obj);
        }

        // Server and client stopped, as after a host stops.
        internal static void Reset()
        {
            active = NetworkClient.active = NetworkClient.ready = false;
            NetworkClient.connection = null;
            NetworkClient.spawned.Clear();
            connections.Clear();
            lastNetId = 0;
        }
    }

    public static class NetworkClient
    {
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static bool active { get; internal set; }
        public static bool ready { get; internal set; }
        public static NetworkConnectionToClient connection { get; internal set; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }

        public Transport transport;
        public string networkAddress = "localhost";
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        public GameObject playerPrefab;

        public virtual void Awake()
        {
            if (transport == null)
                Debug.LogError("NetworkManager: no Transport assigned; add one and assign it.");
            // A second manager replaces the singleton here, while Mirror, with its default
            // settings, keeps the first manager, logs a warning and destroys the new duplicate.
            singleton = this;
        }

        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }
            NetworkServer.active = true;
            foreach (var identity in FindObjectsByType<NetworkIdentity>(FindObjectsSortMode.None).Where(i => i.netId == 0))
                NetworkServer.Spawn(identity.gameObject);
            OnStartServer();
        }

        public void StartClient()
        {
            NetworkClient.active = true;
            OnStartClient();
            Debug.LogWarning($"Mirror stand-in: no remote transport; the client reaches no server at {networkAddress}.");
        }

        public void StartHost()
        {
            NetworkClient.active = true;
            StartServer();
            var conn = new NetworkConnectionToClient(0);
            NetworkServer.connections.Add(conn);
            NetworkClient.connection = conn;
            OnStartClient();
            StartCoroutine(AddLocalPlayer(conn));
        }

        // The local client becomes ready a frame after the host starts; then the server adds its player.
        IEnumerator AddLocalPlayer(NetworkConnectionToClient conn)
        {
            yield return null;
            NetworkClient.ready = true;
            OnServerAddPlayer(conn);
        }

        public virtual void OnStartServer() { }

        public virtual void OnStartClient() { }

        /// <summary>
        /// The player always spawns at the origin and keeps the clone's name, while Mirror's
        /// default uses a registered start position when there is one and renames the player with
        /// its connection id.
        /// </summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn) =>
            NetworkServer.AddPlayerForConnection(conn, Instantiate(playerPrefab, Vector3.zero, Quaternion.identity));

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) NetworkServer.Destroy(conn.identity.gameObject);
        }

        // Stops the host when the game closes.
        public virtual void OnApplicationQuit()
        {
            foreach (var conn in NetworkServer.connections.ToList()) OnServerDisconnect(conn);
            NetworkServer.Reset();
        }
    }
}

namespace Mirror.SimpleWeb
{
    public class SimpleWebTransport : Transport
    {
        public ushort port = 7778;
        public int maxMessageSize = 16384;
        public bool noDelay = true;
        public bool sslEnabled;
    }
}

namespace kcp2k
{
    public class KcpTransport : Mirror.Transport
    {
        public ushort port = 7777;
    }
}
