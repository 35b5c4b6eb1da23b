// Stand-in for the Unity engine: values, engine services, assets and audio, as the launcher's
// scripts use them. No drawing and no sound.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct RectInt
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public enum FullScreenMode { Windowed }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { UpperLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Overflow }
    public enum VerticalWrapMode { Overflow }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum AudioType { UNKNOWN }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static FullScreenMode fullScreenMode { get; private set; }

        /// <summary>
        /// Applies at once, whereas in Unity the switch takes effect only when the current frame
        /// ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Counts from when the Time class first starts its clock, not from player start as in
        /// Unity.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)_clock.Elapsed.TotalSeconds; } }
    }

    public static class Application
    {
        public static event Action quitting;
        /// <summary>
        /// Only raises quitting, whereas Unity's player also shuts down.
        /// </summary>
        public static void Quit() { quitting?.Invoke(); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }
    }

    /// <summary>JSON over public fields, case-sensitive, unknown fields ignored.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// IncludeFields still lets public properties serialize, which Unity's JsonUtility skips,
        /// and malformed JSON throws JsonException here rather than Unity's ArgumentException.
        /// </summary>
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, _options); }
        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), _options); }
    }

    /// <summary>Loads from the Resources folder beside the built program: a TextAsset from a
    /// .bytes file, a Texture2D from a .png; anything else, or no file, gives null.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (typeof(T) == typeof(TextAsset) && File.Exists(file + ".bytes"))
                return (T)(Object)new TextAsset(File.ReadAllBytes(file + ".bytes"));
            if (typeof(T) != typeof(Texture2D) || !File.Exists(file + ".png")) return null;
            Texture2D tex = new Texture2D(2, 2);
            return tex.LoadImage(File.ReadAllBytes(file + ".png")) ? (T)(Object)tex : null;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes) { this.bytes = bytes; }
        public byte[] bytes { get; private set; }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font { name = fontname }; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        /// <summary>Accepts a PNG and takes its size from its header; false for anything else.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            // Unity also takes JPEG and decodes the pixels; here only the width and height are
            // read from the PNG header.
            width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class AudioClip : Object
    {
        internal AudioClip(byte[] data) { this.data = data; }
        internal byte[] data { get; private set; }
    }

    public class AudioSource : Behaviour
    {
        private float _volume = 1f;
        public AudioClip clip;
        public bool playOnAwake = true;
        public bool loop;
        public bool isPlaying { get; private set; }
        public float volume { get { return _volume; } set { _volume = Mathf.Clamp01(value); } }

        /// <summary>
        /// isPlaying stays true until Stop, even for a clip that would have ended; Unity clears it
        /// when a non-looping clip finishes.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}
