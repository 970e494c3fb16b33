// Stand-in of Unity's editor API (UnityEditor): editor loop, preferences, asset database, menu items, build targets, player settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializeOnLoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class InitializeOnLoadMethodAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class MenuItemAttribute : Attribute
    {
        public string menuItem;

        public MenuItemAttribute(string itemName) { menuItem = itemName; }
    }

    public static partial class EditorApplication
    {
        public delegate void CallbackFunction();

        public static CallbackFunction delayCall;
        public static CallbackFunction update;
        public static event Action quitting;

        public static bool isPlaying { get; set; }
        public static bool isPaused { get; set; }
        /// <summary>
        /// Fixed at false here, because nothing compiles in this stub; in Unity it is true while
        /// scripts are compiling.
        /// </summary>
        public static bool isCompiling => false;
        public static double timeSinceStartup => Time.realtimeSinceStartup;

        /// <summary>Runs the static method that carries [MenuItem(menuItemPath)] in the loaded assemblies.</summary>
        public static bool ExecuteMenuItem(string menuItemPath)
        {
            // Only assemblies built against the editor API can carry menu items.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine")))
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                {
                    foreach (var attribute in method.GetCustomAttributes<MenuItemAttribute>(false))
                    {
                        if (StripHotkey(attribute.menuItem) == menuItemPath && method.GetParameters().Length == 0)
                        {
                            method.Invoke(null, null);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>A menu path's last word is its hotkey when it starts with %, #, &amp; or _.</summary>
        private static string StripHotkey(string path)
        {
            int space = path.LastIndexOf(' ');
            return space > 0 && "%#&_".Contains(path[space + 1]) ? path.Substring(0, space) : path;
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static partial class AssemblyReloadEvents
    {
        public delegate void AssemblyReloadCallback();

        public static event AssemblyReloadCallback beforeAssemblyReload;

        internal static void RaiseBeforeAssemblyReload() => beforeAssemblyReload?.Invoke();
    }

    /// <summary>
    /// Editor preferences, persisted to a JSON file under $HOME/.local/share/unity3d/ on every set.
    /// </summary>
    public static partial class EditorPrefs
    {
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "unity3d", "EditorPrefs.json");
        private static readonly JObject Values = File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key) { Values.Remove(key); Save(); }

        public static int GetInt(string key, int defaultValue = 0) => Values[key]?.Type == JTokenType.Integer ? (int)Values[key] : defaultValue;

        public static bool GetBool(string key, bool defaultValue = false) => Values[key]?.Type == JTokenType.Boolean ? (bool)Values[key] : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) => Values[key]?.Type == JTokenType.Float ? (float)Values[key] : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Values[key]?.Type == JTokenType.String ? (string)Values[key] : defaultValue;

        public static void SetInt(string key, int value) { Values[key] = value; Save(); }

        public static void SetBool(string key, bool value) { Values[key] = value; Save(); }

        public static void SetFloat(string key, float value) { Values[key] = value; Save(); }

        public static void SetString(string key, string value) { Values[key] = value; Save(); }

        private static void Save()
        {
            lock (Values)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, Values.ToString(Formatting.Indented));
            }
        }
    }

    public static partial class EditorUtility
    {
        /// <summary>
        /// No dialog is shown and the OK choice is always reported here; in Unity the dialog is
        /// modal and the result is the button the user pressed.
        /// </summary>
        public static bool DisplayDialog(string title, string message, string ok, string cancel = "")
        {
            Console.WriteLine($"[Dialog] {title}: {message}".Replace("\n", " | "));
            return true;
        }

        /// <summary>
        /// In this stub the asset file is rewritten at once, so SaveAssets has nothing left to do;
        /// Unity only marks the object and writes it on SaveAssets.
        /// </summary>
        public static void SetDirty(Object target) => AssetDatabase.MarkDirty(target);
    }

    public enum Tool { View = 0, Move = 1, Rotate = 2, Scale = 3, Rect = 5, Transform = 6, Custom = 7, None = -1 }

    public static partial class Tools
    {
        public static Tool current { get; set; } = Tool.Move;
    }

    public partial class DefaultAsset : Object { }

    public partial class MonoScript : Object { }

    public partial class SceneAsset : Object { }

    /// <summary>
    /// The asset database, working on the files of the project folder (the current folder). Objects given to
    /// CreateAsset are kept in memory and written as small JSON files that name their type.
    /// </summary>
    public static partial class AssetDatabase
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        private static readonly Dictionary<string, string> GuidPaths = new Dictionary<string, string>();

        private static string FullPath(string path) => Path.Combine(Directory.GetCurrentDirectory(), path);

        private static string Normalize(string path) => path.Replace('\\', '/').TrimEnd('/');

        public static void CreateAsset(Object asset, string path)
        {
            path = Normalize(path);
            string folder = Path.GetDirectoryName(FullPath(path));
            if (!Directory.Exists(folder))
            {
                throw new UnityException($"Couldn't create asset file because the folder {Path.GetDirectoryName(path)} doesn't exist");
            }
            asset.name = Path.GetFileNameWithoutExtension(path);
            Assets[path] = asset;
            Write(path, asset);
        }

        /// <summary>
        /// The file is Json.NET's serialization of the object with a leading "$type" property;
        /// Unity writes assets as YAML.
        /// </summary>
        private static void Write(string path, Object asset)
        {
            var json = JObject.FromObject(asset);
            json.AddFirst(new JProperty("$type", asset.GetType().FullName));
            File.WriteAllText(FullPath(path), json.ToString(Formatting.Indented));
        }

        internal static void MarkDirty(Object target)
        {
            string path = GetAssetPath(target);
            if (path != "")
            {
                Write(path, target);
            }
        }

        public static void SaveAssets() { }

        public static void Refresh() { }

        public static void ImportAsset(string path) { }

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object => LoadAssetAtPath(assetPath, typeof(T)) as T;

        public static Object LoadAssetAtPath(string assetPath, Type type)
        {
            string path = Normalize(assetPath ?? "");
            if (!Assets.TryGetValue(path, out var asset))
            {
                asset = Read(path);
                if (asset == null)
                {
                    return null;
                }
                Assets[path] = asset;
            }
            return type.IsInstanceOfType(asset) ? asset : null;
        }

        private static Object Read(string path)
        {
            string full = FullPath(path);
            if (Directory.Exists(full))
            {
                return new DefaultAsset { name = Path.GetFileName(path) };
            }
            if (!File.Exists(full))
            {
                return null;
            }
            Type type = MainType(path);
            Object asset = null;
            if (type == null)
            {
                try
                {
                    var json = JObject.Parse(File.ReadAllText(full));
                    type = FindType((string)json["$type"]);
                    asset = (Object)json.ToObject(type);
                }
                catch (Exception)
                {
                    type = typeof(DefaultAsset);
                }
            }
            // For a .png or .jpg this gives a blank 1×1 Texture2D through its internal
            // constructor, and the image is never read; Unity imports the real pixels and size.
            // For a .ttf or .otf it gives an unloaded Font.
            asset ??= (Object)Activator.CreateInstance(type, true);
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        /// <summary>The type of a file that was not made by CreateAsset, from its extension; null for an asset file.</summary>
        private static Type MainType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".asset": case ".mat": case ".physicmaterial": case ".physicsmaterial2d": return null;
                case ".png": case ".jpg": return typeof(Texture2D);
                case ".ttf": case ".otf": return typeof(Font);
                case ".cs": return typeof(MonoScript);
                case ".unity": return typeof(SceneAsset);
                default: return typeof(DefaultAsset);
            }
        }

        private static Type FindType(string fullName) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null) ?? typeof(DefaultAsset);

        public static string GetAssetPath(Object asset) => Assets.FirstOrDefault(pair => ReferenceEquals(pair.Value, asset)).Key ?? "";

        public static string AssetPathToGUID(string path)
        {
            path = Normalize(path);
            if (!File.Exists(FullPath(path)) && !Directory.Exists(FullPath(path)))
            {
                return "";
            }
            // Here the GUID is a hash of the path, so an asset moved with MoveAsset gets a new
            // one, and GUIDToAssetPath only knows GUIDs made in this process. Unity keeps the GUID
            // in the .meta file, so it stays with the asset when the asset moves.
            string guid = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(path))).ToLowerInvariant();
            GuidPaths[guid] = path;
            return guid;
        }

        public static string GUIDToAssetPath(string guid) => GuidPaths.TryGetValue(guid ?? "", out var path) ? path : "";

        /// <summary>"t:Type" words match the asset's type (or a base type) by name, other words its file name.</summary>
        public static string[] FindAssets(string filter, string[] searchInFolders = null)
        {
            var words = (filter ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var typeNames = words.Where(w => w.StartsWith("t:")).Select(w => w.Substring(2)).ToList();
            var nameWords = words.Where(w => !w.StartsWith("t:")).ToList();
            var results = new List<string>();
            foreach (string folder in searchInFolders ?? new[] { "Assets" })
            {
                if (!Directory.Exists(FullPath(folder)))
                {
                    continue;
                }
                foreach (string full in Directory.EnumerateFileSystemEntries(FullPath(folder), "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                {
                    string path = Normalize(Path.GetRelativePath(Directory.GetCurrentDirectory(), full));
                    string name = Path.GetFileNameWithoutExtension(path);
                    if (!nameWords.All(w => name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    if (typeNames.Count > 0)
                    {
                        var asset = LoadAssetAtPath<Object>(path);
                        var types = new List<string>();
                        for (var t = asset?.GetType(); t != null; t = t.BaseType) types.Add(t.Name);
                        if (!typeNames.Any(types.Contains))
                        {
                            continue;
                        }
                    }
                    results.Add(AssetPathToGUID(path));
                }
            }
            return results.ToArray();
        }

        public static bool IsValidFolder(string path) => Normalize(path ?? "").Split('/')[0] is "Assets" or "Packages" && Directory.Exists(FullPath(Normalize(path)));

        public static string CreateFolder(string parentFolder, string newFolderName)
        {
            if (!IsValidFolder(parentFolder))
            {
                Debug.LogError($"Parent directory must exist before creating a folder: {parentFolder}");
                return "";
            }
            string path = Normalize(parentFolder) + "/" + newFolderName;
            // When the folder already exists, this reuses it and returns its GUID; Unity instead
            // makes a new folder with a unique name.
            Directory.CreateDirectory(FullPath(path));
            return AssetPathToGUID(path);
        }

        /// <summary>Returns an empty string when the move worked, else the error.</summary>
        public static string MoveAsset(string oldPath, string newPath)
        {
            oldPath = Normalize(oldPath);
            newPath = Normalize(newPath);
            string from = FullPath(oldPath), to = FullPath(newPath);
            if (!File.Exists(from) && !Directory.Exists(from))
            {
                return $"Source asset not found: {oldPath}";
            }
            if (File.Exists(to) || Directory.Exists(to))
            {
                return $"Destination path name does already exist: {newPath}";
            }
            if (!Directory.Exists(Path.GetDirectoryName(to)))
            {
                return $"Parent directory is not in asset database: {Path.GetDirectoryName(newPath)}";
            }
            if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
            foreach (string key in Assets.Keys.Where(k => k == oldPath || k.StartsWith(oldPath + "/")).ToList())
            {
                Assets.Remove(key, out var asset);
                string moved = newPath + key.Substring(oldPath.Length);
                asset.name = Path.GetFileNameWithoutExtension(moved);
                Assets[moved] = asset;
            }
            return "";
        }

        public static bool DeleteAsset(string path)
        {
            path = Normalize(path ?? "");
            string full = FullPath(path);
            foreach (string key in Assets.Keys.Where(k => k == path || k.StartsWith(path + "/")).ToList())
            {
                Assets.Remove(key);
            }
            if (Directory.Exists(full)) { Directory.Delete(full, true); return true; }
            if (File.Exists(full)) { File.Delete(full); return true; }
            return false;
        }
    }

    public enum BuildTarget
    {
        StandaloneOSX = 2,
        StandaloneWindows = 5,
        iOS = 9,
        Android = 13,
        StandaloneWindows64 = 19,
        WebGL = 20,
        WSAPlayer = 21,
        StandaloneLinux64 = 24,
        PS4 = 31,
        XboxOne = 33,
        tvOS = 37,
        Switch = 38,
        NoTarget = -2
    }

    public enum BuildTargetGroup { Unknown = 0, Standalone = 1, iOS = 4, Android = 7, WebGL = 13, WSA = 14, PS4 = 19, XboxOne = 21, tvOS = 25, Switch = 27 }

    public static partial class BuildPipeline
    {
        public static BuildTargetGroup GetBuildTargetGroup(BuildTarget platform)
        {
            switch (platform)
            {
                case BuildTarget.StandaloneOSX: case BuildTarget.StandaloneWindows: case BuildTarget.StandaloneWindows64: case BuildTarget.StandaloneLinux64: return BuildTargetGroup.Standalone;
                case BuildTarget.iOS: return BuildTargetGroup.iOS;
                case BuildTarget.Android: return BuildTargetGroup.Android;
                case BuildTarget.WebGL: return BuildTargetGroup.WebGL;
                case BuildTarget.WSAPlayer: return BuildTargetGroup.WSA;
                case BuildTarget.PS4: return BuildTargetGroup.PS4;
                case BuildTarget.XboxOne: return BuildTargetGroup.XboxOne;
                case BuildTarget.tvOS: return BuildTargetGroup.tvOS;
                case BuildTarget.Switch: return BuildTargetGroup.Switch;
                default: return BuildTargetGroup.Unknown;
            }
        }

        /// <summary>Only the standalone players are installed in this editor.</summary>
        public static bool IsBuildTargetSupported(BuildTargetGroup buildTargetGroup, BuildTarget target) => buildTargetGroup == BuildTargetGroup.Standalone && GetBuildTargetGroup(target) == BuildTargetGroup.Standalone;
    }

    public static partial class EditorUserBuildSettings
    {
        public static BuildTarget activeBuildTarget { get; private set; } = BuildTarget.StandaloneLinux64;

        public static bool SwitchActiveBuildTarget(BuildTargetGroup targetGroup, BuildTarget target)
        {
            if (!BuildPipeline.IsBuildTargetSupported(targetGroup, target))
            {
                Debug.LogError($"Switching to {targetGroup}:{target} is disabled because the module is not installed");
                return false;
            }
            activeBuildTarget = target;
            return true;
        }
    }

    public static partial class PlayerSettings
    {
        public static string companyName { get; set; } = "DefaultCompany";
        public static string productName { get; set; } = "UnityProject";
        public static string bundleVersion { get; set; } = "0.1";
        public static ColorSpace colorSpace { get; set; } = ColorSpace.Gamma;
        public static bool useHDRDisplay { get; set; }
    }
}

namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
