// Stand-in of Unity's engine core (UnityEngine): objects, logging, application, time, maths and colour types, player prefs.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = System.Threading.Interlocked.Increment(ref _lastInstanceId);

        public string name { get; set; }

        public int GetInstanceID() => _instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>
        /// Here this only calls OnDestroy, and the object stays usable afterwards; Unity destroys
        /// the object so that it then compares equal to null, and Destroy waits until the end of
        /// the current frame.
        /// </summary>
        public static void DestroyImmediate(Object obj) => obj?.OnDestroy();

        public static void Destroy(Object obj) => obj?.OnDestroy();

        protected virtual void OnDestroy() { }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);

        public static void LogWarning(object message) => Write(message, LogType.Warning);

        public static void LogError(object message) => Write(message, LogType.Error);

        private static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            string line = type == LogType.Log ? text : $"{type}: {text}";
            Console.WriteLine(line.Replace("\n", " | "));
            Application.RaiseLogMessage(text, Environment.StackTrace, type);
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, WindowsEditor = 7, LinuxEditor = 16 }

    public enum SystemLanguage { English = 10, Unknown = 42 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>The project's Assets folder: the current folder is the project folder.</summary>
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");

        /// <summary>
        /// The platform, version and language are fixed here whatever the host machine is, while
        /// Unity reports the real ones.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxEditor;

        public static string unityVersion => "2022.3.0f1";

        public static SystemLanguage systemLanguage => SystemLanguage.English;

        public static int targetFrameRate { get; set; } = -1;

        public static bool isPlaying { get; internal set; }

        /// <summary>
        /// This only prints the address; Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine($"[OpenURL] {url}");

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static partial class Time
    {
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static int renderedFrameCount => frameCount;
        public static float time { get; internal set; }
        public static float realtimeSinceStartup => (float)(DateTime.UtcNow - Started).TotalSeconds;
        internal static readonly DateTime Started = DateTime.UtcNow;
    }

    public static partial class Screen
    {
        /// <summary>
        /// The screen size and dpi are fixed here, while Unity reports the real display.
        /// </summary>
        public static float dpi => 96f;
        public static int width => 1920;
        public static int height => 1080;
    }

    public static partial class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public partial class AnimationCurve
    {
        private readonly float _timeStart, _valueStart, _timeEnd, _valueEnd;

        private AnimationCurve(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            _timeStart = timeStart; _valueStart = valueStart; _timeEnd = timeEnd; _valueEnd = valueEnd;
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(timeStart, valueStart, timeEnd, valueEnd);

        public float Evaluate(float time)
        {
            float t = _timeEnd == _timeStart ? 1f : Mathf.Clamp01((time - _timeStart) / (_timeEnd - _timeStart));
            return Mathf.Lerp(_valueStart, _valueEnd, t * t * (3f - 2f * t));
        }
    }

    public partial struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public partial struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center
        {
            get => new Vector2(x + width / 2f, y + height / 2f);
            set { x = value.x - width / 2f; y = value.y - height / 2f; }
        }
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public partial struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public partial struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => $"{ToByte(color.r):X2}{ToByte(color.g):X2}{ToByte(color.b):X2}";

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            // Hex colours start with '#', as in HTML.
            string hex = htmlString != null && htmlString.StartsWith("#") ? htmlString.Substring(1) : null;
            // Only "#" followed by 6 or 8 hex digits parses here; Unity also accepts the 3- and
            // 4-digit forms and colour names such as "red".
            if (hex == null || (hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint value))
            {
                return false;
            }
            if (hex.Length == 6)
            {
                value = (value << 8) | 0xFF;
            }
            color = new Color((value >> 24 & 0xFF) / 255f, (value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }

        private static int ToByte(float channel) => (int)Math.Round(Mathf.Clamp01(channel) * 255f);
    }

    public static partial class LayerMask
    {
        /// <summary>Built-in layers as Unity names them; the rest are empty until named.</summary>
        internal static readonly string[] Names = BuiltInLayers();

        private static string[] BuiltInLayers()
        {
            var names = new string[32];
            for (int i = 0; i < names.Length; i++) names[i] = "";
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public partial class Texture : Object { }

    public partial class Texture2D : Texture
    {
        public int width { get; }
        public int height { get; }
        private readonly Color[] _pixels;

        internal Texture2D() : this(1, 1) { }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>
        /// Nothing is uploaded here; in Unity, Apply sends the pixels set with SetPixel to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public partial class Font : Object
    {
        /// <summary>
        /// No font is loaded and the size is ignored here; Unity builds a real font from the OS
        /// font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public partial class Material : Object { }

    /// <summary>
    /// Player preferences: int, float and string values are kept apart as Unity keeps them, and are written to a
    /// JSON file under $HOME/.config/unity3d/ on Save() (and read back at start).
    /// </summary>
    public static partial class PlayerPrefs
    {
        private static readonly Dictionary<string, object> Values = Load();

        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "PlayerPrefs.json");

        private static Dictionary<string, object> Load()
        {
            var values = new Dictionary<string, object>();
            if (File.Exists(FilePath))
            {
                foreach (var property in JObject.Parse(File.ReadAllText(FilePath)).Properties())
                {
                    var entry = (JObject)property.Value;
                    values[property.Name] = (string)entry["type"] switch
                    {
                        "int" => (int)entry["value"],
                        "float" => (float)entry["value"],
                        _ => (string)entry["value"]
                    };
                }
            }
            return values;
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key) => Values.Remove(key);

        public static void DeleteAll() => Values.Clear();

        public static void SetInt(string key, int value) => Values[key] = value;

        public static void SetFloat(string key, float value) => Values[key] = value;

        public static void SetString(string key, string value) => Values[key] = value;

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        /// <summary>
        /// Values reach the file only when Save is called here; Unity also writes them when the
        /// application quits.
        /// </summary>
        public static void Save()
        {
            var json = new JObject();
            foreach (var pair in Values)
            {
                string type = pair.Value is int ? "int" : pair.Value is float ? "float" : "string";
                json[pair.Key] = new JObject { ["type"] = type, ["value"] = JToken.FromObject(pair.Value) };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, json.ToString(Formatting.Indented));
        }
    }
}
