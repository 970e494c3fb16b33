/*
 * Exposes Unity's physics configuration as a command tool. HandleCommand reads an action string
 * from a JSON request and sends it to one private method per action, and each method returns a
 * Response.Success or Response.Error object. The layer methods scan all 32 layer indices and keep
 * only the named ones, and set_collision_matrix writes the same layer pair to both the 3D and 2D
 * engines. The settings getters and setters share key names and value shapes, so a get result can
 * be edited and sent back as a set request. The material methods go through AssetDatabase: listing
 * searches by asset type, creating builds the object in memory before writing it, and modifying
 * saves after marking the asset dirty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models; // Needed for ToolDefinition

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Tool for managing Unity physics settings (2D/3D), layer collision matrix, and physics materials.
    /// </summary>
    public static class ManagePhysics
    {
        /// <summary>
        /// A new definition is built on every read. The schema marks only action as required, so
        /// the per-action requirements given in the descriptions are checked, if at all, by
        /// HandleCommand and the action methods, not by the schema.
        /// </summary>
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_physics",
            Description = "Manages Unity physics settings for both 2D and 3D systems, including global properties, layer collision matrix, and physics material assets.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", description = "The operation to perform.", @enum = new[] { "get_collision_matrix", "set_collision_matrix", "get_layer_names", "get_3d_settings", "set_3d_settings", "get_2d_settings", "set_2d_settings", "list_physics_materials", "create_physics_material", "modify_physics_material" } },
                    layer1 = new { type = "integer", description = "The first layer index (0-31). Required for 'set_collision_matrix'." },
                    layer2 = new { type = "integer", description = "The second layer index (0-31). Required for 'set_collision_matrix'." },
                    ignore = new { type = "boolean", description = "A boolean indicating whether to ignore collisions between layer1 and layer2. Required for 'set_collision_matrix'." },
                    settings = new { type = "object", description = "A dictionary of physics settings to apply. Required for 'set_3d_settings' and 'set_2d_settings'." },
                    is2D = new { type = "boolean", description = "A boolean to specify 2D or 3D context for material operations. Used by 'list_physics_materials' and 'create_physics_material'. Defaults to false (3D)." },
                    name = new { type = "string", description = "The name for a new physics material asset. Required for 'create_physics_material'." },
                    path = new { type = "string", description = "The project-relative asset path for material operations. Required for 'create_physics_material' and 'modify_physics_material'." },
                    properties = new { type = "object", description = "A dictionary of properties for creating or modifying a physics material." }
                },
                required = new[] { "action" }
            })
        };

        /// <summary>
        /// Returns the result object of the chosen action. Keys documented as required are read
        /// without null checks, so a caller must send them: a missing action, layer1, layer2,
        /// ignore, settings, name, path or modify's properties throws from here. Only is2D and
        /// create's properties are optional.
        /// </summary>
        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"].ToString();

            switch (action)
            {
                case "get_collision_matrix":
                    return GetCollisionMatrix();

                case "set_collision_matrix":
                    // ToObject<int> only converts the JSON number; the 0-31 range check happens in
                    // SetCollisionMatrix.
                    var layer1 = @params["layer1"].ToObject<int>();
                    var layer2 = @params["layer2"].ToObject<int>();
                    var ignore = @params["ignore"].ToObject<bool>();
                    return SetCollisionMatrix(layer1, layer2, ignore);

                case "get_layer_names":
                    return GetLayerNames();

                case "get_3d_settings":
                    return Get3DSettings();

                case "set_3d_settings":
                    // Newtonsoft leaves nested objects in the dictionary as JObject values and
                    // numbers as long or double, which is why Set3DSettings casts gravity to
                    // JObject and runs scalar values through Convert.
                    var settings3D = @params["settings"].ToObject<Dictionary<string, object>>();
                    return Set3DSettings(settings3D);

                case "get_2d_settings":
                    return Get2DSettings();

                case "set_2d_settings":
                    var settings2D = @params["settings"].ToObject<Dictionary<string, object>>();
                    return Set2DSettings(settings2D);

                case "list_physics_materials":
                    // The null-conditional read plus ?? false makes is2D optional, defaulting to
                    // the 3D material type.
                    bool is2DList = @params["is2D"]?.ToObject<bool>() ?? false;
                    return ListPhysicsMaterials(is2DList);

                case "create_physics_material":
                    string name = @params["name"].ToString();
                    string path = @params["path"].ToString();
                    bool is2DCreate = @params["is2D"]?.ToObject<bool>() ?? false;
                    // properties may be absent here; CreatePhysicsMaterial then keeps the
                    // constructor's default values.
                    var propertiesCreate = @params["properties"]?.ToObject<Dictionary<string, object>>();
                    return CreatePhysicsMaterial(name, path, is2DCreate, propertiesCreate);

                case "modify_physics_material":
                    string modifyPath = @params["path"].ToString();
                    // Unlike create, properties is read without ?., so the modify action needs it
                    // present.
                    var propertiesModify = @params["properties"].ToObject<Dictionary<string, object>>();
                    return ModifyPhysicsMaterial(modifyPath, propertiesModify);

                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are 'get_collision_matrix', 'set_collision_matrix', 'get_layer_names', 'get_3d_settings', 'set_3d_settings', 'get_2d_settings', 'set_2d_settings', 'list_physics_materials', 'create_physics_material', 'modify_physics_material'.");
            }
        }

        /// <summary>
        /// Builds a name-keyed nested map where matrix[a][b] is true when layers a and b collide in
        /// the 3D engine. Unnamed indices are skipped on both axes, so with N named layers the
        /// result has N rows of N entries, and every pair appears in both orders. Only Physics is
        /// read here, not Physics2D, although SetCollisionMatrix writes both.
        /// </summary>
        private static object GetCollisionMatrix()
        {
            var matrix = new Dictionary<string, Dictionary<string, bool>>();

            for (int layer1 = 0; layer1 < 32; layer1++)
            {
                string layer1Name = LayerMask.LayerToName(layer1);
                if (string.IsNullOrEmpty(layer1Name)) continue;

                matrix[layer1Name] = new Dictionary<string, bool>();

                for (int layer2 = 0; layer2 < 32; layer2++)
                {
                    string layer2Name = LayerMask.LayerToName(layer2);
                    if (string.IsNullOrEmpty(layer2Name)) continue;

                    bool ignore = Physics.GetIgnoreLayerCollision(layer1, layer2);
                    // The stored flag means collide, the opposite of the engine's ignore flag and
                    // of the ignore argument that SetCollisionMatrix takes.
                    matrix[layer1Name][layer2Name] = !ignore; // Invert to be more intuitive
                }
            }

            return Response.Success("Retrieved collision matrix", new { matrix = matrix });
        }

        /// <summary>
        /// Both indices are bounds-checked first, so for example layer1 = 32 returns an error
        /// without touching either engine. Unnamed layers are also refused, so any pair set here is
        /// one that GetCollisionMatrix can show. Passing the same index twice is accepted and sets
        /// that layer's collision with itself.
        /// </summary>
        private static object SetCollisionMatrix(int layer1, int layer2, bool ignore)
        {
            if (layer1 < 0 || layer1 >= 32 || layer2 < 0 || layer2 >= 32)
            {
                return Response.Error("Layer indices must be between 0 and 31");
            }

            string layer1Name = LayerMask.LayerToName(layer1);
            string layer2Name = LayerMask.LayerToName(layer2);

            if (string.IsNullOrEmpty(layer1Name) || string.IsNullOrEmpty(layer2Name))
            {
                return Response.Error("One or both layer indices do not have assigned names");
            }

            // The same pair and flag go to both Physics and Physics2D, so the 3D and 2D matrices
            // agree for this pair: one call with ignore = true stops collisions between these
            // layers in both engines.
            Physics.IgnoreLayerCollision(layer1, layer2, ignore);
            Physics2D.IgnoreLayerCollision(layer1, layer2, ignore);

            return Response.Success($"Collision between layers '{layer1Name}' and '{layer2Name}' set to {(ignore ? "ignore" : "collide")}",
                new { layer1 = new { index = layer1, name = layer1Name }, layer2 = new { index = layer2, name = layer2Name }, ignore = ignore });
        }

        /// <summary>
        /// Lists index and name for each named layer in ascending index order. The index is the
        /// value that set_collision_matrix takes.
        /// </summary>
        private static object GetLayerNames()
        {
            var layers = new List<object>();

            for (int i = 0; i < 32; i++)
            {
                string layerName = LayerMask.LayerToName(i);
                if (!string.IsNullOrEmpty(layerName))
                {
                    layers.Add(new { index = i, name = layerName });
                }
            }

            return Response.Success("Retrieved layer names", new { layers = layers });
        }

        /// <summary>
        /// Gravity is flattened into an {x, y, z} object so that it serialises cleanly and has the
        /// shape Set3DSettings reads. The other keys match the setter's case labels one for one.
        /// </summary>
        private static object Get3DSettings()
        {
            var settings = new Dictionary<string, object>
            {
                ["gravity"] = new { x = Physics.gravity.x, y = Physics.gravity.y, z = Physics.gravity.z },
                ["defaultSolverIterations"] = Physics.defaultSolverIterations,
                ["defaultSolverVelocityIterations"] = Physics.defaultSolverVelocityIterations,
                ["bounceThreshold"] = Physics.bounceThreshold,
                ["sleepThreshold"] = Physics.sleepThreshold,
                ["defaultContactOffset"] = Physics.defaultContactOffset,
                ["queriesHitBackfaces"] = Physics.queriesHitBackfaces,
                ["queriesHitTriggers"] = Physics.queriesHitTriggers,
                ["autoSyncTransforms"] = Physics.autoSyncTransforms,
                ["autoSimulation"] = Physics.autoSimulation
            };

            return Response.Success("Retrieved 3D physics settings", new { settings = settings });
        }

        /// <summary>
        /// Applies each recognised key in dictionary order and records the value read back from
        /// Physics after the assignment, so applied shows what the engine now holds. Keys with no
        /// case label are skipped without error. A conversion or assignment failure returns an
        /// error at once; keys applied earlier in the loop stay applied but are not reported.
        /// </summary>
        private static object Set3DSettings(Dictionary<string, object> settings)
        {
            var applied = new Dictionary<string, object>();

            foreach (var kvp in settings)
            {
                try
                {
                    switch (kvp.Key)
                    {
                        case "gravity":
                            // gravity must be a JSON object. Any other value fails the cast and is
                            // skipped without being recorded in applied.
                            var gravityObj = kvp.Value as JObject;
                            if (gravityObj != null)
                            {
                                // A missing component falls back to its current value, so a
                                // partial update works: with gravity (0, -9.81, 0) and input {"y":
                                // -20}, the result is (0, -20, 0).
                                var x = gravityObj["x"]?.ToObject<float>() ?? Physics.gravity.x;
                                var y = gravityObj["y"]?.ToObject<float>() ?? Physics.gravity.y;
                                var z = gravityObj["z"]?.ToObject<float>() ?? Physics.gravity.z;
                                Physics.gravity = new Vector3(x, y, z);
                                applied["gravity"] = new { x, y, z };
                            }
                            break;

                        case "defaultSolverIterations":
                            // Convert.ToInt32 accepts the long that Newtonsoft produces for JSON
                            // integers and rounds a fractional double. A string must parse as an
                            // integer, or the catch below reports the failure.
                            Physics.defaultSolverIterations = Convert.ToInt32(kvp.Value);
                            applied[kvp.Key] = Physics.defaultSolverIterations;
                            break;

                        case "defaultSolverVelocityIterations":
                            Physics.defaultSolverVelocityIterations = Convert.ToInt32(kvp.Value);
                            applied[kvp.Key] = Physics.defaultSolverVelocityIterations;
                            break;

                        case "bounceThreshold":
                            Physics.bounceThreshold = Convert.ToSingle(kvp.Value);
                            applied[kvp.Key] = Physics.bounceThreshold;
                            break;

                        case "sleepThreshold":
                            Physics.sleepThreshold = Convert.ToSingle(kvp.Value);
                            applied[kvp.Key] = Physics.sleepThreshold;
                            break;

                        case "defaultContactOffset":
                            Physics.defaultContactOffset = Convert.ToSingle(kvp.Value);
                            applied[kvp.Key] = Physics.defaultContactOffset;
                            break;

                        case "queriesHitBackfaces":
                            // Convert.ToBoolean takes a JSON bool directly and also the strings
                            // "true" and "false"; any other string throws and ends the loop with
                            // an error.
                            Physics.queriesHitBackfaces = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics.queriesHitBackfaces;
                            break;

                        case "queriesHitTriggers":
                            Physics.queriesHitTriggers = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics.queriesHitTriggers;
                            break;

                        case "autoSyncTransforms":
                            Physics.autoSyncTransforms = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics.autoSyncTransforms;
                            break;

                        case "autoSimulation":
                            Physics.autoSimulation = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics.autoSimulation;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    return Response.Error($"Failed to set property '{kvp.Key}': {ex.Message}");
                }
            }

            return Response.Success("Applied 3D physics settings", new { applied = applied });
        }

        /// <summary>
        /// Mirrors Get3DSettings for the 2D engine. Gravity is an {x, y} object, and the keys match
        /// the Set2DSettings case labels.
        /// </summary>
        private static object Get2DSettings()
        {
            var settings = new Dictionary<string, object>
            {
                ["gravity"] = new { x = Physics2D.gravity.x, y = Physics2D.gravity.y },
                ["velocityIterations"] = Physics2D.velocityIterations,
                ["positionIterations"] = Physics2D.positionIterations,
                ["velocityThreshold"] = Physics2D.velocityThreshold,
                ["maxLinearCorrection"] = Physics2D.maxLinearCorrection,
                ["maxAngularCorrection"] = Physics2D.maxAngularCorrection,
                ["maxTranslationSpeed"] = Physics2D.maxTranslationSpeed,
                ["maxRotationSpeed"] = Physics2D.maxRotationSpeed,
                ["defaultContactOffset"] = Physics2D.defaultContactOffset,
                ["queriesHitTriggers"] = Physics2D.queriesHitTriggers,
                ["queriesStartInColliders"] = Physics2D.queriesStartInColliders,
                ["callbacksOnDisable"] = Physics2D.callbacksOnDisable,
                ["reuseCollisionCallbacks"] = Physics2D.reuseCollisionCallbacks,
                ["autoSyncTransforms"] = Physics2D.autoSyncTransforms,
                ["autoSimulation"] = Physics2D.autoSimulation
            };

            return Response.Success("Retrieved 2D physics settings", new { settings = settings });
        }

        /// <summary>
        /// Follows the same loop rules as Set3DSettings: recognised keys are applied in order and
        /// read back into applied, unknown keys are skipped, and the first failing key ends the
        /// call with an error while earlier changes remain.
        /// </summary>
        private static object Set2DSettings(Dictionary<string, object> settings)
        {
            var applied = new Dictionary<string, object>();

            foreach (var kvp in settings)
            {
                try
                {
                    switch (kvp.Key)
                    {
                        case "gravity":
                            var gravityObj = kvp.Value as JObject;
                            if (gravityObj != null)
                            {
                                // As in 3D, an omitted component keeps its current value, so {"x":
                                // 0} changes only the horizontal gravity.
                                var x = gravityObj["x"]?.ToObject<float>() ?? Physics2D.gravity.x;
                                var y = gravityObj["y"]?.ToObject<float>() ?? Physics2D.gravity.y;
                                Physics2D.gravity = new Vector2(x, y);
                                applied["gravity"] = new { x, y };
                            }
                            break;

                        case "velocityIterations":
                            Physics2D.velocityIterations = Convert.ToInt32(kvp.Value);
                            applied[kvp.Key] = Physics2D.velocityIterations;
                            break;

                        case "positionIterations":
                            Physics2D.positionIterations = Convert.ToInt32(kvp.Value);
                            applied[kvp.Key] = Physics2D.positionIterations;
                            break;

                        case "velocityThreshold":
                            Physics2D.velocityThreshold = Convert.ToSingle(kvp.Value);
                            applied[kvp.Key] = Physics2D.velocityThreshold;
                            break;

                        case "maxLinearCorrection":
                            Physics2D.maxLinearCorrection = Convert.ToSingle(kvp.Value);
                            applied[kvp.Key] = Physics2D.maxLinearCorrection;
                            break;

                        case "maxAngularCorrection":
                            Physics2D.maxAngularCorrection = Convert.ToSingle(kvp.Value);
                            applied[kvp.Key] = Physics2D.maxAngularCorrection;
                            break;

                        case "maxTranslationSpeed":
                            Physics2D.maxTranslationSpeed = Convert.ToSingle(kvp.Value);
                            applied[kvp.Key] = Physics2D.maxTranslationSpeed;
                            break;

                        case "maxRotationSpeed":
                            Physics2D.maxRotationSpeed = Convert.ToSingle(kvp.Value);
                            applied[kvp.Key] = Physics2D.maxRotationSpeed;
                            break;

                        case "defaultContactOffset":
                            Physics2D.defaultContactOffset = Convert.ToSingle(kvp.Value);
                            applied[kvp.Key] = Physics2D.defaultContactOffset;
                            break;

                        case "queriesHitTriggers":
                            Physics2D.queriesHitTriggers = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics2D.queriesHitTriggers;
                            break;

                        case "queriesStartInColliders":
                            Physics2D.queriesStartInColliders = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics2D.queriesStartInColliders;
                            break;

                        case "callbacksOnDisable":
                            Physics2D.callbacksOnDisable = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics2D.callbacksOnDisable;
                            break;

                        case "reuseCollisionCallbacks":
                            Physics2D.reuseCollisionCallbacks = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics2D.reuseCollisionCallbacks;
                            break;

                        case "autoSyncTransforms":
                            Physics2D.autoSyncTransforms = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics2D.autoSyncTransforms;
                            break;

                        case "autoSimulation":
                            Physics2D.autoSimulation = Convert.ToBoolean(kvp.Value);
                            applied[kvp.Key] = Physics2D.autoSimulation;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    return Response.Error($"Failed to set property '{kvp.Key}': {ex.Message}");
                }
            }

            return Response.Success("Applied 2D physics settings", new { applied = applied });
        }

        /// <summary>
        /// Finds assets through AssetDatabase's type filter and loads each one as a plain Object.
        /// Properties are added only when the loaded object's runtime type matches the requested
        /// flag, so an entry can have name, path and is2D but no properties. The combine modes are
        /// output as enum names, the same strings that create and modify pass to Enum.Parse.
        /// </summary>
        private static object ListPhysicsMaterials(bool is2D)
        {
            string searchPattern = is2D ? "t:PhysicsMaterial2D" : "t:PhysicMaterial";
            string[] guids = AssetDatabase.FindAssets(searchPattern);
            var materials = new List<object>();

            foreach (string guid in guids)
            {
                string path = AssetDatabase.GUIDToAssetPath(guid);
                UnityEngine.Object material = AssetDatabase.LoadAssetAtPath<UnityEngine.Object>(path);

                // A GUID whose path does not load gives null and is left out, so the count in the
                // message is of loaded assets, not of GUIDs found.
                if (material != null)
                {
                    var materialInfo = new Dictionary<string, object>
                    {
                        ["name"] = material.name,
                        ["path"] = path,
                        ["is2D"] = is2D
                    };

                    // Get specific properties based on material type
                    if (is2D && material is PhysicsMaterial2D material2D)
                    {
                        materialInfo["properties"] = new
                        {
                            friction = material2D.friction,
                            bounciness = material2D.bounciness
                        };
                    }
                    else if (!is2D && material is PhysicMaterial material3D)
                    {
                        materialInfo["properties"] = new
                        {
                            dynamicFriction = material3D.dynamicFriction,
                            staticFriction = material3D.staticFriction,
                            bounciness = material3D.bounciness,
                            frictionCombine = material3D.frictionCombine.ToString(),
                            bounceCombine = material3D.bounceCombine.ToString()
                        };
                    }

                    materials.Add(materialInfo);
                }
            }

            return Response.Success($"Found {materials.Count} {(is2D ? "2D" : "3D")} physics materials", new { materials = materials });
        }

        /// <summary>
        /// Builds and configures the material in memory and writes it only at CreateAsset. A bad
        /// property value, such as a non-numeric friction or an unknown combine name, is caught
        /// before any asset exists, though the folder may already have been created. path must
        /// include the file name, because its directory part is taken as the target folder.
        /// </summary>
        private static object CreatePhysicsMaterial(string name, string path, bool is2D, Dictionary<string, object> properties)
        {
            try
            {
                // Ensure directory exists
                string directory = System.IO.Path.GetDirectoryName(path);
                // For example, a path of Assets/Physics/Ground.asset gives the folder
                // Assets/Physics. The Refresh after creating the folder on disk lets AssetDatabase
                // see it before CreateAsset writes into it.
                if (!AssetDatabase.IsValidFolder(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                    AssetDatabase.Refresh();
                }

                UnityEngine.Object material;

                if (is2D)
                {
                    // The name argument goes only to the constructor; the asset's file location
                    // comes from path.
                    var material2D = new PhysicsMaterial2D(name);

                    if (properties != null)
                    {
                        // Each property is optional and is set only when its key is present;
                        // absent keys keep the constructor's defaults.
                        if (properties.TryGetValue("friction", out object frictionValue))
                            material2D.friction = Convert.ToSingle(frictionValue);

                        if (properties.TryGetValue("bounciness", out object bouncinessValue))
                            material2D.bounciness = Convert.ToSingle(bouncinessValue);
                    }

                    material = material2D;
                }
                else
                {
                    var material3D = new PhysicMaterial(name);

                    if (properties != null)
                    {
                        if (properties.TryGetValue("dynamicFriction", out object dynamicFrictionValue))
                            material3D.dynamicFriction = Convert.ToSingle(dynamicFrictionValue);

                        if (properties.TryGetValue("staticFriction", out object staticFrictionValue))
                            material3D.staticFriction = Convert.ToSingle(staticFrictionValue);

                        if (properties.TryGetValue("bounciness", out object bouncinessValue))
                            material3D.bounciness = Convert.ToSingle(bouncinessValue);

                        // Enum.Parse is called case-sensitively here and needs a
                        // PhysicMaterialCombine member name or its numeric value. Anything else
                        // throws, and the catch reports it.
                        if (properties.TryGetValue("frictionCombine", out object frictionCombineValue))
                            material3D.frictionCombine = (PhysicMaterialCombine)Enum.Parse(typeof(PhysicMaterialCombine), frictionCombineValue.ToString());

                        if (properties.TryGetValue("bounceCombine", out object bounceCombineValue))
                            material3D.bounceCombine = (PhysicMaterialCombine)Enum.Parse(typeof(PhysicMaterialCombine), bounceCombineValue.ToString());
                    }

                    material = material3D;
                }

                // SaveAssets and then Refresh write the new asset to disk and update the database,
                // so later lookups such as ListPhysicsMaterials can find it.
                AssetDatabase.CreateAsset(material, path);
                AssetDatabase.SaveAssets();
                AssetDatabase.Refresh();

                return Response.Success($"Created {(is2D ? "2D" : "3D")} physics material '{name}'", new { name = name, path = path, is2D = is2D });
            }
            catch (Exception ex)
            {
                return Response.Error($"Failed to create physics material: {ex.Message}");
            }
        }

        /// <summary>
        /// The asset's runtime type chooses which keys apply, not any is2D flag. Keys that belong
        /// to the other material type, and unknown keys, are ignored without error. A load that
        /// returns null returns an error before anything changes.
        /// </summary>
        private static object ModifyPhysicsMaterial(string path, Dictionary<string, object> properties)
        {
            UnityEngine.Object material = AssetDatabase.LoadAssetAtPath<UnityEngine.Object>(path);
            if (material == null)
            {
                return Response.Error($"Physics material not found at path: {path}");
            }

            try
            {
                if (material is PhysicsMaterial2D material2D)
                {
                    if (properties.TryGetValue("friction", out object frictionValue))
                        material2D.friction = Convert.ToSingle(frictionValue);

                    if (properties.TryGetValue("bounciness", out object bouncinessValue))
                        material2D.bounciness = Convert.ToSingle(bouncinessValue);
                }
                else if (material is PhysicMaterial material3D)
                {
                    if (properties.TryGetValue("dynamicFriction", out object dynamicFrictionValue))
                        material3D.dynamicFriction = Convert.ToSingle(dynamicFrictionValue);

                    if (properties.TryGetValue("staticFriction", out object staticFrictionValue))
                        material3D.staticFriction = Convert.ToSingle(staticFrictionValue);

                    if (properties.TryGetValue("bounciness", out object bouncinessValue))
                        material3D.bounciness = Convert.ToSingle(bouncinessValue);

                    if (properties.TryGetValue("frictionCombine", out object frictionCombineValue))
                        material3D.frictionCombine = (PhysicMaterialCombine)Enum.Parse(typeof(PhysicMaterialCombine), frictionCombineValue.ToString());

                    if (properties.TryGetValue("bounceCombine", out object bounceCombineValue))
                        material3D.bounceCombine = (PhysicMaterialCombine)Enum.Parse(typeof(PhysicMaterialCombine), bounceCombineValue.ToString());
                }
                else
                {
                    return Response.Error("Object at path is not a physics material");
                }

                // SetDirty marks the in-memory changes so that SaveAssets writes them to the asset
                // file. If a property throws earlier, both calls are skipped, but values set
                // before it remain on the loaded object.
                EditorUtility.SetDirty(material);
                AssetDatabase.SaveAssets();

                return Response.Success($"Modified physics material '{material.name}'", new { name = material.name, path = path });
            }
            catch (Exception ex)
            {
                return Response.Error($"Failed to modify physics material: {ex.Message}");
            }
        }
    }
}
