using UnityEngine;
using Mirror;

/// <summary>
/// Controls the behavior of a ball in the game, including movement, throwing, and picking up by players.
/// </summary>
public class BallController : NetworkBehaviour
{
    private Rigidbody2D rb;
    [SyncVar]
    public uint ownerId;
    public float airTime = 0.5f;
    [SyncVar]
    private float airTimer = 2f;
    [SyncVar]
    public bool isInAir = false;
    private PlayerMove owner;

    public float drag = 2f;


    /// <summary>
    /// Initializes the BallController component and sets up the Rigidbody2D component.
    /// </summary>
    private void Start()
    {
        rb = GetComponent<Rigidbody2D>();

        // Physics stays off until Throw, so a held or dropped ball moves only with its transform.
        rb.simulated = false; // Disable the Rigidbody2D initially
        rb.gravityScale = 0; // Ensure gravity scale is set to 0
        rb.linearDamping = drag; // Set the linear drag to the specified value

        // An ownerId of 0 is treated as no owner, so the player search is skipped.
        if (ownerId != 0)
        {
            FindOwner();
        }
    }

    private void FindOwner()
    {
        // Find owner on all clients
        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
        foreach (GameObject player in players)
        {
            PlayerMove playerMove = player.GetComponent<PlayerMove>();
            // If no player matches, owner keeps whatever value it had before.
            if (playerMove != null && playerMove.netId == ownerId)
            {
                owner = playerMove;
                owner.SetMyBall(gameObject);
                break;
            }
        }
    }

    [Server]
    /// <summary>
    /// Throws the ball in the specified direction with the given force.
    /// </summary>
    /// <param name="direction">The direction in which to throw the ball.</param>
    /// <param name="force">The force with which to throw the ball.</param>
    public void Throw(Vector2 direction, float force)
    {
        // Detach from parent and throw
        transform.SetParent(null);
        // The offset is always 0.2 units because direction is normalized. Velocity uses the raw
        // direction, so its length scales the speed: direction (3,4) with force 2 gives an offset
        // of (0.12,0.16) and a velocity of (6,8).
        transform.position += (Vector3)(direction.normalized * 0.2f);
        rb.simulated = true; // Enable the Rigidbody2D
        rb.linearVelocity = direction * force;
        isInAir = true; // The ball is in the air
        airTimer = airTime; // Set the air timer to the specified air time

        RpcThrow(direction, force);
    }

    [ClientRpc]
    private void RpcThrow(Vector2 direction, float force)
    {
        // Clients need to detach and throw the ball too
        transform.SetParent(null);
        transform.position += (Vector3)(direction.normalized * 0.2f);

        // Only enable rigidbody if it exists
        if (rb != null)
        {
            rb.simulated = true;
            rb.linearVelocity = direction * force;
        }

        Debug.Log($"BallController: Client threw ball in direction {direction} with force {force}");
    }


    private void Update()
    {
        // Update the air timer and check if the ball is in the air
        if (isServer && isInAir)
        {
            airTimer -= Time.deltaTime;
            if (airTimer <= 0)
            {
                isInAir = false;
                // Reset the owner's throw state
                if (owner != null)
                {
                    // The owner's throw state is reset only here, when the timer runs out. PickUp
                    // and Drop do not reset it.
                    owner.SetHasThrown(false);
                }
            }
        }
    }

    [Server]
    /// <summary>
    /// Parents the ball to the specified transform and notifies clients.
    /// </summary>
    /// <param name="newParent">The transform to parent the ball to.</param>
    public void PickUp(Transform newParent)
    {
        // Make sure rb is assigned before using it
        if (rb == null)
        {
            // PickUp can be called before Start has run on this object.
            rb = GetComponent<Rigidbody2D>();
        }

        // Stop physics here
        if (rb != null)
        {
            rb.simulated = false;
            rb.linearVelocity = Vector2.zero;
        }
        else
        {
            Debug.LogError("BallController: Rigidbody2D component missing!");
        }

        transform.SetParent(newParent);
        transform.localPosition = Vector3.zero;
        isInAir = false;
        airTimer = airTime;

        // Get the player's netId to send to clients
        NetworkIdentity playerNetId = newParent.GetComponent<NetworkIdentity>();
        // Clients find the new parent by netId. Without a NetworkIdentity, the server reparents
        // the ball but clients are not told.
        if (playerNetId != null)
        {
            RpcPickUp(playerNetId.netId);
        }
        else
        {
            Debug.LogError("BallController: Parent missing NetworkIdentity!");
        }
    }

    [ClientRpc]
    private void RpcPickUp(uint parentNetId)
    {
        // Find the parent on this client
        NetworkClient.spawned.TryGetValue(parentNetId, out NetworkIdentity parentId);
        // TryGetValue leaves parentId null when that netId is not spawned on this client.
        if (parentId != null)
        {
            transform.SetParent(parentId.transform);
            transform.localPosition = Vector3.zero;

            // Explicitly disable physics on this client
            if (rb != null)
            {
                rb.simulated = false;
                rb.linearVelocity = Vector2.zero;
            }

            Debug.Log($"BallController: Client picked up ball and attached to {parentId.name}");
        }
        else
        {
            Debug.LogError($"BallController: Could not find parent with netId {parentNetId}");
        }
    }

    public bool CanBeCaught()
    {
        // This is also true while the ball is held.
        return !isInAir;
    }

    [Server]
    /// <summary>
    /// Removes the ball from its parent and notifies clients.
    /// </summary>
    public void Drop()
    {
        transform.SetParent(null);
        rb.simulated = false;
        rb.linearVelocity = Vector2.zero;
        isInAir = false;
        airTimer = airTime;

        RpcDrop();
    }

    [ClientRpc]
    private void RpcDrop()
    {
        transform.SetParent(null);
        if (rb != null)
        {
            rb.simulated = false;
            rb.linearVelocity = Vector2.zero;
        }
        Debug.Log("BallController: Client dropped ball");
    }

    public void SetOwner(uint newOwnerId)
    {
        // Changing ownerId reaches clients only when done on the server. FindOwner links the owner
        // locally either way.
        ownerId = newOwnerId;
        FindOwner();
    }
}
