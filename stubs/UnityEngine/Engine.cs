// Stand-in for the Unity player: the scene, its assets, the frame loop and the keyboard (Input, KeyCode).
// Engine is the host's side, not Unity API: the example and the tests register assets, load the scene,
// step or run frames, press keys and clear the scene with it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum KeyCode { None, Space, Escape, UpArrow, DownArrow, LeftArrow, RightArrow, A, B, D, E, H, N, P, S, T, W }

    public static class Input
    {
        internal static readonly ConcurrentQueue<(KeyCode key, float seconds)> presses = new ConcurrentQueue<(KeyCode, float)>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly Dictionary<KeyCode, float> heldUntil = new Dictionary<KeyCode, float>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>
        /// Any axis name other than Horizontal reads W, S and the up and down arrows here, while
        /// Unity throws an ArgumentException for an axis that is not set up in the Input Manager.
        /// </summary>
        public static float GetAxisRaw(string axisName) => axisName == "Horizontal"
            ? Held(KeyCode.D, KeyCode.RightArrow) - Held(KeyCode.A, KeyCode.LeftArrow)
            : Held(KeyCode.W, KeyCode.UpArrow) - Held(KeyCode.S, KeyCode.DownArrow);

        static float Held(KeyCode key, KeyCode other) =>
            heldUntil.GetValueOrDefault(key) > Time.time || heldUntil.GetValueOrDefault(other) > Time.time ? 1 : 0;

        internal static void BeginFrame()
        {
            down.Clear();
            while (presses.TryDequeue(out var press))
            {
                down.Add(press.key);
                heldUntil[press.key] = Math.Max(heldUntil.GetValueOrDefault(press.key), Time.time + press.seconds);
            }
        }
    }

    public static class Engine
    {
        // A terminal sends no key releases: a key counts as held this long after its last press or repeat.
        const float KeyHoldSeconds = 0.5f;

        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public int frame;
            public float time;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        internal static readonly List<Object> toDestroy = new List<Object>();
        static readonly List<Routine> routines = new List<Routine>();
        static bool loaded;
        static int frameCount;

        public static bool quit { get; private set; }

        // An asset is not in the scene; one with a path is what Resources.Load finds there.
        public static void AddAsset(Object asset, string resourcesPath = null)
        {
            if (asset is GameObject gameObject)
            {
                gameObject.isAsset = true;
                objects.Remove(gameObject);
            }
            if (resourcesPath != null) assets[resourcesPath] = asset;
        }

        // Wakes the scene the host has built, in creation order; from then on new behaviours wake at once.
        public static void LoadScene()
        {
            loaded = true;
            foreach (var component in objects.ToList().SelectMany(o => o.components.ToList()))
                Wake(component);
        }

        public static void Press(KeyCode key, float holdSeconds = 0) => Input.presses.Enqueue((key, holdSeconds));

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !quit; i++) Frame();
        }

        // Real time at 50 frames a second with the keyboard, until Escape.
        public static void Run()
        {
            new Thread(ReadKeys) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            for (long frame = 1; !quit; frame++)
            {
                Frame();
                long wait = frame * 20 - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }

        public static void Reset()
        {
            objects.Clear();
            assets.Clear();
            toDestroy.Clear();
            routines.Clear();
            Input.presses.Clear();
            Input.down.Clear();
            Input.heldUntil.Clear();
            loaded = quit = false;
            frameCount = 0;
            Time.time = 0;
            Mirror.NetworkServer.Reset();
            Mirror.NetworkManager.singleton = null;
        }

        static void ReadKeys()
        {
            while (true)
            {
                KeyCode key;
                if (!Console.IsInputRedirected)
                {
                    var info = Console.ReadKey(true);
                    key = info.Key == ConsoleKey.Spacebar ? KeyCode.Space : Parse(info.Key.ToString());
                }
                else
                {
                    int c = Console.In.Read();
                    if (c < 0) return;
                    key = c == ' ' ? KeyCode.Space : c == 27 ? KeyCode.Escape : char.IsLetter((char)c) ? Parse(char.ToUpperInvariant((char)c).ToString()) : KeyCode.None;
                }
                if (key != KeyCode.None) Press(key, KeyHoldSeconds);
            }
        }

        static KeyCode Parse(string name) => Enum.TryParse(name, out KeyCode key) && Enum.IsDefined(key) ? key : KeyCode.None;

        static void Frame()
        {
            Input.BeginFrame();
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Quit();
                return;
            }
            foreach (var behaviour in Behaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            var running = Behaviours().Where(b => b.started).ToList();
            // There is exactly one FixedUpdate and one physics step per frame, each of 0.02
            // seconds, while Unity runs as many fixed steps as real time has advanced, which can
            // be none or several in one frame.
            foreach (var behaviour in running) Call(behaviour, "FixedUpdate");
            foreach (var body in objects.ToList().SelectMany(o => o.components.OfType<Rigidbody2D>()).Where(b => b.simulated))
            {
                body.position += body.linearVelocity * Time.fixedDeltaTime;
                body.linearVelocity *= 1 / (1 + Time.fixedDeltaTime * body.linearDamping);
            }
            foreach (var behaviour in running) Call(behaviour, "Update");
            foreach (var routine in routines.ToList())
                if (routine.frame <= frameCount && routine.time <= Time.time) Advance(routine);
            Flush();
            frameCount++;
            Time.time += Time.deltaTime;
        }

        static void Quit()
        {
            foreach (var behaviour in Behaviours()) Call(behaviour, "OnApplicationQuit");
            Flush();
            quit = true;
        }

        static List<MonoBehaviour> Behaviours() =>
            objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToList();

        internal static void Wake(Component component)
        {
            if (!loaded || component.gameObject.isAsset || component is not MonoBehaviour behaviour || behaviour.awake) return;
            behaviour.awake = true;
            Call(behaviour, "Awake");
        }

        // Unity calls the script's methods by name, private ones too; an exception is logged and play goes on.
        static void Call(MonoBehaviour behaviour, string method)
        {
            if (behaviour == null) return;
            try
            {
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine { owner = owner, body = body };
            routines.Add(routine);
            Advance(routine);
        }

        static void Advance(Routine routine)
        {
            bool more = false;
            try
            {
                more = routine.owner != null && routine.body.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            if (!more)
            {
                routines.Remove(routine);
                return;
            }
            routine.frame = frameCount + 1;
            // Any yielded value other than WaitForSeconds waits one frame, including a yielded
            // IEnumerator, which Unity would run as a nested coroutine and wait on until it
            // finishes.
            routine.time = routine.body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0;
        }

        static void Flush()
        {
            foreach (var obj in toDestroy.ToList()) DestroyNow(obj);
            toDestroy.Clear();
        }

        internal static void DestroyNow(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.components.ForEach(c => c.destroyed = true);
                objects.Remove(gameObject);
            }
            else if (obj is Component component)
                component.gameObject.components.Remove(component);
        }
    }
}
