/*
 * Builds a grid of grass and water cells at startup and paints it onto a tilemap with animated
 * tiles. Start allocates the grid, which generation fills with grass and then carves lakes into by
 * a random breadth-first spread from random seeds before drawing reads it, so it must exist before
 * either runs.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections.Generic;

public class MapGenerator : MonoBehaviour
{
    public Tilemap tilemap;
    public AnimatedTile grassTile;
    public AnimatedTile waterTile;
    public int width = 100;
    public int height = 100;
    public int numLakes = 5;
    public int lakeSize = 30;

    private enum TileType { Grass, Water }
    private TileType[,] map;

    void Start()
    {
        map = new TileType[width, height];
        GenerateMap();
        DrawMap();
    }

    void GenerateMap()
    {
        // Initialize all grass
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
                map[x, y] = TileType.Grass;

        // Carve random lakes
        for (int i = 0; i < numLakes; i++)
        {
            // The integer overload excludes its maximum, so with width 100 the seed's x falls in
            // 10..89, at least 10 cells from either edge.
            int startX = Random.Range(10, width - 10);
            int startY = Random.Range(10, height - 10);
            CreateLake(startX, startY, lakeSize);
        }
    }
void CreateLake(int startX, int startY, int size)
{
    var toProcess = new Queue<Vector2Int>();
    var visited = new HashSet<Vector2Int>();   // already turned into water
    int count = 0;

    toProcess.Enqueue(new Vector2Int(startX, startY));

    // A lake can end smaller than size if every neighbour roll fails and the queue empties; cells
    // already water from an earlier lake still count.
    while (toProcess.Count > 0 && count < size)
    {
        var cell = toProcess.Dequeue();
        // Neighbours are enqueued unchecked, so off-grid and repeated cells are dropped here
        // instead.
        if (!IsInBounds(cell.x, cell.y) || visited.Contains(cell))
            continue;
        visited.Add(cell);
        map[cell.x, cell.y] = TileType.Water;
        count++;

        foreach (var dir in Directions())
        {
            // 60 % chance to continue the blob in this direction
            if (Random.value < 0.6f)
                toProcess.Enqueue(cell + dir);
        }
    }
}

void DrawMap()
{
    tilemap.ClearAllTiles();
    for (int x = 0; x < width; x++)
        for (int y = 0; y < height; y++)
        {
            AnimatedTile tileToSet = (map[x, y] == TileType.Grass) ? grassTile : waterTile;
            tilemap.SetTile(new Vector3Int(x, y, 0), tileToSet);
        }
}

    bool IsInBounds(int x, int y)
    {
        return x >= 0 && y >= 0 && x < width && y < height;
    }

   List<Vector2Int> Directions()
{
    List<Vector2Int> dirs = new List<Vector2Int>();
    dirs.Add(Vector2Int.up);
    dirs.Add(Vector2Int.down);
    dirs.Add(Vector2Int.left);
    dirs.Add(Vector2Int.right);
    return dirs;
}
}
