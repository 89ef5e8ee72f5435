/*
 * Drives a networked companion that follows its owning player, sometimes runs about at random, and
 * fetches that player's thrown ball, carrying it back and dropping it on a grass tile. All
 * decisions run on the server. Start launches a once-per-second play roll, Update moves Wait to
 * Fetching when the owner reports a throw, and FixedUpdate calls one handler per state, each
 * stepping the transform and rigidbody and setting the synced targetPosition and isMoving. Every
 * instance, server or client, also drives animator speed, the swimming flag and sprite facing from
 * the distance moved since the previous physics step.
 */
using UnityEngine;
using System.Collections;
using Mirror;
using UnityEngine.Tilemaps;

public class DogAI : NetworkBehaviour
{
    /// <summary>
    /// Transitions: Wait goes to Playing through the StateChecker roll, or to Fetching in Update.
    /// Playing returns to Wait when its timer expires. Fetching goes to Returning on pickup, or
    /// back to Wait if the ball reference is gone. Returning goes to FindingDropSpot near the
    /// owner. FindingDropSpot ends in Wait after the drop, or re-enters itself if the spot turns
    /// out to be water.
    /// </summary>
    public enum DogState
    {
        Wait,
        Fetching,
        Playing,
        Returning,
        FindingDropSpot,
    }
    /// <summary>
    /// Only the server assigns these synced fields; clients read them for logging and through the
    /// hooks below.
    /// </summary>
    [SyncVar] public DogState currentState = DogState.Wait;
    [SyncVar(hook = nameof(OnTargetPositionChanged))] public Vector3 targetPosition;
    [SyncVar(hook = nameof(OnMovingChanged))] public bool isMoving = false;
    /// <summary>
    /// Holds the owner's netId. Zero is treated as unset, so no owner lookup is attempted.
    /// </summary>
    [SyncVar] public uint ownerId;
    public float followDistance = 2.5f;
    public float followSpeed = 3f;
    public float playDuration = 3f;
    public float playSpeed = 4f;
    /// <summary>
    /// Chance per StateChecker tick, one tick a second, that a waiting dog starts playing. 0.01
    /// gives about one play session per hundred seconds of waiting.
    /// </summary>
    public float playChance = 0.01f;

    private PlayerMove owner;
    private Rigidbody2D rb;
    private Vector2 randomPlayTarget;
    private float playTimer;
    private Animator animator;
    private Vector2 lastPosition;
    private SpriteRenderer spriteRenderer;
  
    [Header("Tilemap Settings")]
    public Tilemap tilemap;
    public AnimatedTile waterTile;
    public AnimatedTile grassTile;
    private GameObject targetBall;
    /// <summary>
    /// World point the dog walks to before dropping the ball, chosen by FindNearestGrassTile.
    /// </summary>
    private Vector2 dropTarget;

    /// <summary>
    /// Caches components and seeds lastPosition before the first FixedUpdate, so the first speed
    /// and facing sample is measured from the spawn point rather than the origin.
    /// </summary>
    private void Start()
    {
        rb = GetComponent<Rigidbody2D>();
        lastPosition = rb.position;
        animator = GetComponent<Animator>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        FindTilemap();
        if (isServer)
        {
            // The play roll runs only where the state is authoritative, so clients never change
            // state on their own.
            StartCoroutine(StateChecker());
        }
        targetBall = null;
        if (ownerId != 0)
        {
            FindOwner();
        }
    }
    
