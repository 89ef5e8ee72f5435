// Unity's part for a built game: the assets and the scene as the project holds them, built in code,
// then the frame loop with the keyboard until Escape. The command line is the game's (-host, -server,
// -batchmode, -client <address>, -port <n>), read by the scene's CommandLineArgs.
using Mirror;
using UnityEngine;
using UnityEngine.Tilemaps;

public static class Program
{
    public static void Main()
    {
        BuildScene();
        Engine.LoadScene();
        Engine.Run();
    }

    public static void BuildScene()
    {
        Engine.AddAsset(new AnimatedTile { name = "GrassTile" }, "GrassTile");
        Engine.AddAsset(new AnimatedTile { name = "WaterTile" }, "WaterTile");

        var dog = new GameObject("Dog");
        dog.AddComponent<NetworkIdentity>();
        dog.AddComponent<Rigidbody2D>();
        dog.AddComponent<SpriteRenderer>();
        dog.AddComponent<Animator>();
        dog.AddComponent<NetworkTransformUnreliable>();
        dog.AddComponent<DogAI>();
        Engine.AddAsset(dog, "Prefabs/Dog");

        var ball = new GameObject("Ball") { tag = "Ball" };
        ball.AddComponent<NetworkIdentity>();
        ball.AddComponent<Rigidbody2D>();
        ball.AddComponent<SpriteRenderer>();
        ball.AddComponent<BallController>();
        Engine.AddAsset(ball, "Prefabs/Ball");

        var player = new GameObject("Player") { tag = "Player" };
        player.AddComponent<NetworkIdentity>();
        player.AddComponent<Rigidbody2D>();
        player.AddComponent<Animator>();
        player.AddComponent<PlayerMove>();
        Engine.AddAsset(player);

        var networkManager = new GameObject("NetworkManager");
        networkManager.AddComponent<kcp2k.KcpTransport>();
        networkManager.AddComponent<DogGameNetworkManager>().playerPrefab = player;
        networkManager.AddComponent<CommandLineArgs>();

        var map = new GameObject("Map");
        map.AddComponent<Tilemap>();
        map.AddComponent<TilemapRenderer>();
        map.AddComponent<NetworkIdentity>();
        map.AddComponent<NetworkMapGenerator>();
    }
}
