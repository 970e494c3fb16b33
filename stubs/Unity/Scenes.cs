// Stand-in of Unity's scene API: scenes of GameObjects, Transforms and components kept in memory, saved to and opened from JSON scene files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
    }

    public partial class Light : Component { }

    /// <summary>
    /// A GameObject made with "new" joins the active scene as a root object; its Transform is its first component.
    /// </summary>
    public partial class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
            scene = SceneManager.GetActiveScene();
            scene.Roots.Add(this);
        }

        public Transform transform { get; }

        public Scene scene { get; internal set; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>A Transform, an abstract type or the Component base cannot be added: logs the error and returns null.</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType.IsAbstract || componentType == typeof(Component) || (componentType == typeof(Transform) && transform != null))
            {
                Debug.LogError($"Can't add component '{componentType.Name}' to {name}.");
                return null;
            }
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : Component => _components.OfType<T>().ToArray();

        /// <summary>The active object with this name, or at this hierarchy path, in the active scene.</summary>
        public static GameObject Find(string name)
        {
            var roots = SceneManager.GetActiveScene().Roots;
            if (name.Contains('/'))
            {
                string[] parts = name.Trim('/').Split(new[] { '/' }, 2);
                var root = roots.FirstOrDefault(r => r.name == parts[0]);
                var found = parts.Length == 1 ? root : root?.transform.Find(parts[1])?.gameObject;
                return found != null && found.activeInHierarchy ? found : null;
            }
            return roots.SelectMany(r => r.transform.SelfAndDescendants()).Select(t => t.gameObject).FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        protected override void OnDestroy() => transform.SetParent(null, false, attach: false);
    }

    /// <summary>
    /// Position, euler angles and scale are kept local to the parent, as the inspector shows them.
    /// </summary>
    public partial class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localEulerAngles;

        public Transform parent { get; private set; }

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Unity keeps euler angles in [0, 360).</summary>
        public Vector3 localEulerAngles
        {
            get => _localEulerAngles;
            set => _localEulerAngles = new Vector3(Wrap(value.x), Wrap(value.y), Wrap(value.z));
        }

        private static float Wrap(float angle) => (angle % 360f + 360f) % 360f;

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        /// <summary>
        /// worldPositionStays is ignored in this stub: local position, rotation and scale always
        /// stay as they are, whereas Unity, when it is true, changes them so the world pose is
        /// kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays) => SetParent(newParent, worldPositionStays, attach: true);

        internal void SetParent(Transform newParent, bool worldPositionStays, bool attach)
        {
            if (parent != null) parent._children.Remove(this); else gameObject.scene.Roots.Remove(gameObject);
            parent = newParent;
            if (!attach) return;
            if (newParent != null)
            {
                newParent._children.Add(this);
                gameObject.scene = newParent.gameObject.scene;
            }
            else
            {
                gameObject.scene.Roots.Add(gameObject);
            }
        }

        /// <summary>The child at this path of names below this transform, inactive ones included.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current?._children.FirstOrDefault(c => c.gameObject.name == part);
            }
            return current;
        }

        internal IEnumerable<Transform> SelfAndDescendants() => new[] { this }.Concat(_children.SelectMany(c => c.SelfAndDescendants()));
    }
}

namespace UnityEngine.SceneManagement
{
    public partial class Scene
    {
        internal readonly List<GameObject> Roots = new List<GameObject>();

        public string name => Path.GetFileNameWithoutExtension(path);

        public string path { get; internal set; } = "";

        public bool isDirty { get; internal set; }

        public int rootCount => Roots.Count;

        public GameObject[] GetRootGameObjects() => Roots.ToArray();
    }

    public static partial class SceneManager
    {
        internal static Scene Active = new Scene();

        public static Scene GetActiveScene() => Active;
    }
}

namespace UnityEditor.SceneManagement
{
    using UnityEngine;

    public enum NewSceneSetup { EmptyScene }

    public enum NewSceneMode { Single }

    public enum OpenSceneMode { Single }

    /// <summary>
    /// Scene files are JSON: each root object with its active flag, local transform, added component types and children.
    /// </summary>
    public static partial class EditorSceneManager
    {
        public static Scene NewScene(NewSceneSetup setup, NewSceneMode mode = NewSceneMode.Single)
        {
            SceneManager.Active = new Scene();
            return SceneManager.Active;
        }

        /// <summary>Unity reports a scene file that does not exist with an ArgumentException.</summary>
        public static Scene OpenScene(string scenePath, OpenSceneMode mode = OpenSceneMode.Single)
        {
            if (!File.Exists(scenePath))
            {
                throw new ArgumentException($"Scene file not found: '{scenePath}'.");
            }
            var scene = new Scene { path = scenePath.Replace('\\', '/') };
            SceneManager.Active = scene;
            // Unity stores scene files as YAML; this stub reads and writes its own JSON layout
            // instead, so it cannot open scenes saved by Unity.
            foreach (JObject root in JObject.Parse(File.ReadAllText(scenePath))["roots"])
            {
                Read(root, null);
            }
            return scene;
        }

        /// <summary>Saves to dstScenePath (the scene then lives there), or to the scene's own path; false when neither is set or the file cannot be written.</summary>
        public static bool SaveScene(Scene scene, string dstScenePath = "", bool saveAsCopy = false)
        {
            string target = string.IsNullOrEmpty(dstScenePath) ? scene.path : dstScenePath.Replace('\\', '/');
            if (string.IsNullOrEmpty(target))
            {
                return false;
            }
            try
            {
                var json = new JObject { ["roots"] = new JArray(scene.Roots.Select(r => Write(r.transform))) };
                File.WriteAllText(target, json.ToString(Formatting.Indented));
            }
            catch (IOException e)
            {
                Debug.LogError($"Saving scene '{target}' failed: {e.Message}");
                return false;
            }
            if (!saveAsCopy)
            {
                scene.path = target;
                scene.isDirty = false;
            }
            return true;
        }

        public static bool MarkSceneDirty(Scene scene)
        {
            scene.isDirty = true;
            return true;
        }

        private static JObject Write(Transform transform)
        {
            var go = transform.gameObject;
            return new JObject
            {
                ["name"] = go.name,
                ["active"] = go.activeSelf,
                ["position"] = new JArray(transform.localPosition.x, transform.localPosition.y, transform.localPosition.z),
                ["rotation"] = new JArray(transform.localEulerAngles.x, transform.localEulerAngles.y, transform.localEulerAngles.z),
                ["scale"] = new JArray(transform.localScale.x, transform.localScale.y, transform.localScale.z),
                ["components"] = new JArray(go.GetComponents<Component>().Skip(1).Select(c => c.GetType().FullName)),
                ["children"] = new JArray(transform.Cast<Transform>().Select(Write))
            };
        }

        private static void Read(JObject json, Transform parent)
        {
            var go = new GameObject((string)json["name"]);
            go.SetActive((bool)json["active"]);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = ToVector3(json["position"]);
            go.transform.localEulerAngles = ToVector3(json["rotation"]);
            go.transform.localScale = ToVector3(json["scale"]);
            foreach (string typeName in json["components"])
            {
                go.AddComponent(typeof(Component).Assembly.GetType(typeName));
            }
            foreach (JObject child in json["children"])
            {
                Read(child, go.transform);
            }
        }

        private static Vector3 ToVector3(JToken token) => new Vector3((float)token[0], (float)token[1], (float)token[2]);
    }
}