    /// <summary>
    /// Fills whichever tile references were not assigned in the Inspector. IsInWater also calls
    /// this again while the tilemap is still missing.
    /// </summary>
    void FindTilemap()
    {
        if (tilemap == null)
        {
            // Names are tried in this order, and the first object that carries a Tilemap component
            // wins.
            string[] tileMapNames = { "Tilemap", "Terrain", "Ground", "Map" };
            foreach (string mapName in tileMapNames)
            {
                GameObject tileMapObj = GameObject.Find(mapName);
                if (tileMapObj != null)
                {
                    tilemap = tileMapObj.GetComponent<Tilemap>();
                    if (tilemap != null)
                    {
                        Debug.Log($"DogAI: Found tilemap '{tileMapObj.name}' with component");
                        break;
                    }
                    else
                    {
                        Debug.LogWarning($"DogAI: Found GameObject '{mapName}' but no Tilemap component");
                    }
                }
            }
            
            if (tilemap == null)
            {
                Debug.LogError("DogAI: Could not find terrain tilemap! Searching all Tilemaps in scene...");
                // Fallback: takes the first result of an unsorted search, so with several tilemaps
                // in the scene the choice is not defined.
                Tilemap[] allTilemaps = FindObjectsByType<Tilemap>(FindObjectsSortMode.None);
                if (allTilemaps.Length > 0)
                {
                    tilemap = allTilemaps[0];
                    Debug.Log($"DogAI: Using first found tilemap: {allTilemaps[0].gameObject.name}");
                }
                else
                {
                    Debug.LogError("DogAI: No tilemaps found in scene!");
                }
            }
        }
        
        if (grassTile == null)
        {
            // The second resource name is tried only if the first load returns null. The water
            // tile below follows the same pattern.
            grassTile = Resources.Load<AnimatedTile>("GrassTile");
            if (grassTile == null)
            {
                grassTile = Resources.Load<AnimatedTile>("Grass");
            }
            if (grassTile != null)
            {
                Debug.Log($"DogAI: Found grass tile '{grassTile.name}'");
            }
            else
            {
                Debug.LogWarning("DogAI: Could not find grass tile! AI will work with basic movement.");
                Debug.LogWarning("To fix: Assign grass tile in Inspector or create asset in Resources folder named 'GrassTile' or 'Grass'");
            }
        }
        
        if (waterTile == null)
        {
            waterTile = Resources.Load<AnimatedTile>("WaterTile");
            if (waterTile == null)
            {
                waterTile = Resources.Load<AnimatedTile>("Water");
            }
            if (waterTile != null)
            {
                Debug.Log($"DogAI: Found water tile '{waterTile.name}' - Type: {waterTile.GetType()}");
            }
            else
            {
                Debug.LogError("DogAI: Could not find water tile! This will break water detection!");
                
                // Let's try to find ANY tile in Resources to see what's available
                Debug.Log("DogAI: Available tiles in Resources:");
                AnimatedTile[] allTiles = Resources.LoadAll<AnimatedTile>("");
                foreach (AnimatedTile tile in allTiles)
                {
                    Debug.Log($"  - {tile.name} (Type: {tile.GetType()})");
                }
            }
        }
    }
    /// <summary>
    /// Matches tagged Player objects by netId. If nothing matches, owner is left as it was, and
    /// Update keeps retrying each frame while it is null.
    /// </summary>
    void FindOwner()
    {
        // Find player with matching netId
        GameObject[] potentialOwners = GameObject.FindGameObjectsWithTag("Player");
        Debug.Log($"DogAI: Looking for owner with netId {ownerId}. Found {potentialOwners.Length} players.");
        
        foreach (var playerObj in potentialOwners)
        {
            PlayerMove player = playerObj.GetComponent<PlayerMove>();
            if (player != null)
            {
                Debug.Log($"DogAI: Checking player with netId {player.netId}");
                if (player.netId == ownerId)
                {
                    owner = player;
                    Debug.Log("DogAI: Found owner! " + owner.name);
                    break;
                }
            }
        }
        
        if (owner == null)
        {
            Debug.LogWarning($"DogAI: Could not find owner with netId {ownerId}");
        }
    }
   
