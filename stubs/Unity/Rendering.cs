// Stand-in of Unity's rendering, lighting, quality and lightmap-baking settings (UnityEngine, UnityEngine.Rendering, UnityEditor), kept in memory with Unity's defaults.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }

    public enum GraphicsTier { Tier1 = 0, Tier2 = 1, Tier3 = 2 }

    public enum GraphicsDeviceType { OpenGLCore = 17, Vulkan = 21, Null = 4 }

    public enum RenderingThreadingMode { Direct = 0, SingleThreaded = 1, MultiThreaded = 2 }

    public partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }

        /// <summary>The quality level's pipeline when it has one, else the project's.</summary>
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? renderPipelineAsset;
    }
}

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static partial class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; } = new Material { name = "Default-Skybox" };
        public static Light sun { get; set; }
    }

    public static partial class QualitySettings
    {
        private static int _level = 5;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static RenderPipelineAsset renderPipeline { get; set; }

        public static int GetQualityLevel() => _level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index >= 0 && index < names.Length)
            {
                _level = index;
            }
        }
    }

    public static partial class Graphics
    {
        public static GraphicsTier activeTier { get; set; } = GraphicsTier.Tier3;
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// Always Null, the value Unity reports when running without graphics, whereas a normal
        /// editor reports its real device.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        /// <summary>
        /// Fixed here, whereas Unity reports the threading mode the editor actually runs in.
        /// </summary>
        public static RenderingThreadingMode renderingThreadingMode => RenderingThreadingMode.MultiThreaded;
    }

    public partial class LightmapData { }

    public static partial class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }
}

namespace UnityEditor
{
    using UnityEngine;

    public static partial class LightmapEditorSettings
    {
        public enum Lightmapper { Enlighten = 0, ProgressiveCPU = 1, ProgressiveGPU = 2 }

        public static Lightmapper lightmapper { get; set; } = Lightmapper.ProgressiveCPU;
    }

    /// <summary>
    /// Lightmap baking: a bake runs over the following editor frames, a tenth each, and leaves one lightmap.
    /// </summary>
    public static partial class Lightmapping
    {
        public static bool realtimeGI { get; set; }
        public static bool bakedGI { get; set; } = true;
        public static bool isRunning { get; private set; }
        public static float buildProgress { get; private set; }

        public static bool BakeAsync()
        {
            if (isRunning)
            {
                return false;
            }
            isRunning = true;
            buildProgress = 0f;
            EditorApplication.update += Advance;
            return true;
        }

        private static void Advance()
        {
            // A frame's update list is fixed when it starts, so a bake cancelled earlier in the frame still gets here.
            if (!isRunning)
            {
                return;
            }
            buildProgress += 0.1f;
            if (buildProgress >= 1f)
            {
                LightmapSettings.lightmaps = new[] { new LightmapData() };
                Stop();
            }
        }

        private static void Stop()
        {
            EditorApplication.update -= Advance;
            isRunning = false;
            buildProgress = 0f;
        }

        public static void Cancel() => Stop();

        public static void Clear() => LightmapSettings.lightmaps = new LightmapData[0];

        /// <summary>
        /// Does nothing here, whereas Unity empties the GI cache on disk.
        /// </summary>
        public static void ClearDiskCache() { }
    }
}
