/*
 * Starts the built example as a separate dotnet process to check its command line, and steps
 * scenes in process to check startup. RunExample waits for a chosen log line, sends Escape and
 * returns the whole output. Other tests load the scene with a changed NetworkManager or assets and
 * read the transport, the registered spawn prefabs and the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Mirror;
using Mirror.SimpleWeb;
using UnityEngine;
using Xunit;

public class StartupTests : SceneTest
{
    // The built example started as the game is, with its command line, ended with Escape.
    static string RunExample(string arguments, string waitFor)
    {
        // Both streams are redirected: input to send Escape, and output to collect the log.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        // The arguments are split on single spaces, with no quoting.
        foreach (var argument in arguments.Split(' ')) start.ArgumentList.Add(argument);
        var output = new StringBuilder();
        using var process = Process.Start(start);
        // Output lines arrive on another thread, so the builder is locked both when appending and
        // when reading.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        string Text() { lock (output) return output.ToString(); }
        // Polls every 100 ms for up to 30 s. A timeout does not fail here; the test's
        // Assert.Contains on waitFor does.
        var clock = Stopwatch.StartNew();
        while (!Text().Contains(waitFor) && clock.Elapsed.TotalSeconds < 30) Thread.Sleep(100);
        // Escape is written as the character 0x1B on standard input, then the stream is closed.
        process.StandardInput.Write('\x1b');
        process.StandardInput.Close();
        bool ended = process.WaitForExit(30000);
        // A process that did not end is killed, and the test still fails on the assertion below.
        if (!ended) process.Kill();
        // This untimed wait returns only after the asynchronous output handlers have finished, so
        // the text returned is complete.
        process.WaitForExit();
        Assert.True(ended, "the game did not end on Escape");
        return Text();
    }

    /// <summary>
    /// There are four launches. An unreadable port logs no "Set port to". -batchmode starts a
    /// server by itself, and a second start is warned about. -client takes the next word as an
    /// address unless it is another option such as -port. Each expected line must appear in the
    /// given order, and absent lines must not appear at all.
    /// </summary>
    [Theory]
    [InlineData("-port notaport -host", "Dog spawned and assigned to player 0",
        new[] { "Dog Game Server Started", "Dog Game Client Started", "Generated map with 5 lakes", "Player 0 spawned at",
            "Client picked up ball and attached to Player(Clone)", "Ball spawned and assigned to player 0", "DogAI: Found owner! Player(Clone)" },
        new[] { "Set port to", "spawning at origin", "Error:" })]
    [InlineData("-batchmode -server -port 9000", "Generated map with 5 lakes",
        new[] { "Headless server detected - starting server automatically", "Dog Game Server Started", "Set port to 9000", "Warning: Server already started." },
        new[] { "Dog Game Client Started", "spawned at" })]
    [InlineData("-client localhost", "Client waiting for map data",
        new[] { "Connecting to localhost", "Dog Game Client Started" },
        new[] { "Dog Game Server Started", "Error:" })]
    [InlineData("-client -port 9000", "Client waiting for map data",
        new[] { "Set port to 9000", "Dog Game Client Started" },
        new[] { "Connecting to", "Error:" })]
    public void The_command_line_starts_the_game(string arguments, string waitFor, string[] expected, string[] absent)
    {
        string output = RunExample(arguments, waitFor);
        Assert.Contains(waitFor, output);
        int at = 0;
        // at carries the previous match forward, so each expected line is searched for only from
        // where the one before it starts.
        foreach (var line in expected) Assert.True((at = output.IndexOf(line, at)) >= 0, $"missing or out of order: {line}");
        foreach (var line in absent) Assert.DoesNotContain(line, output);
    }

    [Fact]
    public void The_host_spawns_the_player_on_grass_then_its_ball_in_hand_and_its_dog_on_grass_beside_it()
    {
        Engine.LoadScene();
        NetworkManager.singleton.StartHost();
        Engine.Step(2);
        var player = GameObject.FindGameObjectsWithTag("Player")[0].GetComponent<PlayerMove>();
        // The host's player must spawn on a grass cell and be its local player.
        Assert.Equal(Grass, Map.GetTile(Map.WorldToCell(player.transform.position)));
        Assert.True(player.isLocalPlayer);

        StepUntil(() => player.GetMyDogGameObject() != null, 2);
        var dog = player.GetMyDogGameObject();
        Assert.Equal(player.transform, player.GetMyBall().transform.parent);
        Assert.Equal(Grass, Map.GetTile(Map.WorldToCell(dog.transform.position)));
        // The dog is placed on grass between 0.9 and 2.9 units from its owner.
        Assert.InRange(Vector2.Distance(dog.transform.position, player.transform.position), 0.9f, 2.9f);
        Assert.Equal(player.netId, dog.GetComponent<DogAI>().ownerId);
        Assert.Contains("PlayerMove: Got prefabs from NetworkManager - Ball: Ball, Dog: Dog", log.ToString());
    }

    [Fact]
    public void Awake_adds_a_SimpleWebTransport_and_registers_the_Dog_and_Ball_prefabs()
    {
        Engine.LoadScene();

        var transport = Assert.IsType<SimpleWebTransport>(Manager.transport);
        // A tuple compares the added SimpleWebTransport's port, message size, noDelay and SSL flag
        // at once.
        Assert.Equal((7778, 16384, true, false), (transport.port, transport.maxMessageSize, transport.noDelay, transport.sslEnabled));
        // Dog comes first and Ball second, which is the order the indices 0 and 1 rely on below.
        Assert.Equal(new[] { Resources.Load<GameObject>("Prefabs/Dog"), Resources.Load<GameObject>("Prefabs/Ball") }, Manager.spawnPrefabs);
        Assert.True(Manager.ArePrefabsRegistered());
        Assert.Equal(Manager.spawnPrefabs[1], Manager.GetBallPrefab());
        Assert.Equal(Manager.spawnPrefabs[0], Manager.GetDogPrefab());
        Assert.DoesNotContain("Error:", log.ToString());
    }

    [Fact]
    public void An_assigned_transport_is_kept()
    {
        var kcp = GameObject.Find("NetworkManager").GetComponent<kcp2k.KcpTransport>();
        // The KCP transport is assigned before the scene loads, so Awake sees it and adds no
        // SimpleWebTransport.
        GameObject.Find("NetworkManager").GetComponent<DogGameNetworkManager>().transport = kcp;
        Engine.LoadScene();

        Assert.Same(kcp, Manager.transport);
        Assert.Null(Manager.GetComponent<SimpleWebTransport>());
    }

    [Fact]
    public void A_Dog_prefab_without_DogAI_is_refused_and_nothing_is_registered()
    {
        var dog = new GameObject("Dog");
        dog.AddComponent<NetworkIdentity>();
        // A Dog prefab with only a NetworkIdentity is added under the same path before the scene
        // loads.
        Engine.AddAsset(dog, "Prefabs/Dog");
        Engine.LoadScene();

        Assert.Contains("Error: Dog prefab is missing DogAI component!", log.ToString());
        // Not even the valid Ball prefab is registered: one bad prefab means nothing is
        // registered.
        Assert.Empty(Manager.spawnPrefabs);
        Assert.False(Manager.ArePrefabsRegistered());
    }

    [Fact]
    public void A_prefab_already_in_spawnPrefabs_is_not_added_twice()
    {
        var ball = Resources.Load<GameObject>("Prefabs/Ball");
        // The Ball prefab is already listed before Awake, so it must stay listed only once, with a
        // log line naming it.
        GameObject.Find("NetworkManager").GetComponent<DogGameNetworkManager>().spawnPrefabs.Add(ball);
        Engine.LoadScene();

        Assert.Single(Manager.spawnPrefabs, ball);
        Assert.Contains("Ball prefab already registered: Ball", log.ToString());
        Assert.True(Manager.ArePrefabsRegistered());
    }
}
