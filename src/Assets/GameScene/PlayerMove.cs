/*
 * Runs one networked player with Mirror: the owning client reads input, moves the body only onto
 * grass tiles, and asks the server through commands to spawn, throw and pick up this player's ball
 * and to spawn its dog. Start fills in the tilemap, the grass tile and the prefabs from scene
 * names, the NetworkManager or Resources. The server builds the ball and dog, marks them with this
 * player's netId, spawns them with the owner's connection and stores them in synced fields.
 * Clients read those fields back, both to stop the spawn retries and to drive pickup. Whether the
 * ball is held is judged only by whether its transform parent is this player.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Mirror;

/// <summary>
/// Start takes the Rigidbody2D with GetComponent, and FixedUpdate moves through it without a null
/// check, so the component has to be present.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class PlayerMove : NetworkBehaviour
{
    /// <summary>
    /// World units per second. For example, at a 0.02 s physics step FixedUpdate moves 3 × 0.02 =
    /// 0.06 units per step.
    /// </summary>
    public float moveSpeed = 3f;
    /// <summary>
    /// Passed unchanged to BallController.Throw, together with a random unit direction.
    /// </summary>
    public float throwForce = 8f;

    [Header("Tilemap Settings")]
    public Tilemap terrainTilemap;
    /// <summary>
    /// A null grassTile turns off the grass-only movement rule in FixedUpdate. A null tilemap makes
    /// FixedUpdate keep looking for it and not move.
    /// </summary>
    public AnimatedTile grassTile;

    /// <summary>
    /// Written on the server: set true by a throw and false when the ball is spawned or picked up.
    /// On the owning client it blocks Space throws and automatic pickup while true.
    /// </summary>
    [SyncVar] private bool hasThrown = false;
    [SyncVar] public uint playerId; // Track which player this object belongs to
    // delay for the pickup logic
    private float lastPickupAttempt = -1f;

    private Rigidbody2D rb;
    private Vector2 movement;
    private Animator animator;
    /// <summary>
    /// Each instance looks these up in Start. The commands run on the server's instance, so it is
    /// the server's lookup that decides whether spawning can go ahead.
    /// </summary>
    private GameObject ballPrefab;
    private GameObject dogPrefab;
    
    // Store references to spawned objects for each player
    [SyncVar] private GameObject myBall;
    /// <summary>
    /// Only the server sets this reference. When clients receive a change, OnDogGameObjectChanged
    /// rebuilds myDog to match it.
    /// </summary>
    [SyncVar(hook = nameof(OnDogGameObjectChanged))] private GameObject myDogGameObject; // Store networked GameObject
    /// <summary>
    /// Not synced. CmdSpawnDog, SetMyDogGameObject and the hook each rewrite it together with
    /// myDogGameObject.
    /// </summary>
    private DogAI myDog; // Local reference updated via hook

    void Start()
    {
        rb = GetComponent<Rigidbody2D>();
        animator = GetComponent<Animator>();
        FindTilemap(); // Automatically find the tilemap and grass tile
        FindPrefabs(); // Find prefabs for spawning
        
        // Initialize dog reference for late joiners
        if (myDogGameObject != null)
        {
            // Covers a dog reference that already holds a value by the time Start runs, so
            // GetMyDog works without waiting for a hook call.
            myDog = myDogGameObject.GetComponent<DogAI>();
        }
        
        // Don't spawn ball and dog here - wait for network client to be ready
        if (isLocalPlayer)
        {
            Debug.Log($"PlayerMove: This is the local player, server will handle spawning");
        }
        else
        {
            Debug.Log($"PlayerMove: This is a remote player");
        }
    }

    /// <summary>
    /// Only fields that are still null get filled in, so values set in the Inspector always win.
    /// FixedUpdate calls this again on every physics step while the tilemap is still missing.
    /// </summary>
    void FindTilemap()
    {
        // Try to find the terrain tilemap if not assigned
        if (terrainTilemap == null)
        {
            // Scene objects are tried by name in the order Tilemap, Ground, Map. The first active
            // match is used.
            GameObject tilemapObj = GameObject.Find("Tilemap");
            if (tilemapObj == null)
            {
                // Try other common names
                tilemapObj = GameObject.Find("Ground");
                if (tilemapObj == null)
                {
                    tilemapObj = GameObject.Find("Map");
                }
            }
            
            if (tilemapObj != null)
            {
                // If the object found has no Tilemap component, this stays null and the lookup
                // runs again on the next FixedUpdate.
                terrainTilemap = tilemapObj.GetComponent<Tilemap>();
                Debug.Log($"PlayerMove: Found tilemap '{tilemapObj.name}'");
            }
            else
            {
                Debug.LogWarning("PlayerMove: Could not find terrain tilemap! Assign it in Inspector or make sure it's named 'Tilemap', 'Ground', or 'Map'");
            }
        }
        
        // Try to find grass tile if not assigned
        if (grassTile == null)
        {
            // Try to find by name or load from Resources
            grassTile = Resources.Load<AnimatedTile>("GrassTile");
            if (grassTile == null)
            {
                // Try alternative names
                grassTile = Resources.Load<AnimatedTile>("Grass");
            }
            
            if (grassTile != null)
            {
                Debug.Log($"PlayerMove: Found grass tile '{grassTile.name}'");
            }
            else
            {
                // With no grass tile, FixedUpdate moves to any target position without reading
                // tiles.
                Debug.LogWarning("PlayerMove: Could not find grass tile! Movement will be unrestricted.");
                Debug.LogWarning("To fix: Assign grass tile in Inspector or create asset in Resources folder named 'GrassTile' or 'Grass'");
            }
        }
    }

    /// <summary>
    /// The NetworkManager is tried first. The method returns early only when both prefabs come from
    /// it. Otherwise the Resources lookups below fill only the prefab that is still null and keep
    /// whatever the manager returned.
    /// </summary>
    void FindPrefabs()
    {
        // Try to get prefabs from NetworkManager first (most reliable)
        DogGameNetworkManager networkManager = NetworkManager.singleton as DogGameNetworkManager;
        if (networkManager != null)
        {
            ballPrefab = networkManager.GetBallPrefab();
            dogPrefab = networkManager.GetDogPrefab();
            
            if (ballPrefab != null && dogPrefab != null)
            {
                Debug.Log($"PlayerMove: Got prefabs from NetworkManager - Ball: {ballPrefab.name}, Dog: {dogPrefab.name}");
                return;
            }
        }
        
        // Fallback: try to load from Resources
        if (ballPrefab == null)
        {
            // Each prefab is looked for under Prefabs/ first and then at the root of Resources.
            ballPrefab = Resources.Load<GameObject>("Prefabs/Ball");
            if (ballPrefab == null)
            {
                ballPrefab = Resources.Load<GameObject>("Ball");
            }
        }
        
        if (ballPrefab != null)
        {
            Debug.Log($"PlayerMove: Found ball prefab '{ballPrefab.name}'");
        }
        else
        {
            Debug.LogWarning("PlayerMove: Could not find ball prefab! Make sure it's in Resources folder as 'Prefabs/Ball' or 'Ball'");
        }
        
        if (dogPrefab == null)
        {
            dogPrefab = Resources.Load<GameObject>("Prefabs/Dog");
            if (dogPrefab == null)
            {
                dogPrefab = Resources.Load<GameObject>("Dog");
            }
        }
        
        if (dogPrefab != null)
        {
            Debug.Log($"PlayerMove: Found dog prefab '{dogPrefab.name}'");
        }
        else
        {
            Debug.LogWarning("PlayerMove: Could not find dog prefab! Make sure it's in Resources folder as 'Prefabs/Dog' or 'Dog'");
        }
    }

    /// <summary>
    /// Starts a coroutine so the waits for network readiness can run across frames and do not
    /// block.
    /// </summary>
    void SpawnPlayerObjects()
    {
        Debug.Log($"PlayerMove: SpawnPlayerObjects called for {gameObject.name}");
        StartCoroutine(SpawnPlayerObjectsDelayed());
    }
    
    /// <summary>
    /// Polls every 0.1 s, first until the client is ready or no longer active, then for as long as
    /// isOwned is false. After that it waits another 0.5 s and checks again before it asks for
    /// spawns.
    /// </summary>
    System.Collections.IEnumerator SpawnPlayerObjectsDelayed()
    {
        Debug.Log($"PlayerMove: SpawnPlayerObjectsDelayed started for {gameObject.name}");
        Debug.Log($"PlayerMove: Initial state - NetworkClient.ready: {NetworkClient.ready}, NetworkClient.active: {NetworkClient.active}, isOwned: {isOwned}, NetworkServer.active: {NetworkServer.active}");
        
        // Wait for network to be fully initialized
        while (!NetworkClient.ready && NetworkClient.active)
        {
            Debug.Log("PlayerMove: Waiting for NetworkClient.ready...");
            yield return new WaitForSeconds(0.1f);
        }
        
        // Wait for NetworkIdentity to be properly initialized
        while (!isOwned)
        {
            Debug.Log("PlayerMove: Waiting for isOwned...");
            yield return new WaitForSeconds(0.1f);
        }
        
        // Check if we're in client-only mode (no server running)
        if (NetworkClient.active && !NetworkServer.active)
        {
            // With no local server, the server's state can't be watched from here, so the
            // server-related wait is not used.
            Debug.Log("PlayerMove: Client-only mode detected, skipping server wait");
        }
        else
        {
            // Wait for server to be ready
            while (!NetworkServer.active && NetworkClient.active)
            {
                Debug.Log("PlayerMove: Waiting for NetworkServer.active...");
                yield return new WaitForSeconds(0.1f);
            }
        }
        
        Debug.Log("PlayerMove: Network client is ready, spawning player objects");
        Debug.Log($"PlayerMove: Final state - NetworkClient.ready: {NetworkClient.ready}, NetworkClient.active: {NetworkClient.active}, isOwned: {isOwned}, NetworkServer.active: {NetworkServer.active}");
        
        // Add a longer delay to ensure everything is properly initialized
        yield return new WaitForSeconds(0.5f);
        
        // Double-check that we're still ready after the delay
        if (!isOwned || !NetworkClient.ready)
        {
            // The 0.5 s pause can outlast the connection or the ownership, so both are checked
            // again before any command is sent.
            Debug.LogError("PlayerMove: Lost authority or connection during spawn delay");
            yield break;
        }
        
        // Spawn ball for this player
        DogGameNetworkManager networkManager = NetworkManager.singleton as DogGameNetworkManager;
        // Spawning is attempted only after the manager reports its prefabs as registered. The
        // server commands also check the registration themselves.
        if (networkManager != null && networkManager.ArePrefabsRegistered())
        {
            Debug.Log("PlayerMove: NetworkManager prefabs are registered, starting spawn retry logic");
            
            // Ball spawning with retry logic
            StartCoroutine(SpawnBallWithRetry());
            
            // Dog spawning with retry logic (with a small delay to avoid conflicts)
            yield return new WaitForSeconds(0.2f);
            // The ball and dog coroutines run side by side. The dog's starts 0.2 s after the
            // ball's.
            StartCoroutine(SpawnDogWithRetry());
        }
        else
        {
            Debug.LogError("PlayerMove: NetworkManager prefabs are not registered or NetworkManager not found!");
        }
    }

    /// <summary>
    /// Makes up to 3 attempts. Each one sends CmdSpawnBall, waits 1 s, then checks whether the
    /// synced myBall has arrived, and waits another 0.5 s before the next try. In the worst case
    /// this takes 3 × (1 + 0.5) = 4.5 s.
    /// </summary>
    System.Collections.IEnumerator SpawnBallWithRetry()
    {
        int attempts = 0;
        int maxAttempts = 3;
        
        // The loop also stops as soon as myBall is set, so a ball that was already synced means no
        // command is sent at all.
        while (attempts < maxAttempts && myBall == null)
        {
            attempts++;
            Debug.Log($"PlayerMove: Attempting to spawn ball (attempt {attempts}/{maxAttempts})");
            
            // A missing prefab, a lost ownership or a lost connection ends all retries at once.
            // Only a ball that does not arrive leads to another attempt.
            if (ballPrefab != null && isOwned)
            {
                Debug.Log($"PlayerMove: Calling CmdSpawnBall (attempt {attempts})");
                Debug.Log($"PlayerMove: Client state before command - isClient: {isClient}, isServer: {isServer}, NetworkClient.ready: {NetworkClient.ready}");
                Debug.Log($"PlayerMove: Connection state - connectionToServer: {NetworkClient.connection != null}, connectionToClient: {netIdentity.connectionToClient != null}");
                
                // Send command with additional safety checks
                if (NetworkClient.connection != null && NetworkClient.ready)
                {
                    try
                    {
                        Debug.Log("PlayerMove: About to call CmdSpawnBall...");
                        // On the client this only sends the command message. Any problem on the
                        // server shows up here only as myBall still being null after the wait.
                        CmdSpawnBall();
                        Debug.Log("PlayerMove: CmdSpawnBall call completed (client side)");
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"PlayerMove: Error calling CmdSpawnBall: {e.Message}");
                        yield break; // Exit if command fails
                    }
                }
                else
                {
                    Debug.LogError("PlayerMove: Cannot send command - client not connected or not ready");
                    yield break;
                }
                
                // Success depends on the server having set myBall and that SyncVar having reached
                // this client within the second.
                yield return new WaitForSeconds(1f); // Wait a bit longer to see server logs
                
                if (myBall != null)
                {
                    Debug.Log("PlayerMove: Ball spawned successfully");
                    yield break;
                }
                else
                {
                    Debug.LogWarning($"PlayerMove: Ball spawn attempt {attempts} failed - myBall is still null");
                }
            }
            else
            {
                Debug.LogError($"PlayerMove: Cannot spawn ball - ballPrefab null: {ballPrefab == null}, isOwned: {isOwned}");
                yield break; // Exit early if conditions aren't met
            }
            
            yield return new WaitForSeconds(0.5f);
        }
        
        if (myBall == null)
        {
            Debug.LogError("PlayerMove: Failed to spawn ball after all retry attempts");
        }
    }

    /// <summary>
    /// Works the same way as SpawnBallWithRetry, with CmdSpawnDog and myDogGameObject: 3 tries, 1 s
    /// plus 0.5 s each.
    /// </summary>
    System.Collections.IEnumerator SpawnDogWithRetry()
    {
        int attempts = 0;
        int maxAttempts = 3;
        
        while (attempts < maxAttempts && myDogGameObject == null)
        {
            attempts++;
            Debug.Log($"PlayerMove: Attempting to spawn dog (attempt {attempts}/{maxAttempts})");
            
            if (dogPrefab != null && isOwned)
            {
                Debug.Log($"PlayerMove: Calling CmdSpawnDog (attempt {attempts})");
                Debug.Log($"PlayerMove: Client state before command - isClient: {isClient}, isServer: {isServer}, NetworkClient.ready: {NetworkClient.ready}");
                
                // Send command with additional safety checks
                if (NetworkClient.connection != null && NetworkClient.ready)
                {
                    try
                    {
                        Debug.Log("PlayerMove: About to call CmdSpawnDog...");
                        CmdSpawnDog();
                        Debug.Log("PlayerMove: CmdSpawnDog call completed (client side)");
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"PlayerMove: Error calling CmdSpawnDog: {e.Message}");
                        yield break; // Exit if command fails
                    }
                }
                else
                {
                    Debug.LogError("PlayerMove: Cannot send command - client not connected or not ready");
                    yield break;
                }
                
                yield return new WaitForSeconds(1f); // Wait a bit longer to see server logs
                
                if (myDogGameObject != null)
                {
                    Debug.Log("PlayerMove: Dog spawned successfully");
                    yield break;
                }
                else
                {
                    Debug.LogWarning($"PlayerMove: Dog spawn attempt {attempts} failed - myDogGameObject is still null");
                }
            }
            else
            {
                Debug.LogError($"PlayerMove: Cannot spawn dog - dogPrefab null: {dogPrefab == null}, isOwned: {isOwned}");
                yield break; // Exit early if conditions aren't met
            }
            
            yield return new WaitForSeconds(0.5f);
        }
        
        if (myDogGameObject == null)
        {
            Debug.LogError("PlayerMove: Failed to spawn dog after all retry attempts");
        }
    }

    /// <summary>
    /// Runs on the server. A retry that arrives after a ball exists falls into the warning branch
    /// below and creates nothing more.
    /// </summary>
    [Command]
    private void CmdSpawnBall()
    {
        Debug.Log($"PlayerMove: CmdSpawnBall called on server for {gameObject.name}");
        Debug.Log($"PlayerMove: Server check - isServer: {isServer}, NetworkServer.active: {NetworkServer.active}");
        
        // The ball is created only when there is no ball yet, an owner connection exists and the
        // server's instance has the prefab.
        if (myBall == null && netIdentity.connectionToClient != null && ballPrefab != null)
        {
            // Check if ball prefab is registered with NetworkManager
            bool prefabRegistered = false;
            // Checks registration by reference equality against the manager's spawnPrefabs list. A
            // prefab loaded from Resources that is not the same asset as the registered one fails
            // here.
            foreach (var prefab in NetworkManager.singleton.spawnPrefabs)
            {
                if (prefab == ballPrefab)
                {
                    prefabRegistered = true;
                    break;
                }
            }
            
            if (!prefabRegistered)
            {
                Debug.LogError("PlayerMove: Ball prefab is not registered in NetworkManager!");
                return;
            }
            
            GameObject ball = null;
            try
            {
                // The ball starts at the player's position.
                ball = Instantiate(ballPrefab, transform.position, Quaternion.identity);
                
                // Verify the ball has the required BallController component
                BallController ballController = ball.GetComponent<BallController>();
                if (ballController == null)
                {
                    Debug.LogError("PlayerMove: Ball prefab missing BallController component!");
                    // The instance has not been network-spawned yet, so it exists only on the
                    // server and is removed at once.
                    DestroyImmediate(ball);
                    return;
                }
                
                // Set the BallController's ownerId BEFORE spawning
                ballController.SetOwner(netId);
                
                // Spawn on server with owner connection
                NetworkServer.Spawn(ball, netIdentity.connectionToClient);
                myBall = ball; // Set the synced reference once the ball has a network ID
                // A new ball starts out held by its owner, and hasThrown is cleared so that Space
                // can throw it.
                ballController.PickUp(transform);
                hasThrown = false;
                Debug.Log("PlayerMove: Ball spawned and picked up successfully");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"PlayerMove: Error spawning ball: {e.Message}");
                // Clears a half-built ball so that a later attempt passes the myBall == null guard
                // again.
                if (ball != null)
                {
                    DestroyImmediate(ball);
                    myBall = null;
                }
            }
        }
        else
        {
            Debug.LogWarning($"PlayerMove: CmdSpawnBall failed - myBall already exists: {myBall != null}, connection null: {netIdentity.connectionToClient == null}, ballPrefab null: {ballPrefab == null}");
        }
    }

    /// <summary>
    /// Runs on the server and mirrors CmdSpawnBall, but it does not pick the dog up and it places
    /// the dog with FindSafeDogSpawnPosition.
    /// </summary>
    [Command]
    private void CmdSpawnDog()
    {
        Debug.Log($"PlayerMove: CmdSpawnDog called on server for {gameObject.name}");
        Debug.Log($"PlayerMove: Server check - isServer: {isServer}, NetworkServer.active: {NetworkServer.active}");
        
        // Retries that arrive after the dog exists only log. The guard and the registration check
        // match the ball's.
        if (myDogGameObject == null && netIdentity.connectionToClient != null && dogPrefab != null)
        {
            // Check if dog prefab is registered with NetworkManager
            bool prefabRegistered = false;
            foreach (var prefab in NetworkManager.singleton.spawnPrefabs)
            {
                if (prefab == dogPrefab)
                {
                    prefabRegistered = true;
                    break;
                }
            }
            
            if (!prefabRegistered)
            {
                Debug.LogError("PlayerMove: Dog prefab is not registered in NetworkManager!");
                return;
            }
            
            try
            {
                // Find a good spawn position, preferring grass areas
                Vector3 spawnPosition = FindSafeDogSpawnPosition();
                
                GameObject dogInstance = Instantiate(dogPrefab, spawnPosition, Quaternion.identity);
                
                // Verify the dog has the required DogAI component
                DogAI dogAI = dogInstance.GetComponent<DogAI>();
                if (dogAI == null)
                {
                    Debug.LogError("PlayerMove: Dog prefab missing DogAI component!");
                    DestroyImmediate(dogInstance);
                    return;
                }
                
                // Set the DogAI's ownerId BEFORE spawning
                dogAI.SetOwner(netId);
                
                // Spawn on server with owner connection
                NetworkServer.Spawn(dogInstance, netIdentity.connectionToClient);
                // Sets both fields together so they agree on the server. Writing myDogGameObject
                // also sends the reference to clients.
                myDog = dogAI; // Set local reference on server
                myDogGameObject = dogInstance; // Store networked GameObject
                Debug.Log("PlayerMove: Dog spawned successfully");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"PlayerMove: Error spawning dog: {e.Message}");
                // Resets both fields so that a later attempt can pass the guard again.
                if (myDogGameObject != null)
                {
                    DestroyImmediate(myDogGameObject);
                }
                myDog = null;
                myDogGameObject = null;
            }
        }
        else
        {
            Debug.LogWarning($"PlayerMove: CmdSpawnDog failed - myDogGameObject already exists: {myDogGameObject != null}, connection null: {netIdentity.connectionToClient == null}, dogPrefab null: {dogPrefab == null}");
        }
    }

    /// <summary>
    /// Scans the 24 cells of the 5×5 block around the player's cell, x from -2 to 2 on the outside
    /// and y on the inside, and returns the first grass cell it finds. For example, with the player
    /// in cell (3,4) the first cell checked is (1,2). With no match, or no tilemap or tile set, it
    /// returns a point 1.5 units to the player's right.
    /// </summary>
    Vector3 FindSafeDogSpawnPosition()
    {
        // Try to find a grass tile near the player
        if (terrainTilemap != null && grassTile != null)
        {
            Vector3Int playerCellPos = terrainTilemap.WorldToCell(transform.position);
            
            // Check in a small radius around the player for grass tiles
            for (int x = -2; x <= 2; x++)
            {
                for (int y = -2; y <= 2; y++)
                {
                    // The player's own cell is skipped, so the dog never spawns on top of the
                    // player.
                    if (x == 0 && y == 0) continue; // Skip player position
                    
                    Vector3Int checkPos = playerCellPos + new Vector3Int(x, y, 0);
                    TileBase tile = terrainTilemap.GetTile(checkPos);
                    
                    // Compares against the grassTile asset by reference, so a different tile asset
                    // that looks like grass does not match.
                    if (tile == grassTile)
                    {
                        // CellToWorld gives the cell's corner. Adding 0.5 on x and y reaches the
                        // centre when cells are one unit wide: on a grid at the origin, cell (5,3)
                        // gives (5.5,3.5).
                        Vector3 worldPos = terrainTilemap.CellToWorld(checkPos);
                        // Add center offset for tilemap
                        return worldPos + new Vector3(0.5f, 0.5f, 0);
                    }
                }
            }
        }
        
        // Fallback: spawn slightly offset from player
        return transform.position + Vector3.right * 1.5f;
    }

    /// <summary>
    /// Runs only for the local player. It turns input into the movement vector and sends the throw
    /// and pickup commands. FixedUpdate then applies the movement.
    /// </summary>
    void Update()
    {
        if (!isLocalPlayer) return;

        movement.x = Input.GetAxisRaw("Horizontal");
        movement.y = Input.GetAxisRaw("Vertical");
        // Normalizing keeps diagonal speed equal to straight speed: (1,1) becomes about
        // (0.707,0.707). It also means the animator's Speed is 1 whenever there is input and 0
        // otherwise.
        movement = movement.normalized;

        // Set animator parameter to control blend in Blend Tree
        if (animator != null)
            animator.SetFloat("Speed", movement.sqrMagnitude);

        // Throw ball if player has it
        if (Input.GetKeyDown(KeyCode.Space) && HasBall() && !GetHasThrown())
        {
            // Sent only while the ball is parented to this player and the synced hasThrown is
            // false.
            CmdThrowBall();
        }

        // Pick up ball manually with E key (backup method)
        if (Input.GetKeyDown(KeyCode.E) && myBall != null && !HasBall())
        {
            // This manual path does not check hasThrown, so it can take back a thrown ball that
            // the automatic pickup below ignores.
            Debug.Log("PlayerMove: Manual pickup attempt");
            CmdPickUpBall();
        }

        // Pick up ball automatically if close to player and doesn't have the ball
        if (myBall != null)
        {
            // Automatic pickup needs all of these: the ball is not parented here, it is closer
            // than 0.5 units, hasThrown is false, and at least 0.1 s has passed since the last
            // attempt.
            bool hasBall = HasBall();
            bool parentCheck = myBall.transform.parent != transform;
            float distance = Vector2.Distance(transform.position, myBall.transform.position);
            bool distanceOk = distance < 0.5f;
            bool hasThrown = GetHasThrown();
            // lastPickupAttempt starts at -1, so the first check passes. For example, at Time.time
            // 0 the gap is 1, which is more than 0.1.
            bool cooldownOk = Time.time - lastPickupAttempt > 0.1f; // 100ms cooldown
            
            // Debug logging for pickup conditions
            if (Input.GetKeyDown(KeyCode.P)) // 'P' key to debug pickup conditions
            {
                Debug.Log($"Pickup Debug - HasBall: {hasBall}, ParentCheck: {parentCheck}, Distance: {distance:F2} < 0.5: {distanceOk}, HasThrown: {hasThrown}, Cooldown: {cooldownOk}");
                Debug.Log($"Pickup Debug - Ball parent: {(myBall.transform.parent != null ? myBall.transform.parent.name : "null")}, Player: {transform.name}");
                Debug.Log($"Pickup Debug - Time.time: {Time.time:F2}, lastPickupAttempt: {lastPickupAttempt:F2}, timeSince: {Time.time - lastPickupAttempt:F2}");
            }
            
            // myBall is known to be non-null here, so !hasBall and parentCheck are both true
            // exactly when the ball's parent is not this player.
            if ((!hasBall || parentCheck) && distanceOk && !hasThrown && cooldownOk)
            {
                Debug.Log($"PlayerMove: Attempting to pick up ball");
                // The time is stamped before the command is sent, so that while the player stays
                // in range a command goes out at most about every 0.1 s rather than every frame.
                lastPickupAttempt = Time.time;
                CmdPickUpBall();
            }
        }
        
        // Debug ball distance with 'B' key
        if (myBall != null && Input.GetKeyDown(KeyCode.B))
        {
            float dist = Vector2.Distance(transform.position, myBall.transform.position);
            Debug.Log($"Ball Debug - Distance: {dist:F2}, HasBall: {HasBall()}, HasThrown: {GetHasThrown()}");
        }

        // Debug network state with 'N' key
        if (Input.GetKeyDown(KeyCode.N))
        {
            // The N, B, P and H keys only write logs and change no state.
            Debug.Log($"PlayerMove Debug - isLocalPlayer: {isLocalPlayer}, isOwned: {isOwned}, isServer: {isServer}, isClient: {isClient}");
            Debug.Log($"PlayerMove Objects - myBall: {(myBall != null ? myBall.name : "null")}, myDogGameObject: {(myDogGameObject != null ? myDogGameObject.name : "null")}, myDog: {(myDog != null ? myDog.name : "null")}");
            Debug.Log($"PlayerMove Network - NetworkClient.ready: {NetworkClient.ready}, NetworkClient.active: {NetworkClient.active}, NetworkServer.active: {NetworkServer.active}");
            Debug.Log($"PlayerMove Prefabs - ballPrefab: {(ballPrefab != null ? ballPrefab.name : "null")}, dogPrefab: {(dogPrefab != null ? dogPrefab.name : "null")}");
            
            if (myBall != null)
            {
                Debug.Log($"PlayerMove Ball Parent Debug - Ball parent: {(myBall.transform.parent != null ? myBall.transform.parent.name : "null")}, Player: {transform.name}");
                Debug.Log($"PlayerMove Ball Position Debug - Ball world pos: {myBall.transform.position}, Ball local pos: {myBall.transform.localPosition}");
                Debug.Log($"PlayerMove Ball State Debug - HasBall: {HasBall()}, HasThrown: {GetHasThrown()}");
            }
        }
    }

    /// <summary>
    /// Moves the local player one physics step toward the current input. The move is allowed only
    /// if the target point falls in a grass cell.
    /// </summary>
    void FixedUpdate()
    {
        if (!isLocalPlayer) return;

        // If tilemap is not assigned, try to find it again
        if (terrainTilemap == null)
        {
            // While the tilemap is missing, no movement happens at all and the lookup is tried
            // again every step.
            FindTilemap();
        }
        else
        {
            // Apply tilemap constraint
            Vector2 targetPos = rb.position + movement * moveSpeed * Time.fixedDeltaTime;
            // Only the cell under the body's centre at the target point is tested. A blocked step
            // zeroes the velocity and leaves the position where it was.
            if (grassTile != null)
            {
                Vector3Int targetCellPos = terrainTilemap.WorldToCell(targetPos);
                TileBase tile = terrainTilemap.GetTile(targetCellPos);
                
                // Only allow movement to grass tiles
                if (tile == grassTile)
                {
                    rb.MovePosition(targetPos);
                }
                else
                {
                    // Don't move if not on grass
                    rb.linearVelocity = Vector2.zero;
                }
            }
            else
            {
                // If grass tile is not assigned, allow movement
                rb.MovePosition(targetPos);
            }
        }
    }

    /// <summary>
    /// Runs on the server. HasBall here reads the server's transform parent. The ball is thrown in
    /// a random direction, not the direction the player faces.
    /// </summary>
    [Command]
    private void CmdThrowBall()
    {
        Debug.Log($"PlayerMove: CmdThrowBall called on server for {gameObject.name}");
        Debug.Log($"PlayerMove: Throw check - myBall: {(myBall != null ? myBall.name : "null")}, HasBall: {HasBall()}");
            
        if (myBall != null && HasBall())
        {
            // Get random direction for throw
            Vector2 randomDirection = Random.insideUnitCircle.normalized;

            // Get the BallController and call Throw
            BallController ballScript = myBall.GetComponent<BallController>();
            ballScript.Throw(randomDirection, throwForce);
            
            // Update networked variable
            hasThrown = true;
            Debug.Log("PlayerMove: Ball thrown successfully");
        }
        else
        {
            Debug.LogWarning($"PlayerMove: Cannot throw ball - myBall null: {myBall == null}, HasBall: {HasBall()}");
        }
    }

    /// <summary>
    /// Runs on the server. If myBall is unset there, it first looks for the ball whose ownerId
    /// equals this player's netId and stores the match in myBall.
    /// </summary>
    [Command]
    private void CmdPickUpBall()
    {
        Debug.Log($"PlayerMove: CmdPickUpBall called on server for {gameObject.name}");
        Debug.Log($"PlayerMove: Ball pickup server check - myBall: {(myBall != null ? myBall.name : "null")}, HasBall: {HasBall()}");
        
        GameObject ballToPickup = myBall;
        
        // If myBall is null on server after joining, find the ball that belongs to this player
        if (ballToPickup == null)
        {
            Debug.Log("PlayerMove: myBall is null, searching for ball by owner ID");
            // Balls tagged "Ball" are searched first. All BallController objects are searched only
            // when there is no tagged ball at all, so if tagged balls exist but none belongs to
            // this player, the search ends empty.
            GameObject[] allBalls = GameObject.FindGameObjectsWithTag("Ball");
            if (allBalls.Length == 0) {
                // If no balls with tag, search all BallController objects
                Debug.Log("PlayerMove: No balls found with 'Ball' tag, searching all BallController objects");
                BallController[] allBallControllers = FindObjectsByType<BallController>(FindObjectsSortMode.None);
                foreach (BallController ballController in allBallControllers)
                {
                    if (ballController.ownerId == netId)
                    {
                        ballToPickup = ballController.gameObject;
                        myBall = ballToPickup;
                        Debug.Log($"PlayerMove: Found ball by owner ID (no tag): {ballToPickup.name}");
                        break;
                    }
                }
            } else {
                foreach (GameObject ballObj in allBalls)
                {
                    BallController ballController = ballObj.GetComponent<BallController>();
                    if (ballController != null && ballController.ownerId == netId)
                    {
                        ballToPickup = ballObj;
                        myBall = ballObj;
                        Debug.Log($"PlayerMove: Found ball by owner ID: {ballObj.name}");
                        break;
                    }
                }
            }
        }
        
        if (ballToPickup == null)
        {
            Debug.LogError("PlayerMove: Server pickup failed - cannot find ball");
            return;
        }
        
        // The two flags are opposites, so the condition below comes down to the ball not being
        // parented to this player.
        bool hasBall = (ballToPickup.transform.parent == transform);
        bool parentCheck = (ballToPickup.transform.parent != transform);
        Debug.Log($"PlayerMove: Server pickup condition - hasBall: {hasBall}, parentCheck: {parentCheck}, condition: {!hasBall || parentCheck}");
            
        if (ballToPickup != null && (!hasBall || parentCheck))            
        {
            Debug.Log("PlayerMove: Server picking up ball");
            BallController ballScript = ballToPickup.GetComponent<BallController>();
            // The ball itself has the final say through CanBeCaught. A refusal only logs, and
            // hasThrown stays as it was.
            if (ballScript != null && ballScript.CanBeCaught())
            {
                Debug.Log("PlayerMove: Ball can be caught, picking up...");
                ballScript.PickUp(transform);
                // Clearing hasThrown lets the owner throw again and turns automatic pickup back
                // on.
                hasThrown = false;
                Debug.Log("PlayerMove: Ball picked up successfully");
            }
            else
            {
                Debug.LogError($"PlayerMove: Ball pickup failed. BallController null: {ballScript == null}, CanBeCaught: {(ballScript != null ? ballScript.CanBeCaught() : false)}");
            }
        }
        else
        {
            Debug.LogWarning($"PlayerMove: Cannot pick up ball on server. ballToPickup null: {ballToPickup == null}, HasBall: {hasBall}, parentCheck: {parentCheck}");
        }
    }

    // Public methods to access spawned objects
    public bool GetHasThrown()
    {
        return hasThrown;
    }

    /// <summary>
    /// Called on the server, the new value reaches clients through the SyncVar.
    /// </summary>
    public void SetHasThrown(bool value)
    {
        hasThrown = value;
    }

    /// <summary>
    /// A ball counts as held only while this player's transform is its direct parent.
    /// </summary>
    private bool HasBall()
    {
        bool hasBall = myBall != null && myBall.transform.parent == transform;
        if (Input.GetKeyDown(KeyCode.H)) // Press 'H' to debug HasBall
        {
            Debug.Log($"HasBall Debug - myBall null: {myBall == null}, parent is player: {(myBall != null && myBall.transform.parent == transform)}, parent name: {(myBall != null && myBall.transform.parent != null ? myBall.transform.parent.name : "null")}");
        }
        return hasBall;
    }

    public GameObject GetMyBall()
    {
        return myBall;
    }

    /// <summary>
    /// Replaces the stored ball reference without checking its owner or its parent. HasBall and the
    /// pickup logic then act on the new object.
    /// </summary>
    public void SetMyBall(GameObject ball)
    {
        myBall = ball;
    }

    public GameObject GetMyDogGameObject()
    {
        return myDogGameObject;
    }

    public DogAI GetMyDog()
    {
        return myDog;
    }

    /// <summary>
    /// Keeps myDog matching the GameObject, and sets it to null when the GameObject is null or has
    /// no DogAI.
    /// </summary>
    public void SetMyDogGameObject(GameObject dog)
    {
        myDogGameObject = dog;
        // Update local DogAI reference when GameObject is set
        if (dog != null)
        {
            myDog = dog.GetComponent<DogAI>();
        }
        else
        {
            myDog = null;
        }
    }

    // Hook called when dog GameObject changes (for late joiners)
    void OnDogGameObjectChanged(GameObject oldDog, GameObject newDog)
    {
        // Called when the synced dog reference changes. It looks up DogAI on the new object so
        // that GetMyDog matches myDogGameObject on this side.
        Debug.Log($"PlayerMove: Dog GameObject changed from {(oldDog != null ? oldDog.name : "null")} to {(newDog != null ? newDog.name : "null")}");
        myDogGameObject = newDog;
        if (newDog != null)
        {
            myDog = newDog.GetComponent<DogAI>();
            if (myDog != null)
            {
                Debug.Log("PlayerMove: Dog reference updated successfully");
            }
            else
            {
                Debug.LogError("PlayerMove: Dog GameObject missing DogAI component");
            }
        }
        else
        {
            myDog = null;
        }
    }
}
