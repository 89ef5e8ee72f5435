/*
 * Sets up a Mirror network manager that serves over WebSockets and gives each joining player a
 * ball and a dog. In Awake, when no transport is assigned, it adds or reuses a SimpleWebTransport
 * and copies the inspector settings into it. It then fills in missing dog and ball prefabs from
 * Resources and adds them to spawnPrefabs, runs the base Awake, and starts a server at once on a
 * headless build. When a player is added, the server places the player on a random grass cell,
 * then a coroutine spawns a ball owned by that player's connection and, shortly after, a
 * server-controlled dog on grass next to the player. On disconnect, the player's ball is destroyed
 * before the base handling runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using Mirror.SimpleWeb;

public class DogGameNetworkManager : NetworkManager
{
    [Header("Dog Game Settings")]
    public GameObject dogPrefab;
    public GameObject ballPrefab;

    [Header("Auto-register Prefabs")]
    public bool autoRegisterPrefabs = true;

    [Header("SimpleWebTransport Settings")]
    public ushort webPort = 7778;
    public int maxMessageSize = 16384;
    public bool enableNoDelay = true;
    public bool enableSsl = false; // Set to true if using SSL/TLS

    public override void Awake()
    {
        // Configure SimpleWebTransport BEFORE base.Awake() to prevent transport validation errors
        if (transport == null)
        {
            // This whole block runs only when no transport is assigned. A transport set in the
            // inspector keeps its own settings, and webPort, maxMessageSize, enableNoDelay and
            // enableSsl are then ignored. An existing SimpleWebTransport on this GameObject is
            // reused, so its inspector values are overwritten here.
            var webTransport = gameObject.GetComponent<SimpleWebTransport>();
            if (webTransport == null)
            {
                webTransport = gameObject.AddComponent<SimpleWebTransport>();
            }

            // Configure SimpleWebTransport settings
            webTransport.port = webPort;
            webTransport.maxMessageSize = maxMessageSize;
            webTransport.noDelay = enableNoDelay;

            // Only enable SSL if explicitly configured
            if (enableSsl)
            {
                webTransport.sslEnabled = true;
                Debug.Log("DogGameNetworkManager: SSL enabled for SimpleWebTransport");
            }
            else
            {
                webTransport.sslEnabled = false;
                Debug.Log("DogGameNetworkManager: SSL disabled for SimpleWebTransport");
            }

            // Assigning the field before base.Awake runs means the base setup finds a transport
            // already in place.
            this.transport = webTransport;
            Debug.Log($"DogGameNetworkManager: Configured SimpleWebTransport - Port: {webPort}, SSL: {enableSsl}, MaxMessageSize: {maxMessageSize}");
        }

        // Try to auto-register prefabs if not assigned
        if (autoRegisterPrefabs)
        {
            // Registration happens before base.Awake and before the headless StartServer below, so
            // the dog and ball are already in spawnPrefabs when a server or client first starts.
            RegisterPrefabs();
        }

        // Call base.Awake() after transport configuration
        base.Awake();

        // Also check for headless mode as a fallback
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            Debug.Log("Headless server detected - starting server automatically");
            // A Null graphics device means no rendering, as on a batch-mode or dedicated server
            // build, so there is nothing to press to start the server.
            StartServer();
        }
    }

    /// <summary>
    /// Each missing prefab is tried at Resources/Prefabs/&lt;name&gt;, then at
    /// Resources/&lt;name&gt;. Both prefabs are checked for their NetworkIdentity and script before
    /// either is registered. Any failed check returns at once, so neither is added: a dog without
    /// DogAI also stops the ball from being registered.
    /// </summary>
    private void RegisterPrefabs()
    {
        Debug.Log("DogGameNetworkManager: Starting prefab registration...");

        // If not assigned in inspector, try to load from Resources
        if (dogPrefab == null)
        {
            Debug.Log("DogGameNetworkManager: Attempting to load dog prefab from Resources/Prefabs/Dog");
            dogPrefab = Resources.Load<GameObject>("Prefabs/Dog");
            if (dogPrefab == null)
            {
                Debug.Log("DogGameNetworkManager: Prefabs/Dog not found, trying Resources/Dog");
                dogPrefab = Resources.Load<GameObject>("Dog");
            }

            if (dogPrefab != null)
            {
                Debug.Log($"DogGameNetworkManager: Successfully loaded dog prefab: {dogPrefab.name}");
            }
            else
            {
                Debug.LogError("DogGameNetworkManager: Failed to load dog prefab from Resources!");
            }
        }

        // Unlike the dog, a failed ball load logs nothing here; it is reported only by the
        // not-found error further down.
        if (ballPrefab == null)
        {
            // Try to load from Resources folder
            ballPrefab = Resources.Load<GameObject>("Prefabs/Ball");
            if (ballPrefab == null)
            {
                ballPrefab = Resources.Load<GameObject>("Ball");
            }
        }

        // Validate prefabs have required components
        if (dogPrefab != null)
        {
            var dogNetIdCheck = dogPrefab.GetComponent<NetworkIdentity>();
            var dogAICheck = dogPrefab.GetComponent<DogAI>();
            if (dogNetIdCheck == null)
            {
                Debug.LogError("Dog prefab is missing NetworkIdentity component!");
                return;
            }
            if (dogAICheck == null)
            {
                Debug.LogError("Dog prefab is missing DogAI component!");
                return;
            }
        }

        if (ballPrefab != null)
        {
            var ballNetIdCheck = ballPrefab.GetComponent<NetworkIdentity>();
            var ballControllerCheck = ballPrefab.GetComponent<BallController>();
            if (ballNetIdCheck == null)
            {
                Debug.LogError("Ball prefab is missing NetworkIdentity component!");
                return;
            }
            if (ballControllerCheck == null)
            {
                Debug.LogError("Ball prefab is missing BallController component!");
                return;
            }
        }

        // Register prefabs
        if (dogPrefab != null)
        {
            // The scan compares the prefab reference, so a prefab already listed in the inspector
            // is not added a second time.
            bool dogAlreadyRegistered = false;
            foreach (var prefab in spawnPrefabs)
            {
                if (prefab == dogPrefab)
                {
                    dogAlreadyRegistered = true;
                    break;
                }
            }
            if (!dogAlreadyRegistered)
            {
                spawnPrefabs.Add(dogPrefab);
                Debug.Log($"Auto-registered Dog prefab: {dogPrefab.name}");
            }
            else
            {
                Debug.Log($"Dog prefab already registered: {dogPrefab.name}");
            }
        }
        else
        {
            Debug.LogError("Dog prefab not found! Make sure it's assigned or in Resources folder");
        }

        if (ballPrefab != null)
        {
            bool ballAlreadyRegistered = false;
            foreach (var prefab in spawnPrefabs)
            {
                if (prefab == ballPrefab)
                {
                    ballAlreadyRegistered = true;
                    break;
                }
            }
            if (!ballAlreadyRegistered)
            {
                spawnPrefabs.Add(ballPrefab);
                Debug.Log($"Auto-registered Ball prefab: {ballPrefab.name}");
            }
            else
            {
                Debug.Log($"Ball prefab already registered: {ballPrefab.name}");
            }
        }
        else
        {
            Debug.LogError("Ball prefab not found! Make sure it's assigned or in Resources folder");
        }

        Debug.Log($"DogGameNetworkManager: Prefab registration complete. Total registered prefabs: {spawnPrefabs.Count}");
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        Debug.Log("Dog Game Server Started");
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        Debug.Log("Dog Game Client Started");
    }

    /// <summary>
    /// The base implementation is not called. The player object is built here at a grass position,
    /// and the ball and dog come later from the coroutine.
    /// </summary>
    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        // Find a safe spawn position on a grass tile
        Vector3 spawnPosition = FindSafeSpawnPosition();

        // Create player object
        GameObject player = Instantiate(playerPrefab, spawnPosition, Quaternion.identity);

        PlayerMove playerMove = player.GetComponent<PlayerMove>();
        if (playerMove != null)
        {
            // The connection id is set before AddPlayerForConnection, so the value is already on
            // the object when it is spawned.
            playerMove.playerId = (uint)conn.connectionId;
        }

        // Add player to game
        NetworkServer.AddPlayerForConnection(conn, player);

        Debug.Log($"Player {conn.connectionId} spawned at {spawnPosition}");

        // Spawn ball and dog objects after player is added
        Debug.Log($"DogGameNetworkManager: About to start SpawnPlayerObjectsOnServer coroutine for player {conn.connectionId}");
        // The coroutine runs on this manager, not on the player, and continues over the following
        // frames after this method returns.
        StartCoroutine(SpawnPlayerObjectsOnServer(player, conn));
    }

    /// <summary>
    /// Looks up a GameObject named Terrain, then Ground, then Map, and needs a Tilemap on it and a
    /// grass AnimatedTile in Resources. It tries up to 100 random cells. The integer Random.Range
    /// excludes its maximum, so x and y fall in -50..49, the same span the map generator fills with
    /// its default 100 by 100 size. A hit returns the cell's corner plus 0.5 on x and y. For
    /// example, cell (3,-7) on a unit grid at the origin gives (3.5,-6.5,0).
    /// </summary>
    private Vector3 FindSafeSpawnPosition()
    {
        // Find the main tilemap
        GameObject tilemapObj = GameObject.Find("Terrain");
        if (tilemapObj == null)
        {
            tilemapObj = GameObject.Find("Ground");
            if (tilemapObj == null)
            {
                tilemapObj = GameObject.Find("Map");
            }
        }

        if (tilemapObj != null)
        {
            UnityEngine.Tilemaps.Tilemap tilemap = tilemapObj.GetComponent<UnityEngine.Tilemaps.Tilemap>();
            if (tilemap != null)
            {
                // Get grass tile reference
                UnityEngine.Tilemaps.AnimatedTile grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("GrassTile");
                if (grassTile == null)
                {
                    grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("Grass");
                }

                if (grassTile != null)
                {
                    // Search for a suitable grass spawn position
                    int maxAttempts = 100;
                    for (int i = 0; i < maxAttempts; i++)
                    {
                        // Generate a random grid cell
                        int worldX = UnityEngine.Random.Range(-50, 50);
                        int worldY = UnityEngine.Random.Range(-50, 50);

                        UnityEngine.Vector3Int cellPosition = new UnityEngine.Vector3Int(worldX, worldY, 0);

                        // Check if there's a tile at this position
                        UnityEngine.Tilemaps.TileBase tile = tilemap.GetTile(cellPosition);

                        // This is a reference comparison. It matches only when the cell holds the
                        // same asset that Resources returned.
                        if (tile == grassTile)
                        {
                            // Found a valid spawn position! Convert cell back to world position
                            UnityEngine.Vector3 spawnPos = tilemap.CellToWorld(cellPosition);

                            // Add a small offset to center the player in the tile
                            return spawnPos + new UnityEngine.Vector3(0.5f, 0.5f, 0f);
                        }
                    }
                }
            }
        }

        // This point is reached after 100 misses, or when the tilemap or grass asset is not found.
        // The origin is used without checking what tile lies there.
        Debug.LogWarning("Could not find safe spawn position on grass tile, spawning at origin");
        return Vector3.zero;
    }

    /// <summary>
    /// The ball is destroyed while conn.identity still refers to the player.
    /// base.OnServerDisconnect then removes the player object.
    /// </summary>
    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // Clean up player's objects when they disconnect
        if (conn.identity != null)
        {
            PlayerMove playerMove = conn.identity.GetComponent<PlayerMove>();
            if (playerMove != null)
            {
                if (playerMove.GetMyBall() != null)
                {
                    NetworkServer.Destroy(playerMove.GetMyBall());
                }
                // Dog will be destroyed when player is destroyed
            }
        }

        base.OnServerDisconnect(conn);
    }

    // Method to check if prefabs are properly registered
    public bool ArePrefabsRegistered()
    {
        // This is true only when both prefabs are non-null and both are in spawnPrefabs.
        bool ballRegistered = ballPrefab != null && spawnPrefabs.Contains(ballPrefab);
        bool dogRegistered = dogPrefab != null && spawnPrefabs.Contains(dogPrefab);

        Debug.Log($"DogGameNetworkManager: Prefab registration status - Ball: {ballRegistered}, Dog: {dogRegistered}");
        return ballRegistered && dogRegistered;
    }

    // Method to get the ball prefab for runtime instantiation
    public GameObject GetBallPrefab()
    {
        return ballPrefab;
    }

    // Method to get the dog prefab for runtime instantiation
    public GameObject GetDogPrefab()
    {
        return dogPrefab;
    }

    /// <summary>
    /// The order on the server is: wait one second, spawn the ball, wait one frame, hand the ball
    /// to the player, wait 0.2 seconds, then spawn the dog. The ball step is skipped when
    /// ballPrefab is null, and the coroutine stops at once if the player has no PlayerMove.
    /// </summary>
    private IEnumerator SpawnPlayerObjectsOnServer(GameObject player, NetworkConnectionToClient conn)
    {
        Debug.Log($"DogGameNetworkManager: Starting server-side spawn for player {conn.connectionId}");
        Debug.Log($"DogGameNetworkManager: Coroutine started successfully");

        // Wait for player to be fully initialized
        Debug.Log($"DogGameNetworkManager: Waiting 1 second for player initialization...");
        yield return new WaitForSeconds(1f);

        Debug.Log($"DogGameNetworkManager: Wait completed, checking player components");

        PlayerMove playerMove = player.GetComponent<PlayerMove>();
        if (playerMove == null)
        {
            Debug.LogError("DogGameNetworkManager: Player missing PlayerMove component!");
            yield break;
        }

        Debug.Log($"DogGameNetworkManager: PlayerMove component found: {playerMove.name}");

        // Spawn ball
        if (ballPrefab != null)
        {
            Debug.Log($"DogGameNetworkManager: Spawning ball for player {conn.connectionId}");

            // The ball starts at the player's position, because it is picked up by the player
            // right after spawning.
            GameObject ball = Instantiate(ballPrefab,
                player.transform.position,
                Quaternion.identity);

            BallController ballController = ball.GetComponent<BallController>();
            if (ballController != null)
            {
                // Set ball ownership before spawning
                ballController.SetOwner(playerMove.netId);
                // Passing conn makes the player's connection the owner of the ball. SetOwner runs
                // before Spawn, so the owner netId is already set when the ball is spawned.
                NetworkServer.Spawn(ball, conn);

                // Wait for ball to be fully networked
                yield return null;

                // These steps run one frame after the spawn. They attach the ball to the player,
                // record it as the player's ball for the disconnect cleanup, and clear the thrown
                // flag.
                ballController.PickUp(player.transform);
                playerMove.SetMyBall(ball);
                playerMove.SetHasThrown(false);

                Debug.Log($"DogGameNetworkManager: Ball spawned and assigned to player {conn.connectionId}");
            }
            else
            {
                Debug.LogError("DogGameNetworkManager: Ball prefab missing BallController!");
                // The ball was never spawned on the network, so only the local instance is
                // destroyed.
                DestroyImmediate(ball);
            }
        }

        // Wait before spawning dog
        Debug.Log($"DogGameNetworkManager: Waiting 0.2 seconds before dog spawn...");
        yield return new WaitForSeconds(0.2f);

        Debug.Log($"DogGameNetworkManager: Wait completed, starting dog spawn process");

        // Spawn dog
        Debug.Log($"DogGameNetworkManager: Checking dog prefab - dogPrefab: {(dogPrefab != null ? dogPrefab.name : "null")}");

        if (dogPrefab != null)
        {
            Debug.Log($"DogGameNetworkManager: Spawning dog for player {conn.connectionId}");

            // Calculate spawn position using grid-based approach
            Vector3 dogSpawnPos = FindSafeDogSpawnPosition(player.transform.position);
            Debug.Log($"DogGameNetworkManager: Dog spawn position: {dogSpawnPos}");

            // C# does not allow yield inside a try block that has a catch, so this block finishes
            // within a single frame. Any exception is only logged, and the coroutine then ends.
            try
            {
                GameObject dog = Instantiate(dogPrefab, dogSpawnPos, Quaternion.identity);
                Debug.Log($"DogGameNetworkManager: Dog instantiated: {dog.name}");

                DogAI dogAI = dog.GetComponent<DogAI>();
                Debug.Log($"DogGameNetworkManager: DogAI component: {(dogAI != null ? "found" : "missing")}");

                if (dogAI != null)
                {
                    Debug.Log($"DogGameNetworkManager: Setting dog owner to {playerMove.netId}");
                    dogAI.SetOwner(playerMove.netId);

                    // Spawn without authority to allow server control
                    Debug.Log($"DogGameNetworkManager: Attempting NetworkServer.Spawn for dog with SERVER authority");
                    // With no owner connection, the server keeps authority, so the dog is driven
                    // from the server and not by the player's client.
                    NetworkServer.Spawn(dog);
                    Debug.Log($"DogGameNetworkManager: NetworkServer.Spawn completed");

                    // Check if the NetworkTransformUnreliable is working
                    var netTransform = dog.GetComponent<Mirror.NetworkTransformUnreliable>();
                    var dogNetId = dog.GetComponent<NetworkIdentity>();
                    if (netTransform != null && dogNetId != null)
                    {
                        Debug.Log($"DogGameNetworkManager: NetworkTransformUnreliable found - NetworkIdentity isOwned: {dogNetId.isOwned}, isServer: {dogNetId.isServer}, isClient: {dogNetId.isClient}");
                    }
                    else
                    {
                        Debug.LogWarning($"DogGameNetworkManager: Missing components - NetworkTransformUnreliable: {netTransform != null}, NetworkIdentity: {dogNetId != null}");
                    }

                    // The dog is stored on the player; the disconnect handler destroys only the
                    // ball explicitly.
                    playerMove.SetMyDogGameObject(dog);

                    Debug.Log($"DogGameNetworkManager: Dog spawned and assigned to player {conn.connectionId}");
                }
                else
                {
                    Debug.LogError("DogGameNetworkManager: Dog prefab missing DogAI!");
                    DestroyImmediate(dog);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"DogGameNetworkManager: Error spawning dog: {e.Message}");
                Debug.LogError($"DogGameNetworkManager: Stack trace: {e.StackTrace}");
            }
        }
        else
        {
            Debug.LogError("DogGameNetworkManager: dogPrefab is null - cannot spawn dog!");
        }
    }

    /// <summary>
    /// Looks up a GameObject named Tilemap, then Ground, then Map, and scans the 5 by 5 cells
    /// around the player's cell, skipping that cell. x is the outer loop and y the inner one, so
    /// the first grass found in column order from the lower-left corner wins, not the closest one.
    /// For example, with the player in cell (10,4), cell (8,2) is checked first and becomes
    /// (8.5,2.5) on a unit grid at the origin. If nothing matches, the dog goes 1.5 units to the
    /// right of the player, whatever tile is there.
    /// </summary>
    private Vector3 FindSafeDogSpawnPosition(Vector3 playerPos)
    {
        // Find the main tilemap
        GameObject tilemapObj = GameObject.Find("Tilemap");
        if (tilemapObj == null)
        {
            tilemapObj = GameObject.Find("Ground");
            if (tilemapObj == null)
            {
                tilemapObj = GameObject.Find("Map");
            }
        }

        if (tilemapObj != null)
        {
            UnityEngine.Tilemaps.Tilemap tilemap = tilemapObj.GetComponent<UnityEngine.Tilemaps.Tilemap>();
            if (tilemap != null)
            {
                // Get grass tile reference
                UnityEngine.Tilemaps.AnimatedTile grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("GrassTile");
                if (grassTile == null)
                {
                    grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("Grass");
                }

                if (grassTile != null)
                {
                    // Convert player world position to grid cell
                    UnityEngine.Vector3Int playerCell = tilemap.WorldToCell(playerPos);

                    // Search the 5x5 grid around the player position for grass tiles
                    for (int x = -2; x <= 2; x++)
                    {
                        for (int y = -2; y <= 2; y++)
                        {
                            // Skip the player's own cell
                            if (x == 0 && y == 0)
                                continue;

                            UnityEngine.Vector3Int checkPos = playerCell + new UnityEngine.Vector3Int(x, y, 0);

                            // Check if there's a grass tile at this position
                            UnityEngine.Tilemaps.TileBase tile = tilemap.GetTile(checkPos);
                            if (tile == grassTile)
                            {
                                // Found a grass position! Convert cell back to world position
                                UnityEngine.Vector3 spawnPos = tilemap.CellToWorld(checkPos);

                                // Add a small offset to center the dog in the tile
                                return spawnPos + new UnityEngine.Vector3(0.5f, 0.5f, 0f);
                            }
                        }
                    }
                }
            }
        }

        // Fallback: spawn 1.5 units away with normal offset if no grass found
        return playerPos + Vector3.right * 1.5f;
    }
}