    /// <summary>
    /// The D and T keys are debug dumps that work on any instance. Everything after the isServer
    /// return is server-only state handling.
    /// </summary>
    private void Update()
    {
        // Debug: Show current state
        if (!isServer && Input.GetKeyDown(KeyCode.D))
        {
            Debug.Log($"DogAI Client Debug - isMoving: {isMoving}, targetPosition: {targetPosition}, currentState: {currentState}");
            Debug.Log($"DogAI Client Position - Current: {transform.position}, Distance to target: {Vector3.Distance(transform.position, targetPosition):F2}");
            
            // Check if NetworkTransform exists and has proper ownership
            NetworkTransformUnreliable networkTransform = GetComponent<NetworkTransformUnreliable>();
            NetworkIdentity networkIdentity = GetComponent<NetworkIdentity>();
            if (networkTransform != null && networkIdentity != null)
            {
                Debug.Log($"DogAI Client: NetworkTransformUnreliable found - NetworkIdentity isOwned: {networkIdentity.isOwned}, isServer: {networkIdentity.isServer}, isClient: {networkIdentity.isClient}");
            }
            else
            {
                Debug.LogWarning($"DogAI Client: Missing components - NetworkTransformUnreliable: {networkTransform != null}, NetworkIdentity: {networkIdentity != null}");
            }
        }
        
        // Debug: Server state
        if (isServer && Input.GetKeyDown(KeyCode.D))
        {
            Debug.Log($"DogAI Server Debug - isMoving: {isMoving}, targetPosition: {targetPosition}, currentState: {currentState}");
            Debug.Log($"DogAI Server Position - Current: {transform.position}, Owner: {(owner != null ? owner.transform.position : Vector3.zero)}");
            Debug.Log($"DogAI Server Ball - targetBall: {(targetBall != null ? targetBall.name : "null")}");
        }
        
        // Debug: Check tile detection
        if (Input.GetKeyDown(KeyCode.T))
        {
            Debug.Log("=== TILE DETECTION TEST ===");
            // The result is ignored. The call is made for the tile log lines IsInWater prints.
            IsInWater();
            Debug.Log("=== END TILE TEST ===");
        }
        
        if (!isServer) return;

        // Debug server coordination - check AI state machine
        if (Time.time % 2f < Time.deltaTime) // Every 2 seconds
        {
            Debug.Log($"DogAI Server Update: isServer={isServer}, currentState={currentState}, owner={(owner != null ? owner.name : "null")}");
        }

        // Check if owner is missing and try to find it
        if (owner == null && ownerId != 0)
        {
            FindOwner();
            if (owner == null)
            {
                Debug.LogWarning($"DogAI: Still cannot find owner with ID {ownerId}");
                return;
            }
            else
            {
                Debug.Log($"DogAI: Found owner: {owner.name}");
            }
        }
        
        if (owner == null)
        {
            Debug.LogWarning("DogAI: No owner found, cannot perform AI logic");
            return;
        }

        // Handle state transitions only - movement logic is in FixedUpdate
        if (currentState == DogState.Wait && owner.GetMyBall() != null)
        {
            if (CheckIsThrown())
            {
                currentState = DogState.Fetching;
                targetBall = owner.GetMyBall();
                return;
            }
        }
    }
    /// <summary>
    /// Server: runs the current state's handler, which moves the dog. All instances: updates
    /// animation and facing from actual displacement, so clients animate from the synced transform.
    /// </summary>
    private void FixedUpdate()
    {
        if (isServer && owner != null)
        {
            switch (currentState)
            {
                case DogState.Wait:
                    HandleWait();
                    break;
                case DogState.Fetching:
                    HandleFetching();
                    break;
                case DogState.Playing:
                    HandlePlay();
                    break;
                case DogState.Returning:
                    HandleReturning();
                    break;
                case DogState.FindingDropSpot:
                    HandleFindingDropSpot();
                    break;
            }
        }
        
        // Client-side logging for debugging
        if (!isServer && isMoving && Vector3.Distance(transform.position, targetPosition) > 0.1f)
        {
            Debug.Log($"DogAI Client: Target position: {targetPosition}, current: {transform.position}, distance: {Vector3.Distance(transform.position, targetPosition):F2}");
        }
        
        // Update moving state when close to target
        if (isServer && isMoving && Vector3.Distance(transform.position, targetPosition) <= 0.1f)
        {
            isMoving = false;
            rb.linearVelocity = Vector2.zero;
        }

        if (animator != null)
        {
            // Speed is displacement per physics step divided by the step time. For example, 0.06
            // units over a 0.02 s step reads as 3, matching followSpeed.
            float currentSpeed = ((Vector2)transform.position - lastPosition).magnitude / Time.fixedDeltaTime;
            animator.SetFloat("Speed", currentSpeed);
            animator.SetBool("IsSwimming", IsInWater());
        }
        
        Vector2 movementDirection = (Vector2)transform.position - lastPosition;
        // The 0.01 dead zone keeps the last facing when motion is mostly vertical or negligible.
        // Moving right sets flipX.
        if (Mathf.Abs(movementDirection.x) > 0.01f)
        {
            spriteRenderer.flipX = movementDirection.x > 0;
        }
        lastPosition = rb.position;
    }
    /// <summary>
    /// Runs for the object's lifetime and only acts while the state is Wait, so play never
    /// interrupts a fetch.
    /// </summary>
    IEnumerator StateChecker()
    {
        while (true)
        {
            if (currentState == DogState.Wait)
            {
                if (Random.value < playChance)
                {
                    EnterPlayState();
                }
            }
            yield return new WaitForSeconds(1f);
        }
    }
/// <summary>
/// Moves directly toward the owner by followSpeed × fixedDeltaTime per step while farther than
/// followDistance. With the defaults and a 0.02 s step, that is 0.06 units a step until within 2.5
/// units.
/// </summary>
void HandleWait()
{
    if (owner == null)
    {
        Debug.LogWarning("DogAI: HandleWait called but owner is null!");
        return;
    }
        
    float distanceToOwner = Vector2.Distance(transform.position, owner.transform.position);
    Debug.Log($"DogAI Server HandleWait: Distance to owner: {distanceToOwner:F2}, followDistance: {followDistance}");
    
    if (distanceToOwner > followDistance)
    {
        targetPosition = owner.transform.position;
        isMoving = true;
        
        // Direct transform movement like PlayerMove.cs (server controls movement directly)
        Vector2 directionToTarget = (owner.transform.position - transform.position).normalized;
        Vector3 newPosition = transform.position + (Vector3)(directionToTarget * followSpeed * Time.fixedDeltaTime);
        
        Debug.Log($"DogAI Server: Moving from {transform.position} to {newPosition}, direction: {directionToTarget}");

            transform.position = newPosition;
            if (rb != null)
            {
                rb.position = newPosition;
            }
            Debug.Log($"DogAI Server: Following owner. Distance: {distanceToOwner:F2}, Target: {targetPosition}, isMoving: {isMoving}");
    }
    else
    {
        // Close enough to owner, stopping movement
        isMoving = false;
        // Pointing the target at the dog's own position keeps clients from reading a stale follow
        // target.
        targetPosition = transform.position;
        rb.linearVelocity = Vector2.zero;
        Debug.Log("DogAI Server: Close enough to owner, stopping movement");
    }
}
    void EnterPlayState()
    {
        currentState = DogState.Playing;
        playTimer = playDuration;
        SetRandomPlayTarget();
    }
/// <summary>
/// Counts playDuration down in physics time. While the timer lasts, the dog runs at playSpeed
/// toward randomPlayTarget and picks a new one when within 0.2 units.
/// </summary>
void HandlePlay()
{
    playTimer -= Time.fixedDeltaTime;
    
    if (playTimer <= 0)
    {
        currentState = DogState.Wait;
        isMoving = false;
        rb.linearVelocity = Vector2.zero;
        return;
    }
    
    targetPosition = randomPlayTarget;
    isMoving = true;
    
    // Direct transform movement like PlayerMove.cs
    Vector2 directionToTarget = (randomPlayTarget - (Vector2)transform.position).normalized;
    Vector3 newPosition = transform.position + (Vector3)(directionToTarget * playSpeed * Time.fixedDeltaTime);
    
        transform.position = newPosition;
        if (rb != null)
        {
            rb.position = newPosition;
        }
        // Re-rolling the target from the current position lets play drift away from the start.
        // Each target is at most 5 units away on each axis.
        if (Vector2.Distance(transform.position, randomPlayTarget) < 0.2f)
        {
            SetRandomPlayTarget();
        }
}

