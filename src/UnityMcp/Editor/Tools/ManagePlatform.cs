/*
 * Lets a JSON request read, list and change the Editor's active build target. HandleCommand
 * dispatches on the action string, and each action works from the BuildTarget enum: listing walks
 * all its values, the installed list keeps the ones BuildPipeline reports as supported, and
 * switching parses the name back into the enum and asks EditorUserBuildSettings to change the
 * target.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEditor;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Tool for managing the active build platform in the Unity Editor.
    /// </summary>
    public static class ManagePlatform
    {
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_platform",
            Description = "Manages the active build platform in the Unity Editor. Allows querying the current platform, listing all supported or installed platforms, and switching the active platform.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", description = "The operation to perform.", @enum = new[] { "get_current", "list_all", "list_installed", "switch" } },
                    platform = new { type = "string", description = "The target build platform to switch to (e.g., 'Android', 'iOS', 'StandaloneWindows64'). Required for the 'switch' action." }
                },
                required = new[] { "action" }
            })
        };

        /// <summary>
        /// action is required, and 'switch' reads platform without a null check, so a switch
        /// request must include it.
        /// </summary>
        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"].ToString();

            switch (action)
            {
                case "get_current":
                    return GetCurrentPlatform();

                case "list_all":
                    return ListAllPlatforms();

                case "list_installed":
                    return ListInstalledPlatforms();

                case "switch":
                    return SwitchPlatform(@params["platform"].ToString());

                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are 'get_current', 'list_all', 'list_installed' and 'switch'.");
            }
        }


        /// <summary>
        /// Returns the enum name of the active target, the same form that SwitchPlatform parses.
        /// </summary>
        private static object GetCurrentPlatform()
        {
            var currentPlatform = EditorUserBuildSettings.activeBuildTarget.ToString();
            return Response.Success("Retrieved current platform", new { platform = currentPlatform });
        }

        private static object ListAllPlatforms()
        {
            var platforms = new List<string>();
            // Lists every BuildTarget value by name, whether or not support for it is installed.
            foreach (BuildTarget target in Enum.GetValues(typeof(BuildTarget)))
            {
                platforms.Add(target.ToString());
            }
            return Response.Success("Retrieved all supported platforms", new { platforms = platforms });
        }

        private static object ListInstalledPlatforms()
        {
            var installedPlatforms = new List<string>();
            foreach (BuildTarget target in Enum.GetValues(typeof(BuildTarget)))
            {
                // The build target group is derived from the target itself, because
                // IsBuildTargetSupported takes both.
                if (BuildPipeline.IsBuildTargetSupported(BuildPipeline.GetBuildTargetGroup(target), target))
                {
                    installedPlatforms.Add(target.ToString());
                }
            }
            return Response.Success("Retrieved installed platforms", new { platforms = installedPlatforms });
        }

        private static object SwitchPlatform(string platform)
        {
            // Enum.TryParse is called case-sensitively here and also accepts numeric strings, so
            // 'android' fails while the enum name 'Android' succeeds.
            if (!Enum.TryParse(platform, out BuildTarget targetPlatform))
            {
                return Response.Error($"Invalid platform: {platform}. Supported platforms are 'Android', 'iOS', 'Windows', etc.");
            }

            // SwitchActiveBuildTarget returns false when the switch cannot be made, which becomes
            // an error response; on success the message repeats the caller's string.
            if (!EditorUserBuildSettings.SwitchActiveBuildTarget(BuildPipeline.GetBuildTargetGroup(targetPlatform), targetPlatform))
            {
                return Response.Error($"Failed to switch to platform: {platform}");
            }

            return Response.Success($"Switched to platform: {platform}");
        }
    }
}
