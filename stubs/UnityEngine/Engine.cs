// Stand-in for the Unity engine: the frame loop, time, logging, preferences and the plain
// engine types (canvas, sprites, fonts, audio) that the game calls. Nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// The player's side of the engine: the scene's objects, one frame at a time. Not part of
    /// the engine's own surface; the player program drives it.
    /// </summary>
    public static class Engine
    {
        public const float ScreenWidth = 1920f;
        public const float ScreenHeight = 1080f;

        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        static readonly List<Object> PendingDestroys = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static IReadOnlyList<GameObject> RootObjects => Roots;

        /// <summary>Empties the scene and resets time, input, audio and the quit request.</summary>
        public static void Reset()
        {
            Roots.Clear();
            Behaviours.Clear();
            PendingDestroys.Clear();
            Time.frameCount = 0;
            Time.time = 0f;
            AudioListener.volume = 1f;
            Application.quitRequested = false;
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
        }

        public static void RunFrame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            InputSystem.Keyboard.current.BeginFrame();

            foreach (Behaviour b in Behaviours.ToList())
            {
                if (!b.destroyed && b.awoken && !b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }

            foreach (Behaviour b in Behaviours.ToList())
            {
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Call(b, "Update");
            }

            foreach (MonoBehaviour mb in Behaviours.OfType<MonoBehaviour>().ToList())
            {
                foreach (Coroutine co in mb.coroutines.ToList())
                {
                    if (co.Ready) co.Step();
                }
            }

            foreach (Object obj in PendingDestroys.ToList()) DestroyNow(obj);
            PendingDestroys.Clear();
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!PendingDestroys.Contains(obj)) PendingDestroys.Add(obj);
        }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) go.transform.PropagateActive(false);
                go.transform.DetachFromParent();
                MarkDestroyed(go);
            }
            else obj.destroyed = true;
        }

        static void MarkDestroyed(GameObject go)
        {
            foreach (Component c in go.Components.ToList()) DestroyComponent(c);
            go.destroyed = true;
            foreach (Transform child in go.transform.children.ToList()) MarkDestroyed(child.gameObject);
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b) Behaviours.Remove(b);
            c.destroyed = true;
        }

        /// <summary>Calls a message method such as Awake or Update, whatever its access.</summary>
        internal static void Call(Behaviour target, string method)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Methods[(type, method)] = info;
            }
            if (info == null) return;
            try
            {
                info.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException?.ToString());
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame advances exactly 0.02 seconds here, while Unity's deltaTime is the measured
        /// length of the last frame.
        /// </summary>
        public static float deltaTime => 0.02f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Application
    {
        /// <summary>Set by Quit; the player ends when it sees it.</summary>
        public static bool quitRequested { get; internal set; }

        public static void Quit() => quitRequested = true;
    }

    /// <summary>Kept in the file that the player names in <see cref="path"/>.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _values;
        static string _path;

        public static string path
        {
            get => _path;
            set
            {
                _path = value;
                _values = null;
            }
        }

        static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = _path != null && File.Exists(_path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))
                    : new Dictionary<string, string>();
                return _values;
            }
        }

        /// <summary>
        /// Ints are stored as text in the same map as strings, so GetInt also parses a value set by
        /// SetString; Unity keeps the two types apart and returns the default.
        /// </summary>
        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue;
        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString();
        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            if (_path != null) File.WriteAllText(_path, JsonSerializer.Serialize(Values));
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// Does nothing here; Unity recalculates the layout of every canvas.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the result is always true; Unity returns false when the point
        /// cannot be mapped onto the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.ScreenToLocal(screenPoint);
            return true;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextureFormat { RGBA32 }

    public class Font : Object { }

    public class Material : Object { }

    public class Texture2D : Object
    {
        readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        /// <summary>
        /// Coordinates index the array directly: an x past the width reads the next row, and a
        /// point past the end throws; Unity clamps or wraps them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public void Apply() { }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
            for (int i = 0; i < blockWidth; i++)
                block[j * blockWidth + i] = GetPixel(x + i, y + j);
            return block;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        /// <summary>
        /// The pivot is dropped here; Unity's Create keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class AudioClip : Object
    {
        /// <summary>
        /// Always 0 here; Unity gives the clip's length in seconds.
        /// </summary>
        public float length { get; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// No sound plays, and isPlaying stays true until Stop even for a clip that would have
        /// ended; Unity clears it when playback finishes.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) { }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }
}
