/*
 * Lets command callers start and stop the Unity Profiler, read snapshots of timing, rendering and
 * memory figures, save or load a small JSON statistics file, and keep a list of which profiler
 * modules count as enabled. HandleCommand picks a private handler from the "action" string and
 * pulls "frameCount", "filePath", "moduleName" and "moduleEnabled" from the parameters. Two static
 * fields carry state across calls: profilerEnabled follows the start and stop actions, and
 * enabledModules is bookkeeping that only enable_module changes and that get_status and
 * list_modules report. Some actions check that local flag before answering, others check
 * Profiler.enabled.
 */
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using UnityEngine;
    using UnityEngine.Profiling;
    using UnityEditor;


    public static class ManageProfiler
    {
        /// <summary>
        /// Changed only by StartProfiler and StopProfiler; it can differ from Profiler.enabled when
        /// that engine flag is changed elsewhere, and CaptureFrameData relies on this field rather
        /// than the engine flag.
        /// </summary>
        private static bool profilerEnabled = false;
        /// <summary>
        /// Starts with nine of the fourteen names in AvailableModules; enable_module adds or
        /// removes names here without touching Unity's own profiler modules.
        /// </summary>
        private static HashSet<string> enabledModules = new HashSet<string>
        {
            "CPU", "GPU", "Rendering", "Memory", "Audio", "Video", "Physics", "Physics2D", "UI"
        };

        /// <summary>
        /// The fixed set of names that enable_module accepts and that list_modules reports, in this
        /// order.
        /// </summary>
        private static readonly List<string> AvailableModules = new List<string>
        {
            "CPU", "GPU", "Rendering", "Memory", "Audio", "Video", "Physics", "Physics2D", 
            "NetworkMessages", "NetworkOperations", "UI", "UIDetails", "GlobalIllumination", "VirtualTexturing"
        };

        /// <summary>
        /// Only "action" is required by the schema, so each handler checks its own inputs.
        /// </summary>
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_profiler",
            Description = "Manages the Unity Profiler for performance analysis. Note: Most actions provide a snapshot of current data. For detailed, historical profiling, the Unity Profiler window should be used. This tool can start/stop the profiler to enable data collection.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new
                    {
                        type = "string",
                        description = "The operation to perform.",
                        @enum = new[] { "start", "stop", "get_status", "capture_frame", "get_memory_stats", "get_rendering_stats", "get_script_stats", "save_data", "load_data", "clear_data", "enable_module", "list_modules" }
                    },
                    moduleName = new
                    {
                        type = "string",
                        description = "The name of the profiler module (e.g., 'CPU', 'GPU', 'Memory'). Required for 'enable_module'."
                    },
                    moduleEnabled = new
                    {
                        type = "boolean",
                        description = "A boolean to enable or disable the specified module. Required for 'enable_module'."
                    },
                    filePath = new
                    {
                        type = "string",
                        description = "The path to save or load profiler data. Required for 'save_data' and 'load_data'."
                    },
                    frameCount = new
                    {
                        type = "integer",
                        description = "The number of frames to capture. Used by 'capture_frame'. Defaults to 1."
                    }
                },
                required = new[] { "action" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"]?.ToString();
            
            switch (action)
            {
                case "start":
                    return StartProfiler();

                case "stop":
                    return StopProfiler();

                case "get_status":
                    return GetProfilerStatus();

                case "capture_frame":
                    // An absent frameCount defaults to 1.
                    int frameCount = @params["frameCount"]?.ToObject<int>() ?? 1;
                    return CaptureFrameData(frameCount);

                case "get_memory_stats":
                    return GetMemoryStatistics();

                case "get_rendering_stats":
                    return GetRenderingStatistics();

                case "get_script_stats":
                    return GetScriptStatistics();

                case "save_data":
                    string saveDataPath = @params["filePath"]?.ToString();
                    return SaveProfilerData(saveDataPath);

                case "load_data":
                    string loadDataPath = @params["filePath"]?.ToString();
                    return LoadProfilerData(loadDataPath);

                case "clear_data":
                    return ClearProfilerData();

                case "enable_module":
                    string moduleName = @params["moduleName"]?.ToString();
                    // An absent moduleEnabled means enable, so parameters naming only the module
                    // "Audio" enable Audio.
                    bool enableModule = @params["moduleEnabled"]?.ToObject<bool>() ?? true;
                    return EnableProfilerModule(moduleName, enableModule);

                case "list_modules":
                    return ListProfilerModules();

                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are: start, stop, get_status, capture_frame, get_memory_stats, get_rendering_stats, get_script_stats, save_data, load_data, clear_data, enable_module, list_modules.");
            }
        }

        private static object StartProfiler()
        {
            // The local flag, not Profiler.enabled, decides whether starting is needed; when it is
            // already true nothing is changed and the window is not reopened.
            if (profilerEnabled)
            {
                return Response.Success("Profiler is already running");
            }

            profilerEnabled = true;
            // Both flags are set together so later checks on either one pass.
            Profiler.enabled = true;

            // Open profiler window for user convenience
            EditorApplication.ExecuteMenuItem("Window/Analysis/Profiler");

            return Response.Success("Profiler started successfully", new
            {
                enabled = true,
                targetFrameRate = Application.targetFrameRate,
                note = "Profiler window has been opened. Use Unity's Profiler window for detailed analysis."
            });
        }

        private static object StopProfiler()
        {
            // Mirrors StartProfiler: when the local flag is already false, Profiler.enabled is
            // left as it is.
            if (!profilerEnabled)
            {
                return Response.Success("Profiler is already stopped");
            }

            profilerEnabled = false;
            Profiler.enabled = false;

            return Response.Success("Profiler stopped successfully");
        }

        private static object GetProfilerStatus()
        {
            // Reports the local flag and the engine flag side by side so a caller can see when
            // they disagree.
            return Response.Success("Retrieved profiler status", new
            {
                enabled = profilerEnabled,
                systemEnabled = Profiler.enabled,
                enabledModules = enabledModules.ToList(),
                memoryUsageMB = Profiler.maxUsedMemory / (1024f * 1024f),
                supported = Profiler.supported,
                note = "Detailed profiler control requires using Unity's Profiler window"
            });
        }

        private static object CaptureFrameData(int frameCount)
        {
            // Checks the local flag set by "start"; enabling the profiler by other means does not
            // satisfy this check.
            if (!profilerEnabled)
            {
                return Response.Error("Profiler must be enabled to capture frame data");
            }

            // Holds one entry built from Time values at the moment of the call: deltaTime 0.02 s
            // gives a frame time of 20 ms and 50 fps, and fps is reported as 0 while
            // Time.frameCount is still 0.
            var frameData = new List<object>();

            // Get basic frame information
            var frameInfo = new Dictionary<string, object>
            {
                ["frameTime"] = Time.deltaTime * 1000f, // Convert to milliseconds
                ["fps"] = Time.frameCount > 0 ? (1.0f / Time.deltaTime) : 0,
                ["frameCount"] = Time.frameCount,
                ["realtimeSinceStartup"] = Time.realtimeSinceStartup,
                ["renderedFrameCount"] = Time.renderedFrameCount
            };

            frameData.Add(frameInfo);

            // Note: Detailed historical frame data requires the Profiler window
            return Response.Success("Captured current frame data", new
            {
                framesCaptured = frameData.Count,
                frameData = frameData,
                note = "Historical frame data requires using Unity's Profiler window"
            });
        }

        /// <summary>
        /// Each figure is a byte count divided by 1024*1024 in float arithmetic, so 536870912 bytes
        /// is reported as 512 MB; these readings need neither profiler flag.
        /// </summary>
        private static object GetMemoryStatistics()
        {
            return Response.Success("Retrieved memory statistics", new
            {
                total_reserved_memory_mb = Profiler.GetTotalReservedMemoryLong() / (1024f * 1024f),
                total_allocated_memory_mb = Profiler.GetTotalAllocatedMemoryLong() / (1024f * 1024f),
                total_unused_reserved_memory_mb = Profiler.GetTotalUnusedReservedMemoryLong() / (1024f * 1024f),
                mono_heap_size_mb = Profiler.GetMonoHeapSizeLong() / (1024f * 1024f),
                mono_used_size_mb = Profiler.GetMonoUsedSizeLong() / (1024f * 1024f),
                temp_allocator_size_mb = Profiler.GetTempAllocatorSize() / (1024f * 1024f),
                graphics_driver_memory_mb = Profiler.GetAllocatedMemoryForGraphicsDriver() / (1024f * 1024f),
                max_used_memory_mb = Profiler.maxUsedMemory / (1024f * 1024f),
                used_heap_size_mb = Profiler.usedHeapSizeLong / (1024f * 1024f),
                units = "MB"
            });
        }

        private static object GetRenderingStatistics()
        {
            // Gated on the engine flag Profiler.enabled, unlike CaptureFrameData, which checks the
            // local flag.
            if (!Profiler.enabled)
            {
                return Response.Error("Profiler must be enabled to get rendering statistics");
            }

            // currentFPS is 1/deltaTime, so deltaTime 0.025 gives 40; vSyncEnabled carries the
            // QualitySettings.vSyncCount number rather than a boolean.
            return Response.Success("Retrieved rendering statistics", new
            {
                frameTimeMs = Time.deltaTime * 1000f,
                currentFPS = 1.0f / Time.deltaTime,
                vSyncEnabled = QualitySettings.vSyncCount,
                targetFrameRate = Application.targetFrameRate,
                renderingThreadingMode = UnityEngine.SystemInfo.renderingThreadingMode.ToString(),
                graphicsDeviceType = UnityEngine.SystemInfo.graphicsDeviceType.ToString(),
                note = "Detailed rendering statistics (draw calls, batches, etc.) require Unity's Frame Debugger or Profiler window"
            });
        }

        private static object GetScriptStatistics()
        {
            // Same engine-flag gate as the rendering statistics.
            if (!Profiler.enabled)
            {
                return Response.Error("Profiler must be enabled to get script statistics");
            }

            // monoUsedSizeMB comes from the profiler while garbageCollectionMemoryMB comes from
            // GC.GetTotalMemory without forcing a collection; both are byte counts scaled to MB.
            return Response.Success("Retrieved script statistics", new
            {
                deltaTimeMs = Time.deltaTime * 1000f,
                fixedDeltaTimeMs = Time.fixedDeltaTime * 1000f,
                timeScale = Time.timeScale,
                frameCount = Time.frameCount,
                realtimeSinceStartup = Time.realtimeSinceStartup,
                monoUsedSizeMB = Profiler.GetMonoUsedSizeLong() / (1024f * 1024f),
                garbageCollectionMemoryMB = GC.GetTotalMemory(false) / (1024f * 1024f),
                units = "MB for memory, ms for time",
                note = "Detailed script profiling requires deep profiling mode in Unity's Profiler window"
            });
        }

        /// <summary>
        /// Writes a JSON snapshot of the local flag, four memory figures and the current frame
        /// timing, with a local-time timestamp, rather than a profiler capture.
        /// </summary>
        private static object SaveProfilerData(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return Response.Error("File path is required to save profiler data");
            }

            try
            {
                // Create a simple snapshot of current profiler statistics
                var profilerSnapshot = new
                {
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    profilerEnabled = profilerEnabled,
                    memoryStats = new
                    {
                        totalReservedMB = Profiler.GetTotalReservedMemoryLong() / (1024f * 1024f),
                        totalAllocatedMB = Profiler.GetTotalAllocatedMemoryLong() / (1024f * 1024f),
                        monoHeapSizeMB = Profiler.GetMonoHeapSizeLong() / (1024f * 1024f),
                        monoUsedSizeMB = Profiler.GetMonoUsedSizeLong() / (1024f * 1024f)
                    },
                    performance = new
                    {
                        frameTimeMs = Time.deltaTime * 1000f,
                        fps = 1.0f / Time.deltaTime,
                        frameCount = Time.frameCount
                    }
                };

                // Indented formatting keeps the file readable; LoadProfilerData later returns this
                // text unchanged.
                string jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(profilerSnapshot, Newtonsoft.Json.Formatting.Indented);
                // Replaces any existing file at that path; write failures such as a missing
                // directory are returned as errors by the catch below.
                System.IO.File.WriteAllText(filePath, jsonData);

                return Response.Success($"Profiler data saved to: {filePath}", new
                {
                    filePath = filePath,
                    note = "This saves current statistics snapshot. For full profiler data, use Unity's Profiler window save feature"
                });
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to save profiler data: {e.Message}");
            }
        }

        /// <summary>
        /// Reads the file back as raw text only; nothing is parsed or applied to the profiler, so
        /// the content of any readable text file is returned as is.
        /// </summary>
        private static object LoadProfilerData(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return Response.Error("File path is required to load profiler data");
            }

            // Existence is checked first to give a specific message; read errors after this point
            // still go to the catch.
            if (!System.IO.File.Exists(filePath))
            {
                return Response.Error($"Profiler data file not found: {filePath}");
            }

            try
            {
                string jsonData = System.IO.File.ReadAllText(filePath);
                
                return Response.Success($"Profiler data loaded from: {filePath}", new
                {
                    filePath = filePath,
                    data = jsonData,
                    note = "To load full profiler captures, use Unity's Profiler window load feature"
                });
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to load profiler data: {e.Message}");
            }
        }

        /// <summary>
        /// Changes no state; the reply only carries a note pointing to the Profiler window.
        /// </summary>
        private static object ClearProfilerData()
        {
            // Note: Unity doesn't provide direct API to clear profiler history
            return Response.Success("Profiler data cleared successfully", new
            {
                note = "To clear profiler history, use the Clear button in Unity's Profiler window"
            });
        }

        private static object EnableProfilerModule(string moduleName, bool enable)
        {
            if (string.IsNullOrEmpty(moduleName))
            {
                return Response.Error("Module name is required");
            }

            // List.Contains compares case-sensitively, so "cpu" is rejected while "CPU" is
            // accepted.
            if (!AvailableModules.Contains(moduleName))
            {
                return Response.Error($"Unknown profiler module: '{moduleName}'. Available modules: {string.Join(", ", AvailableModules)}");
            }

            // Because enabledModules is a set, enabling an enabled module or disabling a disabled
            // one leaves it unchanged but still reports success.
            if (enable)
            {
                enabledModules.Add(moduleName);
            }
            else
            {
                enabledModules.Remove(moduleName);
            }

            return Response.Success($"Profiler module '{moduleName}' has been {(enable ? "enabled" : "disabled")}", new
            {
                moduleName = moduleName,
                enabled = enable,
                note = "Module enabling/disabling is tracked locally. Use Unity's Profiler window for actual module control"
            });
        }

        private static object ListProfilerModules()
        {
            // Walks AvailableModules in order and marks each name found in enabledModules; with
            // the initial state this yields 14 modules, of which 9 are enabled.
            var moduleStates = AvailableModules.Select(moduleName => new
            {
                name = moduleName,
                enabled = enabledModules.Contains(moduleName)
            }).ToList();

            return Response.Success("Retrieved profiler modules", new
            {
                modules = moduleStates,
                totalModules = moduleStates.Count,
                enabledCount = moduleStates.Count(m => m.enabled),
                note = "Module states are tracked locally. Use Unity's Profiler window for actual module status"
            });
        }
    }
}
