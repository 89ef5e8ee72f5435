// Stand-in for Unity's built-in components and services (Rigidbody2D, Animator, SpriteRenderer, the
// Tilemaps, Time, Debug, Resources, SystemInfo, attributes): only the members the game's scripts, the
// example and the tests call. No renderer: the log is the output.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Top-down 2D physics: no gravity, no collisions; Engine steps position and damping.
    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity;
        public bool simulated = true;
        public float gravityScale = 1;
        public float linearDamping;

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public void MovePosition(Vector2 position) => this.position = position;
    }

    public class Animator : Behaviour
    {
        Dictionary<string, object> parameters; // made on first use, so a prefab's clones share none

        public void SetFloat(string name, float value) => (parameters ??= new Dictionary<string, object>())[name] = value;
        public void SetBool(string name, bool value) => (parameters ??= new Dictionary<string, object>())[name] = value;
        public float GetFloat(string name) => parameters?.GetValueOrDefault(name) is float value ? value : 0;
        public bool GetBool(string name) => parameters?.GetValueOrDefault(name) is true;
    }

    public class SpriteRenderer : Component
    {
        public bool flipX;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;

        public RequireComponent(Type requiredComponent) { type = requiredComponent; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime => fixedDeltaTime; // one fixed step a frame
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Engine.assets.GetValueOrDefault(path) as T;

        public static T[] LoadAll<T>(string path) where T : Object =>
            Engine.assets.Where(a => a.Key.StartsWith(path)).Select(a => a.Value).OfType<T>().ToArray();
    }

    public static class SystemInfo
    {
        // Unity runs without a graphics device under -batchmode or -nographics.
        public static GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Any(a => a == "-batchmode" || a == "-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore, Null }
}

namespace UnityEngine.Tilemaps
{
    public class TileBase : Object { }

    // A blank tile: the art is missing.
    public class AnimatedTile : TileBase { }

    public class Tilemap : Component
    {
        readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) tiles.Remove(position);
            else tiles[position] = tile;
        }

        public TileBase GetTile(Vector3Int position) => tiles.GetValueOrDefault(position);
        public void ClearAllTiles() => tiles.Clear();
        public void CompressBounds() { }

        // Cells of size 1 from the origin.
        public Vector3Int WorldToCell(Vector3 position) =>
            new Vector3Int((int)MathF.Floor(position.x), (int)MathF.Floor(position.y), (int)MathF.Floor(position.z));

        public Vector3 CellToWorld(Vector3Int cell) => new Vector3(cell.x, cell.y, cell.z);
    }

    public class TilemapRenderer : Behaviour { }
}
