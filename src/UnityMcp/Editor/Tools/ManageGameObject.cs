using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Creates, finds, modifies and deletes GameObjects of the active scene and adds components to them.
    /// Position, rotation (euler angles) and scale are local to the object's parent.
    /// </summary>
    public static class ManageGameObject
    {
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_gameobject",
            Description = "Manages GameObjects in the active scene: creates, finds, modifies and deletes them, and adds components. Targets are named by object name or hierarchy path (e.g., 'Parent/Child').",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", description = "The operation to perform.", @enum = new[] { "create", "find", "modify", "delete", "add_component" } },
                    target = new { type = "string", description = "The name or hierarchy path of the GameObject. Required for all actions except 'create'." },
                    name = new { type = "string", description = "The GameObject's name. Required for 'create'; renames it for 'modify'." },
                    parent = new { type = "string", description = "The hierarchy path of the parent; an empty string moves the object to the scene root. Used by 'create' and 'modify'." },
                    position = new { type = "array", items = new { type = "number" }, description = "The local position [x, y, z]. Used by 'create' and 'modify'." },
                    rotation = new { type = "array", items = new { type = "number" }, description = "The local rotation as euler angles [x, y, z]. Used by 'modify'." },
                    scale = new { type = "array", items = new { type = "number" }, description = "The local scale [x, y, z]. Used by 'modify'." },
                    active = new { type = "boolean", description = "Whether the GameObject is active. Used by 'modify'." },
                    componentType = new { type = "string", description = "The engine Component type to add (e.g., 'Light'). Required for 'add_component'." }
                },
                required = new[] { "action" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"]?.ToString();
            if (action != "create" && action != "find" && action != "modify" && action != "delete" && action != "add_component")
            {
                return Response.Error($"Unknown action: '{action}'. Supported actions are 'create', 'find', 'modify', 'delete', 'add_component'.");
            }

            try
            {
                if (action == "create")
                {
                    return CreateGameObject(@params);
                }

                string target = @params["target"]?.ToString();
                if (string.IsNullOrEmpty(target))
                {
                    return Response.Error($"Required parameter 'target' is missing for '{action}'.");
                }
                GameObject gameObject = FindGameObject(target);
                if (gameObject == null)
                {
                    return Response.Error($"GameObject '{target}' not found in the active scene.");
                }

                switch (action)
                {
                    case "find":
                        return Response.Success($"Found GameObject '{target}'.", Describe(gameObject));

                    case "modify":
                        return ModifyGameObject(gameObject, @params);

                    case "delete":
                        string path = GetPath(gameObject.transform);
                        UnityEngine.Object.DestroyImmediate(gameObject);
                        EditorSceneManager.MarkSceneDirty(SceneManager.GetActiveScene());
                        return Response.Success($"Deleted GameObject '{path}'.", new { path = path });

                    default:
                        return AddComponent(gameObject, @params["componentType"]?.ToString());
                }
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to {action} GameObject: {e.Message}");
            }
        }

        private static object CreateGameObject(JObject @params)
        {
            string name = @params["name"]?.ToString();
            if (string.IsNullOrEmpty(name))
            {
                return Response.Error("Required parameter 'name' is missing for 'create'.");
            }

            Transform parent = null;
            string parentPath = @params["parent"]?.ToString();
            if (!string.IsNullOrEmpty(parentPath))
            {
                parent = FindGameObject(parentPath)?.transform;
                if (parent == null)
                {
                    return Response.Error($"Parent '{parentPath}' not found in the active scene.");
                }
            }

            var gameObject = new GameObject(name);
            if (parent != null)
            {
                gameObject.transform.SetParent(parent, false);
            }
            if (@params["position"] != null)
            {
                gameObject.transform.localPosition = ToVector3(@params["position"]);
            }
            EditorSceneManager.MarkSceneDirty(SceneManager.GetActiveScene());
            return Response.Success($"Created GameObject '{GetPath(gameObject.transform)}'.", Describe(gameObject));
        }

        private static object ModifyGameObject(GameObject gameObject, JObject @params)
        {
            JToken parentToken = @params["parent"];
            if (parentToken != null)
            {
                string parentPath = parentToken.ToString();
                Transform parent = null;
                if (parentPath != "")
                {
                    parent = FindGameObject(parentPath)?.transform;
                    if (parent == null)
                    {
                        return Response.Error($"Parent '{parentPath}' not found in the active scene.");
                    }
                    for (Transform t = parent; t != null; t = t.parent)
                    {
                        if (t == gameObject.transform)
                        {
                            return Response.Error($"Cannot parent '{gameObject.name}' under itself or its own child '{parentPath}'.");
                        }
                    }
                }
                gameObject.transform.SetParent(parent, false);
            }
            if (@params["name"] != null)
            {
                gameObject.name = @params["name"].ToString();
            }
            if (@params["active"] != null)
            {
                gameObject.SetActive(@params["active"].ToObject<bool>());
            }
            if (@params["position"] != null)
            {
                gameObject.transform.localPosition = ToVector3(@params["position"]);
            }
            if (@params["rotation"] != null)
            {
                gameObject.transform.localEulerAngles = ToVector3(@params["rotation"]);
            }
            if (@params["scale"] != null)
            {
                gameObject.transform.localScale = ToVector3(@params["scale"]);
            }
            EditorSceneManager.MarkSceneDirty(SceneManager.GetActiveScene());
            return Response.Success($"Modified GameObject '{GetPath(gameObject.transform)}'.", Describe(gameObject));
        }

        private static object AddComponent(GameObject gameObject, string componentType)
        {
            if (string.IsNullOrEmpty(componentType))
            {
                return Response.Error("Required parameter 'componentType' is missing for 'add_component'.");
            }

            // The engine's Component types live in the UnityEngine assemblies.
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name.StartsWith("UnityEngine"))
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => typeof(Component).IsAssignableFrom(t) && (t.Name == componentType || t.FullName == componentType));
            if (type == null)
            {
                return Response.Error($"Component type '{componentType}' not found.");
            }

            if (gameObject.AddComponent(type) == null)
            {
                return Response.Error($"Could not add component '{componentType}' to '{gameObject.name}'.");
            }
            EditorSceneManager.MarkSceneDirty(SceneManager.GetActiveScene());
            return Response.Success($"Added component '{type.Name}' to '{gameObject.name}'.", Describe(gameObject));
        }

        /// <summary>
        /// Finds an object of the active scene, inactive ones included: a path containing '/' is
        /// followed from a root object, a plain name matches the first object with that name.
        /// </summary>
        private static GameObject FindGameObject(string target)
        {
            GameObject[] roots = SceneManager.GetActiveScene().GetRootGameObjects();
            if (target.Contains('/'))
            {
                string[] parts = target.Trim('/').Split(new[] { '/' }, 2);
                GameObject root = roots.FirstOrDefault(r => r.name == parts[0]);
                return parts.Length == 1 ? root : root?.transform.Find(parts[1])?.gameObject;
            }
            foreach (GameObject root in roots)
            {
                Transform found = FindByName(root.transform, target);
                if (found != null)
                {
                    return found.gameObject;
                }
            }
            return null;
        }

        private static Transform FindByName(Transform transform, string name)
        {
            if (transform.gameObject.name == name)
            {
                return transform;
            }
            foreach (Transform child in transform)
            {
                Transform found = FindByName(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static string GetPath(Transform transform)
        {
            return transform.parent == null ? transform.gameObject.name : GetPath(transform.parent) + "/" + transform.gameObject.name;
        }

        private static Vector3 ToVector3(JToken token)
        {
            float[] values = token.ToObject<float[]>();
            if (values.Length != 3)
            {
                throw new ArgumentException($"Expected [x, y, z], got {values.Length} values.");
            }
            return new Vector3(values[0], values[1], values[2]);
        }

        private static object Describe(GameObject gameObject)
        {
            Transform transform = gameObject.transform;
            return new
            {
                name = gameObject.name,
                path = GetPath(transform),
                active = gameObject.activeSelf,
                position = new[] { transform.localPosition.x, transform.localPosition.y, transform.localPosition.z },
                rotation = new[] { transform.localEulerAngles.x, transform.localEulerAngles.y, transform.localEulerAngles.z },
                scale = new[] { transform.localScale.x, transform.localScale.y, transform.localScale.z },
                components = gameObject.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()
            };
        }
    }
}
