/*
 * Exposes editor rendering and lighting controls as one command tool: ToolDefinition describes the
 * accepted JSON input, and HandleCommand reads the action string and routes it to one private
 * method per action. Read actions collect values from GraphicsSettings, PlayerSettings,
 * QualitySettings, RenderSettings and Lightmapping into dictionaries or anonymous objects. Write
 * actions assign those same editor-global settings directly, so their effects live in the open
 * project and scene, not in this class. Every write method wraps its work in try/catch and turns
 * exceptions into error responses, and colors travel as hex strings through ColorToHex and
 * HexToColor. The class holds no fields, so actions can be called in any order, though lightmap
 * status and cancel only matter once a bake has been started.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEditor;
using UnityEngine.Rendering;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Handles rendering and lighting settings for visual configuration.
    /// </summary>
    public static class ManageRendering
    {
        /// <summary>
        /// Gets the tool definition including name, description, and input schema.
        /// </summary>
        public static ToolDefinition ToolDefinition
        {
            get
            {
                // A new definition and schema object are built on every read of this property. The
                // action enum here has to list the same strings as the case labels in
                // HandleCommand and its default error text. Otherwise clients would be offered
                // actions that fall through to the unknown-action error.
                return new ToolDefinition
                {
                    Name = "manage_rendering",
                    Description = "Manages rendering and lighting settings for visual configuration in Unity. " +
                                 "This tool provides control over the rendering pipeline, lighting, fog, skybox, and quality settings.",
                    InputSchema = JObject.FromObject(new
                    {
                        type = "object",
                        properties = new
                        {
                            action = new
                            {
                                type = "string",
                                description = "The operation to perform.",
                                @enum = new[]
                                {
                                    "get_rendering_info",
                                    "get_lighting_info",
                                    "set_render_pipeline",
                                    "configure_lighting",
                                    "bake_lightmaps",
                                    "cancel_lightmap_bake",
                                    "get_lightmap_status",
                                    "configure_skybox",
                                    "configure_fog",
                                    "get_quality_settings",
                                    "set_quality_level"
                                }
                            },
                            pipelineType = new
                            {
                                type = "string",
                                description = "The type of render pipeline ('builtin', 'urp', 'hdrp'). Required for 'set_render_pipeline'."
                            },
                            assetPath = new
                            {
                                type = "string",
                                description = "The project-relative path to a Render Pipeline Asset. Required for 'set_render_pipeline' when using 'urp' or 'hdrp'."
                            },
                            settings = new
                            {
                                type = "object",
                                description = "A dictionary of settings. Used by 'configure_lighting', 'configure_fog', and 'configure_skybox'."
                            },
                            skyboxPath = new
                            {
                                type = "string",
                                description = "The project-relative path to a skybox material. Used by 'configure_skybox'."
                            },
                            clearCache = new
                            {
                                type = "boolean",
                                description = "If true, clears the GI cache before baking. Used by 'bake_lightmaps'. Defaults to false."
                            },
                            level = new
                            {
                                type = "integer",
                                description = "The index of the quality level to set. Required for 'set_quality_level'."
                            }
                        },
                        required = new[] { "action" }
                    })
                };
            }
        }

        /// <summary>
        /// Main handler for rendering management actions.
        /// </summary>
        /// <param name="params">Parameters containing action and rendering settings.</param>
        /// <returns>Response with rendering information.</returns>
        public static object HandleCommand(JObject @params)
        {
            // The action name is matched exactly and case-sensitively against the case labels
            // below. Unlike pipelineType, it is not lowercased first.
            var action = @params["action"].ToString();

            switch (action)
            {
                case "get_rendering_info":
                    return GetRenderingInfo();

                case "get_lighting_info":
                    return GetLightingInfo();

                case "set_render_pipeline":
                    // Both values are passed on even when the keys are absent, in which case they
                    // are null. SetRenderPipeline decides which of them the chosen pipeline
                    // requires.
                    var pipelineType = @params["pipelineType"]?.ToString();
                    var assetPath = @params["assetPath"]?.ToString();
                    return SetRenderPipeline(pipelineType, assetPath);

                case "configure_lighting":
                    // A missing settings key yields null through the null-conditional, and that
                    // null is passed on as is.
                    return ConfigureLighting(@params["settings"]?.ToObject<JObject>());

                case "bake_lightmaps":
                    // clearCache is optional. A missing key gives null from the null-conditional,
                    // which the ?? turns into false, so the GI cache is kept unless clearing is
                    // asked for explicitly.
                    return BakeLightmaps(@params["clearCache"]?.ToObject<bool>() ?? false);

                case "cancel_lightmap_bake":
                    return CancelLightmapBake();

                case "get_lightmap_status":
                    return GetLightmapStatus();

                case "configure_skybox":
                    // configure_skybox reads both a material path and the shared settings object.
                    // Either one alone can be enough, since ConfigureSkybox only fails when
                    // neither of them produced a change.
                    var skyboxPath = @params["skyboxPath"]?.ToString();
                    var skyboxSettings = @params["settings"]?.ToObject<JObject>();
                    return ConfigureSkybox(skyboxPath, skyboxSettings);

                case "configure_fog":
                    return ConfigureFog(@params["settings"]?.ToObject<JObject>());

                case "get_quality_settings":
                    return GetQualitySettings();

                case "set_quality_level":
                    // The index is converted to int here, and SetQualityLevel checks it against
                    // the number of configured quality level names.
                    return SetQualityLevel(@params["level"].ToObject<int>());

                default:
                    // The list in this message repeats the schema's action enum and has to be kept
                    // in step with it when actions are added or renamed.
                    return Response.Error($"Unknown action: '{action}'. Supported actions are 'get_rendering_info', 'get_lighting_info', " +
                        "'set_render_pipeline', 'configure_lighting', 'bake_lightmaps', 'cancel_lightmap_bake', 'get_lightmap_status', " +
                        "'configure_skybox', 'configure_fog', 'get_quality_settings', 'set_quality_level'.");
            }
        }

        /// <summary>
        /// Gets general rendering information for the project.
        /// </summary>
        /// <returns>Rendering settings.</returns>
        private static object GetRenderingInfo()
        {
            // Values are gathered under string keys so that the response carries them as named
            // fields.
            var info = new Dictionary<string, object>();

            // Current render pipeline
            var currentPipeline = GraphicsSettings.currentRenderPipeline;
            // currentRenderPipeline is null when no pipeline asset is active, and that case is
            // reported as the built-in pipeline with a null asset path. It reflects the active
            // quality level's override when one is set, so it can differ from the project-wide
            // asset that SetRenderPipeline assigns.
            info["renderPipeline"] = currentPipeline != null ? currentPipeline.name : "Built-in Render Pipeline";
            info["renderPipelineAsset"] = currentPipeline != null
                ? AssetDatabase.GetAssetPath(currentPipeline)
                : null;

            // Graphics settings
            info["graphicsTier"] = Graphics.activeTier.ToString();
            info["colorSpace"] = PlayerSettings.colorSpace.ToString();
            // hdrEnabled reports PlayerSettings.useHDRDisplay, the player's HDR display output
            // flag.
            info["hdrEnabled"] = PlayerSettings.useHDRDisplay;

            // Quality settings
            info["currentQualityLevel"] = QualitySettings.GetQualityLevel();
            // GetQualityLevel returns an index into QualitySettings.names. For example, index 2
            // with names Low, Medium, High reports "High".
            info["qualityLevelName"] = QualitySettings.names[QualitySettings.GetQualityLevel()];

            return Response.Success("Retrieved rendering information", info);
        }

        /// <summary>
        /// Gets detailed lighting information.
        /// </summary>
        /// <returns>Lighting settings.</returns>
        private static object GetLightingInfo()
        {
            var info = new Dictionary<string, object>();

            // Ambient lighting
            info["ambientMode"] = RenderSettings.ambientMode.ToString();
            info["ambientIntensity"] = RenderSettings.ambientIntensity;
            // Colors are converted with ColorToHex into #RRGGBB strings without alpha.
            // configure_lighting and configure_fog accept the same strings back through
            // HexToColor.
            info["ambientSkyColor"] = ColorToHex(RenderSettings.ambientSkyColor);
            info["ambientEquatorColor"] = ColorToHex(RenderSettings.ambientEquatorColor);
            info["ambientGroundColor"] = ColorToHex(RenderSettings.ambientGroundColor);

            // Realtime and baked GI
            info["realtimeGIEnabled"] = UnityEditor.Lightmapping.realtimeGI;
            info["bakedGIEnabled"] = UnityEditor.Lightmapping.bakedGI;
            info["lightmapper"] = UnityEditor.LightmapEditorSettings.lightmapper.ToString();

            // Reflection settings
            info["defaultReflectionMode"] = RenderSettings.defaultReflectionMode.ToString();
            info["reflectionIntensity"] = RenderSettings.reflectionIntensity;

            // Fog
            info["fogEnabled"] = RenderSettings.fog;
            info["fogMode"] = RenderSettings.fogMode.ToString();
            info["fogColor"] = ColorToHex(RenderSettings.fogColor);
            // All fog values are reported even while fog is disabled. Density applies to the
            // exponential fog modes, and the start and end distances apply to linear fog.
            info["fogDensity"] = RenderSettings.fogDensity;
            info["fogStartDistance"] = RenderSettings.fogStartDistance;
            info["fogEndDistance"] = RenderSettings.fogEndDistance;

            // Skybox
            info["skybox"] = RenderSettings.skybox != null ? RenderSettings.skybox.name : null;
            // When no skybox material is assigned, both the name and the path come back as null.
            info["skyboxPath"] = RenderSettings.skybox != null
                ? AssetDatabase.GetAssetPath(RenderSettings.skybox)
                : null;

            return Response.Success("Retrieved lighting information", info);
        }

        /// <summary>
        /// Sets the render pipeline.
        /// </summary>
        /// <param name="pipelineType">The type of render pipeline ('builtin', 'urp', 'hdrp').</param>
        /// <param name="assetPath">The path to the render pipeline asset (for URP/HDRP).</param>
        /// <returns>Success or error.</returns>
        private static object SetRenderPipeline(string pipelineType, string assetPath)
        {
            try
            {
                if (string.IsNullOrEmpty(pipelineType))
                {
                    return Response.Error("Pipeline type must be specified");
                }

                // Lowercasing makes "URP", "Urp" and "urp" equivalent. Each pipeline also accepts
                // an alias label: built-in, universal or hd.
                var pipeline = pipelineType.ToLower();

                switch (pipeline)
                {
                    case "builtin":
                    case "built-in":
                        // Assigning null to the project-wide asset selects the built-in pipeline.
                        // An assetPath, if one is given, is ignored in this branch.
                        GraphicsSettings.renderPipelineAsset = null;
                        return Response.Success("Switched to Built-in Render Pipeline");

                    case "urp":
                    case "universal":
                        if (!string.IsNullOrEmpty(assetPath))
                        {
                            // The asset is loaded as the base RenderPipelineAsset type, so any
                            // pipeline asset at the path is accepted. The URP or HDRP label only
                            // decides which error and success messages are used.
                            var urpAsset = AssetDatabase.LoadAssetAtPath<RenderPipelineAsset>(assetPath);
                            // LoadAssetAtPath returns null when nothing of that type is at the
                            // path. The method then returns before GraphicsSettings is touched, so
                            // the previous pipeline stays active.
                            if (urpAsset == null)
                            {
                                return Response.Error($"Could not load URP asset at path: {assetPath}");
                            }
                            GraphicsSettings.renderPipelineAsset = urpAsset;
                        }
                        else
                        {
                            return Response.Error("Asset path required for URP pipeline");
                        }
                        return Response.Success("Switched to Universal Render Pipeline");

                    case "hdrp":
                    case "hd":
                        if (!string.IsNullOrEmpty(assetPath))
                        {
                            var hdrpAsset = AssetDatabase.LoadAssetAtPath<RenderPipelineAsset>(assetPath);
                            if (hdrpAsset == null)
                            {
                                return Response.Error($"Could not load HDRP asset at path: {assetPath}");
                            }
                            GraphicsSettings.renderPipelineAsset = hdrpAsset;
                        }
                        else
                        {
                            return Response.Error("Asset path required for HDRP pipeline");
                        }
                        return Response.Success("Switched to HD Render Pipeline");

                    default:
                        return Response.Error($"Unknown pipeline type: {pipelineType}. Supported types are 'builtin', 'urp', 'hdrp'");
                }
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to set render pipeline: {e.Message}");
            }
        }

        /// <summary>
        /// Configures lighting settings.
        /// </summary>
        /// <param name="settings">Lighting settings to configure.</param>
        /// <returns>Success or error.</returns>
        private static object ConfigureLighting(JObject settings)
        {
            // Keys are applied one at a time directly to RenderSettings and Lightmapping. If a
            // later key throws (a bad enum name, an unparseable color, a value of the wrong type),
            // the keys handled before it stay changed even though the response is an error.
            try
            {
                // Each applied setting appends a line here. The list serves both as the response
                // payload and as the test for whether anything was applied at all.
                var settingsList = new List<string>();

                // Ambient mode
                if (settings.ContainsKey("ambientMode"))
                {
                    // Enum.Parse without the ignore-case flag needs the exact AmbientMode member
                    // name, such as Skybox, Trilight, Flat or Custom. An unknown name throws and
                    // is reported through the catch below.
                    RenderSettings.ambientMode = (AmbientMode)Enum.Parse(typeof(AmbientMode), settings["ambientMode"].ToString());
                    settingsList.Add($"Ambient mode set to {settings["ambientMode"]}");
                }

                // Ambient intensity
                if (settings.ContainsKey("ambientIntensity"))
                {
                    RenderSettings.ambientIntensity = settings["ambientIntensity"].ToObject<float>();
                    // The message echoes the raw JSON token rather than the float that was stored.
                    settingsList.Add($"Ambient intensity set to {settings["ambientIntensity"]}");
                }

                // Ambient colors
                if (settings.ContainsKey("ambientSkyColor"))
                {
                    // HexToColor throws ArgumentException for text it cannot parse, which lands in
                    // this method's catch.
                    RenderSettings.ambientSkyColor = HexToColor(settings["ambientSkyColor"].ToString());
                    settingsList.Add("Ambient sky color updated");
                }

                if (settings.ContainsKey("ambientEquatorColor"))
                {
                    RenderSettings.ambientEquatorColor = HexToColor(settings["ambientEquatorColor"].ToString());
                    settingsList.Add("Ambient equator color updated");
                }

                if (settings.ContainsKey("ambientGroundColor"))
                {
                    RenderSettings.ambientGroundColor = HexToColor(settings["ambientGroundColor"].ToString());
                    settingsList.Add("Ambient ground color updated");
                }

                // Realtime GI
                if (settings.ContainsKey("realtimeGIEnabled"))
                {
                    UnityEditor.Lightmapping.realtimeGI = settings["realtimeGIEnabled"].ToObject<bool>();
                    // The message reads the property back after assigning it, so it states the
                    // value the editor now holds.
                    settingsList.Add($"Realtime GI {(UnityEditor.Lightmapping.realtimeGI ? "enabled" : "disabled")}");
                }

                // Baked GI
                if (settings.ContainsKey("bakedGIEnabled"))
                {
                    UnityEditor.Lightmapping.bakedGI = settings["bakedGIEnabled"].ToObject<bool>();
                    settingsList.Add($"Baked GI {(UnityEditor.Lightmapping.bakedGI ? "enabled" : "disabled")}");
                }

                // Reflection intensity
                if (settings.ContainsKey("reflectionIntensity"))
                {
                    RenderSettings.reflectionIntensity = settings["reflectionIntensity"].ToObject<float>();
                    settingsList.Add($"Reflection intensity set to {settings["reflectionIntensity"]}");
                }

                // Keys not checked above are ignored without notice. A settings object holding
                // only unknown keys therefore ends here as an error.
                if (settingsList.Count == 0)
                {
                    return Response.Error("No valid lighting settings provided");
                }

                // Entries follow the order of the checks in this method, not the key order in the
                // JSON. For example, ambientIntensity 1.2 plus bakedGIEnabled true gives "Lighting
                // configured: Ambient intensity set to 1.2, Baked GI enabled".
                return Response.Success("Lighting configured: " + string.Join(", ", settingsList),
                    new { settings = settingsList });
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to configure lighting: {e.Message}");
            }
        }

        /// <summary>
        /// Starts baking lightmaps.
        /// </summary>
        /// <param name="clearCache">Whether to clear the GI cache before baking.</param>
        /// <returns>Success or error.</returns>
        private static object BakeLightmaps(bool clearCache)
        {
            try
            {
                if (clearCache)
                {
                    // Clear removes the scene's baked lighting data and ClearDiskCache empties the
                    // GI cache. The bake that follows then starts without any cached results.
                    UnityEditor.Lightmapping.Clear();
                    UnityEditor.Lightmapping.ClearDiskCache();
                }

                // BakeAsync starts the bake in the background and returns at once, and false means
                // the bake could not be started. Progress is polled afterwards through
                // get_lightmap_status.
                var result = UnityEditor.Lightmapping.BakeAsync();

                if (!result)
                {
                    return Response.Error("Failed to start lightmap baking. Ensure scene has lightmap-enabled objects.");
                }

                // A status of "baking" only means the bake was started. Completion has to be
                // checked through get_lightmap_status.
                return Response.Success("Lightmap baking started", new { status = "baking", clearCache = clearCache });
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to bake lightmaps: {e.Message}");
            }
        }

        /// <summary>
        /// Cancels lightmap baking.
        /// </summary>
        /// <returns>Success or error.</returns>
        private static object CancelLightmapBake()
        {
            try
            {
                // Cancel is called without checking isRunning. Success is therefore reported
                // whenever the call returns normally, whether or not a bake was in progress.
                UnityEditor.Lightmapping.Cancel();
                return Response.Success("Lightmap baking cancelled");
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to cancel lightmap baking: {e.Message}");
            }
        }

        /// <summary>
        /// Gets the current lightmap baking status.
        /// </summary>
        /// <returns>Status information.</returns>
        private static object GetLightmapStatus()
        {
            // isRunning and buildProgress (0 to 1) come from the editor's bake state. lightmaps
            // counts the LightmapData entries currently assigned, and a null array counts as 0.
            var info = new
            {
                isRunning = UnityEditor.Lightmapping.isRunning,
                progress = UnityEditor.Lightmapping.buildProgress,
                lightmaps = LightmapSettings.lightmaps?.Length ?? 0
            };

            return Response.Success("Retrieved lightmap status", info);
        }

        /// <summary>
        /// Configures skybox settings.
        /// </summary>
        /// <param name="skyboxPath">Path to the skybox material (optional).</param>
        /// <param name="settings">Skybox settings.</param>
        /// <returns>Success or error.</returns>
        private static object ConfigureSkybox(string skyboxPath, JObject settings)
        {
            try
            {
                var settingsList = new List<string>();

                // Set skybox material
                if (!string.IsNullOrEmpty(skyboxPath))
                {
                    // A path that does not resolve to a Material returns an error before either
                    // the skybox or the sun is changed.
                    var material = AssetDatabase.LoadAssetAtPath<Material>(skyboxPath);
                    if (material == null)
                    {
                        return Response.Error($"Could not load skybox material at path: {skyboxPath}");
                    }
                    RenderSettings.skybox = material;
                    settingsList.Add($"Skybox set to {material.name}");
                }

                // Sun source
                if (settings != null && settings.ContainsKey("sunSource"))
                {
                    var sunSourceName = settings["sunSource"].ToString();
                    // GameObject.Find searches active objects by name, and the null-conditional
                    // turns a missing object into a null Light. An unmatched name, or an object
                    // without a Light, is skipped with no error. If that was the only request, the
                    // method ends with the no-settings error below.
                    var sunSource = GameObject.Find(sunSourceName)?.GetComponent<Light>();
                    if (sunSource != null)
                    {
                        RenderSettings.sun = sunSource;
                        settingsList.Add($"Sun source set to {sunSourceName}");
                    }
                }

                // For example, an empty skyboxPath together with a sunSource name that finds no
                // Light leaves the list empty and returns this error.
                if (settingsList.Count == 0)
                {
                    return Response.Error("No valid skybox settings provided");
                }

                return Response.Success("Skybox configured: " + string.Join(", ", settingsList),
                    new { settings = settingsList });
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to configure skybox: {e.Message}");
            }
        }

        /// <summary>
        /// Configures fog settings.
        /// </summary>
        /// <param name="settings">Fog settings.</param>
        /// <returns>Success or error.</returns>
        private static object ConfigureFog(JObject settings)
        {
            try
            {
                var settingsList = new List<string>();

                // Fog enabled
                if (settings.ContainsKey("enabled"))
                {
                    // Enabling fog and setting its parameters are independent steps, so values can
                    // be stored while fog stays off.
                    RenderSettings.fog = settings["enabled"].ToObject<bool>();
                    settingsList.Add($"Fog {(RenderSettings.fog ? "enabled" : "disabled")}");
                }

                // Fog mode
                if (settings.ContainsKey("mode"))
                {
                    // The mode must match a FogMode member name exactly: Linear, Exponential or
                    // ExponentialSquared. Any other text throws into the catch, and earlier keys
                    // in this call stay applied.
                    RenderSettings.fogMode = (FogMode)Enum.Parse(typeof(FogMode), settings["mode"].ToString());
                    settingsList.Add($"Fog mode set to {settings["mode"]}");
                }

                // Fog color
                if (settings.ContainsKey("color"))
                {
                    // An unparseable color string throws ArgumentException from HexToColor, which
                    // this method's catch reports.
                    RenderSettings.fogColor = HexToColor(settings["color"].ToString());
                    settingsList.Add("Fog color updated");
                }

                // Fog density
                if (settings.ContainsKey("density"))
                {
                    RenderSettings.fogDensity = settings["density"].ToObject<float>();
                    settingsList.Add($"Fog density set to {settings["density"]}");
                }

                // Fog start distance
                if (settings.ContainsKey("startDistance"))
                {
                    RenderSettings.fogStartDistance = settings["startDistance"].ToObject<float>();
                    settingsList.Add($"Fog start distance set to {settings["startDistance"]}");
                }

                // Fog end distance
                if (settings.ContainsKey("endDistance"))
                {
                    RenderSettings.fogEndDistance = settings["endDistance"].ToObject<float>();
                    settingsList.Add($"Fog end distance set to {settings["endDistance"]}");
                }

                // Keys other than the six checked above are ignored. A settings object with none
                // of them ends here as an error.
                if (settingsList.Count == 0)
                {
                    return Response.Error("No valid fog settings provided");
                }

                return Response.Success("Fog configured: " + string.Join(", ", settingsList),
                    new { settings = settingsList });
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to configure fog: {e.Message}");
            }
        }

        /// <summary>
        /// Gets quality settings.
        /// </summary>
        /// <returns>Quality settings.</returns>
        private static object GetQualitySettings()
        {
            // Each entry pairs a level's index with its name and a flag marking the active level.
            var info = new List<object>();

            // With the current index in range, exactly one entry gets isCurrent true.
            // GetQualityLevel is read again for each entry and for the summary below.
            for (int i = 0; i < QualitySettings.names.Length; i++)
            {
                info.Add(new
                {
                    index = i,
                    name = QualitySettings.names[i],
                    isCurrent = i == QualitySettings.GetQualityLevel()
                });
            }

            // The summary repeats the current index and name so callers need not scan the list for
            // the flagged entry.
            return Response.Success("Retrieved quality settings", new
            {
                currentLevel = QualitySettings.GetQualityLevel(),
                currentLevelName = QualitySettings.names[QualitySettings.GetQualityLevel()],
                levels = info
            });
        }

        /// <summary>
        /// Sets the quality level.
        /// </summary>
        /// <param name="level">Quality level index.</param>
        /// <returns>Success or error.</returns>
        private static object SetQualityLevel(int level)
        {
            try
            {
                // Valid indices run from 0 to names.Length - 1. With six levels, -1 and 6 are
                // rejected and the message gives the range 0 to 5.
                if (level < 0 || level >= QualitySettings.names.Length)
                {
                    return Response.Error($"Invalid quality level. Must be between 0 and {QualitySettings.names.Length - 1}");
                }

                // Passing true applies expensive changes, such as anti-aliasing, immediately
                // instead of deferring them.
                QualitySettings.SetQualityLevel(level, true);

                // The name is looked up after the change, using the index that was just validated.
                return Response.Success($"Quality level set to {QualitySettings.names[level]}",
                    new { level = level, name = QualitySettings.names[level] });
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to set quality level: {e.Message}");
            }
        }

        /// <summary>
        /// Converts a Color to hex string.
        /// </summary>
        /// <param name="color">The color to convert.</param>
        /// <returns>Hex color string.</returns>
        private static string ColorToHex(Color color)
        {
            // ToHtmlStringRGB writes six hex digits and drops alpha, so Color(1, 0, 0, 0.5f)
            // becomes "#FF0000". Parsing that string back through HexToColor yields an opaque
            // color.
            return "#" + ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>
        /// Converts a hex string to Color.
        /// </summary>
        /// <param name="hex">The hex string (e.g., "#FF0000" or "FF0000").</param>
        /// <returns>The parsed color.</returns>
        private static Color HexToColor(string hex)
        {
            Color color;
            // TryParseHtmlString reads HTML-style color text. On failure an ArgumentException is
            // thrown instead of returning a default color, so the calling configure method's catch
            // reports the bad text in its error response.
            if (!ColorUtility.TryParseHtmlString(hex, out color))
            {
                throw new ArgumentException($"Invalid color hex string: {hex}");
            }
            return color;
        }
    }
}
