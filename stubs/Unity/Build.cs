// Stand-in of Unity's player build API: build settings, BuildPipeline.BuildPlayer writing a small player file, and its build report.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEditor.Build.Reporting;
using Debug = UnityEngine.Debug;

namespace UnityEditor
{
    [Flags]
    public enum BuildOptions { None = 0, Development = 1 }

    public partial struct BuildPlayerOptions
    {
        public string[] scenes { get; set; }
        public string locationPathName { get; set; }
        public BuildTargetGroup targetGroup { get; set; }
        public BuildTarget target { get; set; }
        public BuildOptions options { get; set; }
    }

    public partial class EditorBuildSettingsScene
    {
        public string path { get; set; }
        public bool enabled { get; set; }

        public EditorBuildSettingsScene(string path, bool enabled)
        {
            this.path = path;
            this.enabled = enabled;
        }
    }

    public static partial class EditorBuildSettings
    {
        public static EditorBuildSettingsScene[] scenes { get; set; } = new EditorBuildSettingsScene[0];
    }

    public static partial class EditorUserBuildSettings
    {
        public static bool development { get; set; }
    }

    public static partial class BuildPipeline
    {
        /// <summary>
        /// Writes a small JSON file at the output path naming the target and the scenes. The build fails, logging each
        /// error, when there is no output path or no scene, a scene file is missing, or the target is not supported.
        /// </summary>
        public static BuildReport BuildPlayer(BuildPlayerOptions buildPlayerOptions)
        {
            var watch = Stopwatch.StartNew();
            var errors = new List<string>();
            string[] scenes = buildPlayerOptions.scenes ?? new string[0];
            if (string.IsNullOrEmpty(buildPlayerOptions.locationPathName))
            {
                errors.Add("The build location path is empty.");
            }
            if (scenes.Length == 0)
            {
                errors.Add("No scenes to build: add scenes to the build settings or pass them to the build.");
            }
            foreach (string scene in scenes)
            {
                if (!File.Exists(scene))
                {
                    errors.Add($"Scene file not found: '{scene}'.");
                }
            }
            if (!IsBuildTargetSupported(buildPlayerOptions.targetGroup, buildPlayerOptions.target))
            {
                errors.Add($"Build target {buildPlayerOptions.target} is not supported: its module is not installed.");
            }

            ulong size = 0;
            if (errors.Count == 0)
            {
                string output = Path.GetFullPath(buildPlayerOptions.locationPathName);
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                var player = new JObject
                {
                    ["target"] = buildPlayerOptions.target.ToString(),
                    ["development"] = (buildPlayerOptions.options & BuildOptions.Development) != 0,
                    ["scenes"] = new JArray(scenes)
                };
                File.WriteAllText(output, player.ToString(Formatting.Indented));
                size = (ulong)new FileInfo(output).Length;
            }
            foreach (string error in errors)
            {
                Debug.LogError(error);
            }

            return new BuildReport
            {
                summary = new BuildSummary
                {
                    result = errors.Count == 0 ? BuildResult.Succeeded : BuildResult.Failed,
                    outputPath = buildPlayerOptions.locationPathName,
                    platform = buildPlayerOptions.target,
                    totalSize = size,
                    totalErrors = errors.Count,
                    totalTime = watch.Elapsed
                }
            };
        }
    }
}

namespace UnityEditor.Build.Reporting
{
    public enum BuildResult { Unknown = 0, Succeeded = 1, Failed = 2, Cancelled = 3 }

    public partial struct BuildSummary
    {
        public BuildResult result { get; internal set; }
        public string outputPath { get; internal set; }
        public BuildTarget platform { get; internal set; }
        public ulong totalSize { get; internal set; }
        public int totalErrors { get; internal set; }
        public TimeSpan totalTime { get; internal set; }
    }

    public partial class BuildReport : UnityEngine.Object
    {
        public BuildSummary summary { get; internal set; }
    }
}