    void SetRandomPlayTarget()

    {
        Vector2 wideRange = new Vector2(Random.Range(-5f, 5f), Random.Range(-5f, 5f));
        randomPlayTarget = (Vector2)transform.position + wideRange;
        
    }
    /// <summary>
    /// Compares the tile under the dog's cell to waterTile by reference, so only that exact tile
    /// asset counts as water. Without a tilemap or water tile it retries setup and reports false.
    /// It logs on every call, including each FixedUpdate when an animator is present.
    /// </summary>
    bool IsInWater()
    {
        if (tilemap == null || waterTile == null)
        {
            Debug.LogWarning($"DogAI: IsInWater() - tilemap: {tilemap != null}, waterTile: {waterTile != null}");
            if (tilemap == null) FindTilemap();
            return false;
        }
        
        Vector3 worldPos = transform.position;
        Vector3Int tilePos = tilemap.WorldToCell(worldPos);
        TileBase currentTile = tilemap.GetTile(tilePos);
        bool isWater = currentTile == waterTile;
        bool isGrass = currentTile == grassTile;
        
        Debug.Log($"DogAI: IsInWater() at {worldPos} (tile pos {tilePos})");
        Debug.Log($"DogAI: Current tile: {(currentTile != null ? currentTile.name : "null")}");
        Debug.Log($"DogAI: Water tile: {(waterTile != null ? waterTile.name : "null")}");
        Debug.Log($"DogAI: Grass tile: {(grassTile != null ? grassTile.name : "null")}");
        Debug.Log($"DogAI: isWater: {isWater}, isGrass: {isGrass}");
        
        return isWater;
    }

