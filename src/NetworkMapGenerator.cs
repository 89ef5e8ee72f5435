/*
 * Builds a shared tile map. The server paints a grass rectangle, grows random water blobs into it,
 * and sends the water cells to clients by ClientRpc. A remote client repaints the same grass
 * rectangle, using its own mapWidth and mapHeight, and then the received water cells. Tile assets
 * are resolved in Start on every peer, because clients draw with them when the RPC arrives.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Mirror;
using System.Collections.Generic;

public class NetworkMapGenerator : NetworkBehaviour
{
    [Header("Tile References")]
    public AnimatedTile grassTile;
    public AnimatedTile waterTile;

    [Header("Map Settings")]
    public int mapWidth = 100;
    public int mapHeight = 100;
    public int lakeCount = 5;
    public int minLakeSize = 10;
    public int maxLakeSize = 30;

    private Tilemap tilemap;
    private TilemapRenderer tilemapRenderer;
    /// <summary>
    /// Cells are appended lake by lake and the list is never cleared. Overlapping lakes can list a
    /// cell twice, which only repeats a SetTile on the client.
    /// </summary>
    private List<Vector3Int> waterCells = new List<Vector3Int>(); // Lake cells, sent to clients

    void Start()
    {
        // The Tilemap and TilemapRenderer must be on this same GameObject.
        tilemap = GetComponent<Tilemap>();
        tilemapRenderer = GetComponent<TilemapRenderer>();

        if (tilemap == null)
        {
            Debug.LogError("NetworkMapGenerator: No Tilemap component found!");
            return;
        }

        // Try to get tile references from Resources if not assigned
        if (grassTile == null)
        {
            grassTile = Resources.Load<AnimatedTile>("GrassTile");
            if (grassTile == null)
                grassTile = Resources.Load<AnimatedTile>("Grass");
        }

        if (waterTile == null)
        {
            waterTile = Resources.Load<AnimatedTile>("WaterTile");
            if (waterTile == null)
                waterTile = Resources.Load<AnimatedTile>("Water");
        }

        // Only generate map on server
        if (isServer)
        {
            // On a host, isServer is true, so the host generates the map and also receives its own
            // RPC.
            Debug.Log("NetworkMapGenerator: Server generating shared map");
            GenerateMap();
        }
        else
        {
            Debug.Log("NetworkMapGenerator: Client waiting for map data");
        }
    }

    [Server]
    void GenerateMap()
    {
        // This method will be called on the server only
        if (grassTile == null || waterTile == null)
        {
            Debug.LogError("NetworkMapGenerator: Missing tile assets!");
            return;
        }

        // Fill a large area around spawn with grass tiles
        for (int x = -mapWidth / 2; x < mapWidth / 2; x++)
        {
            // Integer division sets the span. The default 100 gives -50..49, exactly 100 cells. An
            // odd width such as 101 also gives -50..49, because both halves truncate to 50.
            for (int y = -mapHeight / 2; y < mapHeight / 2; y++)
            {
                Vector3Int cellPosition = new Vector3Int(x, y, 0);
                tilemap.SetTile(cellPosition, grassTile);
            }
        }

        // Create lakes as small blobs
        for (int i = 0; i < lakeCount; i++)
        {
            // Random lake position within the map
            Vector3Int lakeCenter = new Vector3Int(
                Random.Range(-mapWidth / 2 + 10, mapWidth / 2 - 10),
                Random.Range(-mapHeight / 2 + 10, mapHeight / 2 - 10),
                0
            );

            // Random lake size
            int lakeSize = Random.Range(minLakeSize, maxLakeSize);

            // With the defaults, centres fall in -40..39, at least 10 cells inside the grass edge.
            // The size is drawn from 10..29, because the integer Random.Range excludes
            // maxLakeSize.
            GenerateLake(lakeCenter, lakeSize);
        }

        // Sent once, right after generation in Start, to the clients that receive this object's
        // RPCs at that moment.
        RpcSendMapData(waterCells.ToArray());
        Debug.Log($"NetworkMapGenerator: Generated map with {lakeCount} lakes");
    }

    [Server]
    void GenerateLake(Vector3Int center, int size)
    {
        // A breadth-first spread. Each dequeued cell becomes water, and each unvisited neighbour
        // is queued with a 0.6 chance. Cells are marked visited when queued, so each cell is tried
        // only once. Growth stops at size cells or when the queue empties, so a lake can be
        // smaller than size: if all four neighbours of the centre fail (0.4 to the fourth power,
        // about 2.6%), the lake is one cell.
        Queue<Vector3Int> toProcess = new Queue<Vector3Int>();
        HashSet<Vector3Int> visited = new HashSet<Vector3Int>();

        toProcess.Enqueue(center);
        visited.Add(center);

        int count = 0;

        while (toProcess.Count > 0 && count < size)
        {
            Vector3Int cellPosition = toProcess.Dequeue();

            // Set water tile
            tilemap.SetTile(cellPosition, waterTile);
            waterCells.Add(cellPosition);
            count++;

            // Spread to neighbors with 60% chance (creates blob-like lakes)
            Vector3Int[] directions = new Vector3Int[]
            {
                cellPosition + Vector3Int.up,
                cellPosition + Vector3Int.down,
                cellPosition + Vector3Int.left,
                cellPosition + Vector3Int.right
            };

            foreach (Vector3Int dir in directions)
            {
                if (!visited.Contains(dir) && Random.value < 0.6f)
                {
                    visited.Add(dir);
                    toProcess.Enqueue(dir);
                }
            }
        }
    }

    [ClientRpc]
    void RpcSendMapData(Vector3Int[] lakeCells)
    {
        if (tilemap != null)
        {
            // A remote client lays the server's map: grass over the map area, water in the lake cells
            if (!isServer)
            {
                for (int x = -mapWidth / 2; x < mapWidth / 2; x++)
                    for (int y = -mapHeight / 2; y < mapHeight / 2; y++)
                        tilemap.SetTile(new Vector3Int(x, y, 0), grassTile);
                foreach (Vector3Int cell in lakeCells)
                    tilemap.SetTile(cell, waterTile);
            }
            // Shrinks the tilemap bounds to the cells that hold tiles.
            tilemap.CompressBounds();
            // Force a render update
            if (tilemapRenderer != null)
            {
                tilemapRenderer.enabled = false;
                tilemapRenderer.enabled = true;
            }
        }
        Debug.Log("NetworkMapGenerator: Client received map data");
    }
}
