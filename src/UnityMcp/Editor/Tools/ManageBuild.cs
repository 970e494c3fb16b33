using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEditor.Build.Reporting;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Reads the build settings and builds the player through BuildPipeline.
    /// </summary>
    public static class ManageBuild
    {
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_build",
            Description = "Reads the build settings (scenes, active build target, development flag) and builds the player, returning the build report's summary.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", description = "The operation to perform.", @enum = new[] { "get_settings", "build" } },
                    outputPath = new { type = "string", description = "The path of the built player. Required for 'build'." },
                    target = new { type = "string", description = "The BuildTarget name (e.g., 'StandaloneLinux64'). Defaults to the active build target. Used by 'build'." },
                    scenes = new { type = "array", items = new { type = "string" }, description = "The scene paths to build. Defaults to the enabled scenes of the build settings. Used by 'build'." },
                    development = new { type = "boolean", description = "Whether to make a development build. Defaults to the build settings' flag. Used by 'build'." }
                },
                required = new[] { "action" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"]?.ToString();

            switch (action)
            {
                case "get_settings":
                    return Response.Success("Retrieved build settings.", new
                    {
                        scenes = EditorBuildSettings.scenes.Select(s => new { path = s.path, enabled = s.enabled }).ToArray(),
                        activeBuildTarget = EditorUserBuildSettings.activeBuildTarget.ToString(),
                        development = EditorUserBuildSettings.development
                    });

                case "build":
                    return Build(@params);

                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are 'get_settings', 'build'.");
            }
        }

        private static object Build(JObject @params)
        {
            string outputPath = @params["outputPath"]?.ToString();
            if (string.IsNullOrEmpty(outputPath))
            {
                return Response.Error("Required parameter 'outputPath' is missing for 'build'.");
            }

            BuildTarget target = EditorUserBuildSettings.activeBuildTarget;
            string targetName = @params["target"]?.ToString();
            if (targetName != null && (!Enum.TryParse(targetName, out target) || !Enum.IsDefined(typeof(BuildTarget), target)))
            {
                return Response.Error($"Invalid build target: '{targetName}'. Use a BuildTarget name such as 'StandaloneLinux64'.");
            }

            string[] scenes = @params["scenes"]?.ToObject<string[]>() ?? EditorBuildSettings.scenes.Where(s => s.enabled).Select(s => s.path).ToArray();
            bool development = @params["development"]?.ToObject<bool>() ?? EditorUserBuildSettings.development;

            BuildReport report = BuildPipeline.BuildPlayer(new BuildPlayerOptions
            {
                scenes = scenes,
                locationPathName = outputPath,
                target = target,
                targetGroup = BuildPipeline.GetBuildTargetGroup(target),
                options = development ? BuildOptions.Development : BuildOptions.None
            });

            BuildSummary summary = report.summary;
            var data = new
            {
                result = summary.result.ToString(),
                outputPath = summary.outputPath,
                totalSize = summary.totalSize,
                totalErrors = summary.totalErrors,
                totalTime = summary.totalTime.TotalSeconds
            };
            if (summary.result != BuildResult.Succeeded)
            {
                return Response.Error($"Build {summary.result} for {target} with {summary.totalErrors} error(s).", data);
            }
            return Response.Success($"Build succeeded for {target}: {summary.outputPath} ({summary.totalSize} bytes).", data);
        }
    }
}
