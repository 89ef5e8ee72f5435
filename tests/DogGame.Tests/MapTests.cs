/*
 * Checks map generation in three ways. The first builds a MapGenerator alone on a 40 by 40 area.
 * The second lets the scene's NetworkMapGenerator fill a 100 by 100 area on a started server. The
 * third has a client lay the cells it is sent, with the RPC called by reflection. Each test gets a
 * fresh scene from SceneTest.
 */
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

public class MapTests : SceneTest
{
    [Fact]
    public void MapGenerator_fills_the_area_with_grass_and_carves_lakes()
    {
        var map = new GameObject("Island").AddComponent<Tilemap>();
        var generator = map.gameObject.AddComponent<MapGenerator>();
        generator.tilemap = map;
        generator.grassTile = (AnimatedTile)Grass;
        generator.waterTile = (AnimatedTile)Water;
        // The loops below cover exactly this 40 by 40 area, from cell (0, 0) to (39, 39).
        generator.width = generator.height = 40;
        Engine.LoadScene();
        // The assertions expect the tiles to be laid after the load and a single frame.
        Engine.Step();

        var cells = (from x in Enumerable.Range(0, 40) from y in Enumerable.Range(0, 40) select map.GetTile(new Vector3Int(x, y, 0))).ToList();
        int water = cells.Count(t => t == Water);
        // Every cell in the area is grass or water, so no cell is left empty.
        Assert.Equal(cells.Count, water + cells.Count(t => t == Grass));
        // There is at least one water cell, and no more than every lake at full size.
        Assert.InRange(water, 1, generator.numLakes * generator.lakeSize);
        // The cell just left of the origin stays empty, so the area starts at (0, 0) rather than
        // being centred.
        Assert.Null(map.GetTile(new Vector3Int(-1, 0, 0)));
    }

    [Fact]
    public void NetworkMapGenerator_on_the_server_fills_100x100_around_the_origin_and_carves_lakes()
    {
        Engine.LoadScene();
        NetworkManager.singleton.StartServer();
        Engine.Step();

        // Ranges from -50 to 49 on both axes give 100 × 100 = 10000 cells.
        var cells = (from x in Enumerable.Range(-50, 100) from y in Enumerable.Range(-50, 100) select Map.GetTile(new Vector3Int(x, y, 0))).ToList();
        int water = cells.Count(t => t == Water);
        Assert.Equal(10000, water + cells.Count(t => t == Grass));
        // The upper bound is 5 lakes, matching the log line below, of at most 29 cells each.
        Assert.InRange(water, 1, 5 * 29);
        Assert.Contains("NetworkMapGenerator: Generated map with 5 lakes", log.ToString());
    }

    [Fact]
    public void A_client_lays_the_map_that_the_server_sends()
    {
        Engine.LoadScene();
        NetworkManager.singleton.StartClient();
        Engine.Step();
        // Before any map data arrives, the client's tilemap is empty.
        Assert.Null(Map.GetTile(new Vector3Int(0, 0, 0)));

        // Mirror delivers the server's RpcSendMapData call to the client's NetworkMapGenerator.
        var generator = GameObject.Find("Map").GetComponent<NetworkMapGenerator>();
        // RpcSendMapData is not public, so it is found with NonPublic | Instance and invoked with
        // one water cell.
        typeof(NetworkMapGenerator).GetMethod("RpcSendMapData", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(generator, new object[] { new[] { new Vector3Int(3, 4, 0) } });

        var cells = (from x in Enumerable.Range(-50, 100) from y in Enumerable.Range(-50, 100) select Map.GetTile(new Vector3Int(x, y, 0))).ToList();
        // 9999 grass cells plus one water cell: the client fills the whole area with grass and
        // lays water only on the cells it was sent.
        Assert.Equal(9999, cells.Count(t => t == Grass));
        Assert.Equal(Water, Map.GetTile(new Vector3Int(3, 4, 0)));
    }
}