    /// <summary>
    /// Distance is measured before this step's move, so the pickup check below uses the gap at the
    /// start of the step.
    /// </summary>
    void HandleFetching()
    {
        if (targetBall == null)
        {
            currentState = DogState.Wait;
            isMoving = false;
            return;
        }

        float distance = Vector2.Distance(transform.position, targetBall.transform.position);
        
        BallController ballController = targetBall.GetComponent<BallController>();
        // While the ball cannot be caught, the dog trails it and waits within 1.5 units rather
        // than closing in.
        if (ballController != null && !ballController.CanBeCaught())
        {
            if (distance > 1.5f)
            {
                targetPosition = targetBall.transform.position;
                isMoving = true;
                
                Vector2 directionToTarget = (targetBall.transform.position - transform.position).normalized;
                Vector3 newPosition = transform.position + (Vector3)(directionToTarget * playSpeed * Time.fixedDeltaTime);
                transform.position = newPosition;
                if (rb != null)
                {
                    rb.position = newPosition;
                }
            }
            else
            {
                isMoving = false;
                rb.linearVelocity = Vector2.zero;
            }
            return;
        }

        targetPosition = targetBall.transform.position;
        isMoving = true;
        
        Vector2 directionToTarget2 = (targetBall.transform.position - transform.position).normalized;
        Vector3 newPosition2 = transform.position + (Vector3)(directionToTarget2 * playSpeed * Time.fixedDeltaTime);
        transform.position = newPosition2;
        if (rb != null)
        {
            rb.position = newPosition2;
        }
        
        // Pickup needs a gap under 1 unit and a catchable ball. If the ball is not yet catchable,
        // the dog simply keeps chasing and tries again next step.
        if (distance < 1f)
        {
            if (ballController != null)
            {
                Debug.Log($"DogAI: Dog attempting to pick up ball at distance {distance:F2}");
                Debug.Log($"DogAI: Ball can be caught: {ballController.CanBeCaught()}");
                
                if (ballController.CanBeCaught())
                {
                    Debug.Log("DogAI: Dog picking up ball");
                    ballController.PickUp(transform);
                    currentState = DogState.Returning;
                    isMoving = false;
                }
                else
                {
                    Debug.Log("DogAI: Ball cannot be caught yet (still in air)");
                    // Try again next frame - ball might land soon
                }
            }
            else
            {
                Debug.LogError("DogAI: targetBall missing BallController component!");
            }
        }
    }
    /// <summary>
    /// Carries the ball toward the owner at playSpeed. Within 1.2 units it hands control to
    /// FindingDropSpot after choosing a grass target, whatever IsInWater reports.
    /// </summary>
    void HandleReturning()
    {
        Vector2 directionToOwner = (owner.transform.position - transform.position).normalized;
        Vector3 newPosition = transform.position + (Vector3)(directionToOwner * playSpeed * Time.fixedDeltaTime);
        transform.position = newPosition;
        if (rb != null)
        {
            rb.position = newPosition;
        }
        targetPosition = owner.transform.position;
        isMoving = true;

        if (Vector2.Distance(transform.position, owner.transform.position) < 1.2f)
        {
            isMoving = false;
            
            // FORCE tile detection - bypass all checks and directly find grass tile
            Debug.Log("DogAI: FORCING grass tile search - bypassing IsInWater check");
            Debug.Log($"DogAI: Dog position: {transform.position}");
            
            // Test IsInWater but ignore the result - force grass search
            bool forcedResult = IsInWater();
            Debug.Log($"DogAI: IsInWater returned: {forcedResult}");
            Debug.Log("DogAI: FORCING grass tile search to prevent water drops");
            
            FindNearestGrassTile();
            currentState = DogState.FindingDropSpot;
        }
    }
    /// <summary>
    /// Walks to dropTarget at followSpeed and drops the ball once the gap, measured before this
    /// step's move, is under 0.5 units.
    /// </summary>
    void HandleFindingDropSpot()
    {
        targetPosition = dropTarget;
        isMoving = true;
        
        float distance = Vector2.Distance(transform.position, dropTarget);
        Debug.Log($"DogAI: Moving to grass drop spot - distance: {distance:F2}, target: {dropTarget}");
        
        Vector2 directionToDrop = (dropTarget - (Vector2)transform.position).normalized;
        Vector3 newPosition = transform.position + (Vector3)(directionToDrop * followSpeed * Time.fixedDeltaTime);
        
        transform.position = newPosition;
        if (rb != null)
        {
            rb.position = newPosition;
        }
        if (distance < 0.5f)
        {
            isMoving = false;
            Debug.Log("DogAI: Reached grass drop spot, attempting to drop ball");
            DropBall();
        }
    }
    /// <summary>
    /// Scans square rings of cells around the dog's cell, radius 1 up to 15, and keeps the grass
    /// cell whose point, offset by half a unit on x and y from the cell's corner, is closest to the
    /// owner. Missing references or no grass found make the current position the drop target.
    /// </summary>
    void FindNearestGrassTile()
    {
        if (tilemap == null || grassTile == null || owner == null)
        {
            Debug.LogWarning($"DogAI: FindNearestGrassTile() - tilemap: {tilemap != null}, grassTile: {grassTile != null}, owner: {owner != null}");
            dropTarget = transform.position;
            return;
        }
        
        Vector3Int currentTilePos = tilemap.WorldToCell(transform.position);
        Vector3 playerPosition = owner.transform.position;
        
        Debug.Log($"DogAI: Looking for grass tile closest to player at {playerPosition}");
        
        Vector3 bestWorldPosition = Vector3.zero;
        float bestDistanceToPlayer = float.MaxValue;
        bool foundGrass = false;
        
        // Search in expanding radius to find grass tiles
        for (int radius = 1; radius <= 15; radius++)
        {
            for (int x = -radius; x <= radius; x++)
            {
                for (int y = -radius; y <= radius; y++)
                {
                    // Only check the border of current radius to avoid recounting
                    if (Mathf.Abs(x) == radius || Mathf.Abs(y) == radius)
                    {
                        Vector3Int checkTile = currentTilePos + new Vector3Int(x, y, 0);
                        TileBase tile = tilemap.GetTile(checkTile);
                        
                        if (tile == grassTile)
                        {
                            Vector3 tileWorldPos = tilemap.CellToWorld(checkTile) + new Vector3(0.5f, 0.5f, 0);
                            float distanceToPlayer = Vector3.Distance(tileWorldPos, playerPosition);
                            
                            if (distanceToPlayer < bestDistanceToPlayer)
                            {
                                bestDistanceToPlayer = distanceToPlayer;
                                bestWorldPosition = tileWorldPos;
                                foundGrass = true;
                                Debug.Log($"DogAI: Found better grass tile at {checkTile}, distance to player: {distanceToPlayer:F2}");
                            }
                        }
                    }
                }
            }
            
            // If we found grass in this radius, stop searching further
            if (foundGrass && radius > 3) // Continue a bit to find the absolute best within reasonable radius
            {
                break;
            }
        }
        
        if (foundGrass)
        {
            dropTarget = bestWorldPosition;
            Debug.Log($"DogAI: Best grass tile found at {dropTarget}, distance to player: {bestDistanceToPlayer:F2}");
        }
        else
        {
            Debug.LogWarning("DogAI: No grass tile found within 15 tile radius, dropping at current position");
            dropTarget = transform.position;
        }
    }
    /// <summary>
    /// Last check before release. If the dog stands on water and a different grass spot exists, it
    /// goes back to FindingDropSpot instead of dropping.
    /// </summary>
    void DropBall()
    {
        Debug.Log("=== DROPBALL SAFETY CHECK ===");
        bool isInWater = IsInWater();
        
        if (isInWater)
        {
            Debug.LogError("DogAI: EMERGENCY - Attempted to drop ball in water! Finding grass tile...");
            FindNearestGrassTile();
            // With no grass in reach, FindNearestGrassTile drops at the current position
            if (dropTarget != (Vector2)transform.position)
            {
                currentState = DogState.FindingDropSpot;
                return;
            }
        }
        
        Debug.Log("DogAI: Safety check passed - dropping ball on land");
        
        if (targetBall != null)
        {
            BallController ballController = targetBall.GetComponent<BallController>();
            if (ballController != null)
            {
                Debug.Log("DogAI: Dog dropping ball");
                ballController.Drop();
            }
            else
            {
                Debug.LogError("DogAI: targetBall missing BallController component during drop!");
            }
        }
        
        if (owner != null)
        {
            // Clearing the owner's thrown flag stops Update from immediately starting another
            // fetch of the same ball.
            owner.SetHasThrown(false);
        }
        
        // Resetting the ball reference returns the dog to Wait with no stale target, so the next
        // throw captures a fresh ball.
        targetBall = null;
        currentState = DogState.Wait;
        isMoving = false;
    }
    bool CheckIsThrown()
    {
        return owner.GetHasThrown();
    }
    
    // Method to set owner when spawned
    public void SetOwner(uint newOwnerId)
    {
        ownerId = newOwnerId;
        FindOwner();
    }
    
    // SyncVar hook methods
    void OnTargetPositionChanged(Vector3 oldPos, Vector3 newPos)
    {
        Debug.Log($"DogAI: Target position changed from {oldPos} to {newPos}");
        // No movement logic here - movement is handled in FixedUpdate
        targetPosition = newPos;
    }
    
    /// <summary>
    /// Client-side hook that records the new moving flag. The client's FixedUpdate logging reads
    /// it.
    /// </summary>
    void OnMovingChanged(bool oldMoving, bool newMoving)
    {
        Debug.Log($"DogAI: Moving state changed from {oldMoving} to {newMoving}");
        isMoving = newMoving;
    }
}
