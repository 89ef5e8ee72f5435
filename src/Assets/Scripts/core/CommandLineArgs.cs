/*
 * Configures Mirror's NetworkManager singleton from the process's command-line arguments, setting
 * a client address and KCP port while scanning and collecting the requested start calls into a
 * delegate run after the scan.
 */
using UnityEngine;
using Mirror;

public class CommandLineArgs : MonoBehaviour
{
    void Start()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        System.Action start = null; // networking starts once every argument, the port too, is read
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-server")
            {
                Debug.Log("Starting as dedicated server from command line");
                // Repeated or combined mode flags each add a start call; all of them run in
                // argument order.
                start += NetworkManager.singleton.StartServer;
            }
            else if (args[i] == "-host")
            {
                Debug.Log("Starting as host from command line");
                start += NetworkManager.singleton.StartHost;
            }
            else if (args[i] == "-client")
            {
                Debug.Log("Starting as client from command line");
                // Next arg might be the server address
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    // The address is taken only if a following argument exists and lacks a leading
                    // dash, so "-client -port 7777" keeps the configured address.
                    string address = args[i + 1];
                    NetworkManager.singleton.networkAddress = address;
                    Debug.Log($"Connecting to {address}");
                }
                start += NetworkManager.singleton.StartClient;
            }
            else if (args[i] == "-port" && i + 1 < args.Length)
            {
                // Parse port for transport
                ushort port;
                // Non-numeric or out-of-range values such as 70000 fail the parse and leave the
                // port unchanged.
                if (ushort.TryParse(args[i + 1], out port))
                {
                    NetworkManager.singleton.GetComponent<kcp2k.KcpTransport>().port = port;
                    Debug.Log($"Set port to {port}");
                }
            }
            else if (args[i] == "-batchmode")
            {
                Debug.Log("Running in batch mode");
            }
        }
        // With no mode flag, nothing starts.
        start?.Invoke();
    }
}
