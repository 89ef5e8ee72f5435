/*
 * Gives every test the example's scene, built anew, with Console output captured into log.
 * Engine's state is static and shared, which is why parallel test runs are turned off for the
 * assembly. Tests step time in 0.02 s frames through Seconds and StepUntil.
 */
using System;
using System.IO;
using Mirror;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The example's scene, built afresh for each test and stepped frame by frame, with the log captured.
public abstract class SceneTest : IDisposable
{
    protected readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    protected SceneTest()
    {
        // Order matters: the engine is cleared first, the console is captured next, and then the
        // scene and its assets are rebuilt, so the build's output lands in log.
        Engine.Reset();
        Console.SetOut(log);
        Program.BuildScene();
    }

    /// <summary>
    /// Puts the real console back, so one test's log does not swallow the next test's output.
    /// </summary>
    public void Dispose() => Console.SetOut(console);

    protected static DogGameNetworkManager Manager => (DogGameNetworkManager)NetworkManager.singleton;
    protected static Tilemap Map => GameObject.Find("Map").GetComponent<Tilemap>();
    protected static TileBase Grass => Resources.Load<AnimatedTile>("GrassTile");
    protected static TileBase Water => Resources.Load<AnimatedTile>("WaterTile");

    /// <summary>
    /// Rounding rather than truncating: 0.3 / 0.02 can come out just below 15 as a float, and a
    /// cast would give 14 frames.
    /// </summary>
    protected static void Seconds(float seconds) => Engine.Step((int)MathF.Round(seconds / Time.deltaTime));

    // Steps until the condition holds, failing after maxSeconds of game time.
    protected static void StepUntil(Func<bool> condition, float maxSeconds)
    {
        for (int frame = 0; !condition(); frame++)
        {
            // The condition is checked before each frame, so one already true steps nothing;
            // maxSeconds 2 allows at most 100 steps.
            Assert.True(frame * Time.deltaTime < maxSeconds, "condition not met in time");
            Engine.Step();
        }
    }

    /// <summary>
    /// Lays a square of 2 × radius + 1 cells on each side, centred on the cell containing center.
    /// </summary>
    protected static void Fill(Vector3 center, int radius, TileBase tile)
    {
        var cell = Map.WorldToCell(center);
        for (int x = -radius; x <= radius; x++)
            for (int y = -radius; y <= radius; y++)
                Map.SetTile(cell + new Vector3Int(x, y, 0), tile);
    }
}
