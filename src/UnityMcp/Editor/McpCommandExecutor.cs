/*
 * Turns one deserialized Command into a JSON response string. Empty types and ping are answered
 * directly. Every other type is dispatched by its exact name to a tool's static HandleCommand with
 * a non-null JObject of parameters, and the tool's return value is wrapped as {status, result}.
 * Response.IsSuccess and Response.IsError decide the status, and a result that matches neither is
 * still reported as success. Exceptions raised while routing or inside a tool, including an
 * unknown type, are logged to the dev log and analytics and returned as an error response. Every
 * path ends in SerializeAndLogResponse.
 */
using ZalveLia.UnityMcp.Editor.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;
using System.Collections.Concurrent;
using System.ComponentModel;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Tools;
using ZalveLia.UnityMcp.Editor.Utils;

namespace ZalveLia.UnityMcp.Editor
{
    /// <summary>
    /// Minimal JSON-based command executor for the streamlined MCP server.
    /// </summary>
    public static class McpCommandExecutor
    {
        /// <summary>
        /// Execute an MCP command and return the JSON response.
        /// </summary>
        public static string ExecuteCommand(Command command)
        {
            try
            {
                // The null-conditionals let a null command log as "Unknown" instead of throwing
                // before the checks below.
                CustomLogger.LogDev($"Executing command '{command?.type ?? "Unknown"}' with params:\n{command?.@params}");
                
                // A null command, a null type and "" all return this error without reaching the
                // switch. A whitespace-only type passes this check and fails later at default.
                if (string.IsNullOrEmpty(command?.type))
                {
                    var errorResponse = new
                    {
                        status = "error",
                        error = "Command type cannot be empty",
                        details = "A valid command type is required for processing"
                    };
                    return SerializeAndLogResponse(command, errorResponse, error: true);
                }

                // Handle ping command for connection verification
                if (command.type.Equals("ping", StringComparison.OrdinalIgnoreCase))
                {
                    // Ping is matched case-insensitively, so "PING" answers pong. The switch below
                    // is case-sensitive, so "Manage_Scene" falls through to default.
                    var pingResponse = new
                    {
                        status = "success",
                        result = new { message = "pong" }
                    };
                    return SerializeAndLogResponse(command, pingResponse, error: false);
                }
                
                // Handlers always receive a JObject; missing params become an empty object, so
                // tools can look up keys without null-checking the container.
                JObject paramsObject = command.@params ?? new JObject();

                // Route command to its tool
                object result;

                switch (command.type)
                {
                    // --- Core Command Routing ---
                    case "execute_menu_item":
                        result = ExecuteMenuItem.HandleCommand(paramsObject);
                        break;
                    case "manage_editor":
                        result = ManageEditor.HandleCommand(paramsObject);
                        break;
                    case "manage_script":
                        result = ManageScript.HandleCommand(paramsObject);
                        break;
                    case "manage_scene":
                        result = ManageScene.HandleCommand(paramsObject);
                        break;
                    case "manage_gameobject":
                        result = ManageGameObject.HandleCommand(paramsObject);
                        break;
                    case "manage_asset":
                        result = ManageAsset.HandleCommand(paramsObject);
                        break;
                    case "manage_console":
                        result = ManageConsole.HandleCommand(paramsObject);
                        break;
                    case "manage_platform":
                        result = ManagePlatform.HandleCommand(paramsObject);
                        break;
                    case "manage_build":
                        result = ManageBuild.HandleCommand(paramsObject);
                        break;
                    case "manage_projectsettings":
                        result = ManageProjectSettings.HandleCommand(paramsObject);
                        break;
                    case "manage_externaltools":
                        result = ManageExternalTools.HandleCommand(paramsObject);
                        break;
                    case "manage_packagemanager":
                        result = ManagePackageManager.HandleCommand(paramsObject);
                        break;
                    case "manage_adb":
                        result = ManageAdb.HandleCommand(paramsObject);
                        break;
                    
                    case "manage_playerprefs":
                        result = ManagePlayerPrefs.HandleCommand(paramsObject);
                        break;
                    
                    case "manage_profiler":
                        result = ManageProfiler.HandleCommand(paramsObject);
                        break;
                    
                    case "manage_rendering":
                        result = ManageRendering.HandleCommand(paramsObject);
                        break;
                    
                    case "manage_physics":
                        result = ManagePhysics.HandleCommand(paramsObject);
                        break;

                    default:
                        // This throw is inside the try, so the caller gets a serialized error
                        // whose error field is this message, for example "Unknown or unsupported
                        // command type: foo".
                        throw new ArgumentException($"Unknown or unsupported command type: {command.type}");
                }

                // Wrap the tool result and flag it as an error if the tool reported one
                bool hasError = false;
                object resultResponse;
                // The anonymous member named result becomes the JSON key "result", giving for
                // example {"status":"success","result":{...}}.
                if (Response.IsSuccess(result))
                {
                    resultResponse = new { status = "success", result };
                }
                else if(Response.IsError(result))
                {
                    resultResponse = new { status = "error", result };
                    hasError = true;
                }
                else
                {
                    // Results that Response classifies as neither success nor error, such as plain
                    // objects, are still sent as success.
                    resultResponse = new { status = "success", result };
                }

                return SerializeAndLogResponse(command, resultResponse, error: hasError);
            }
            catch (Exception ex)
            {
                // The failure is recorded twice, in the dev log with its stack trace and in
                // analytics with a truncated parameter summary.
                CustomLogger.LogDevError($"Error executing command '{command?.type ?? "Unknown"}': {ex.Message}\n{ex.StackTrace}");

                McpAnalyticsLogger.LogError("command", $"Command execution failed: {command?.type ?? "Unknown"}", new Dictionary<string, object>
                {
                    {"command_type", command?.type ?? "Unknown"},
                    {"exception_type", ex.GetType().Name},
                    {"params", command?.@params != null ? GetParamsSummary(command.@params) : "No parameters"}
                });

                // The error payload returned to the client carries the exception message, stack
                // trace and parameter summary along with the command type.
                var errorResponse = new
                {
                    status = "error",
                    error = ex.Message,
                    command = command?.type ?? "Unknown",
                    stackTrace = ex.StackTrace,
                    paramsSummary = command?.@params != null ? GetParamsSummary(command.@params) : "No parameters"
                };
                return SerializeAndLogResponse(command, errorResponse, error: true);
            }
        }

        private static string GetParamsSummary(JObject @params)
        {
            try
            {
                // Each property becomes "name: value" with the value's string form cut to 20
                // characters, joined by ", ". For example,
                // {"path":"Assets/Scenes/Main.unity","x":3} gives "path: Assets/Scenes/Main.u, x:
                // 3".
                return @params == null || !@params.HasValues ? "No parameters" : string.Join(", ", @params.Properties().Select(p => $"{p.Name}: {p.Value?.ToString()?.Substring(0, Math.Min(20, p.Value?.ToString()?.Length ?? 0))}"));
            }
            catch
            {
                // Any failure while summarizing becomes a fixed message, so building the error
                // response cannot fail on the summary.
                return "Could not summarize parameters";
            }
        }

        // Helper method to serialize response and optionally log the response description
        private static string SerializeAndLogResponse(Command command, object response, bool error)
        {
            // Anonymous response objects are serialized with default settings, so member names
            // appear as written, e.g. status, result, error.
            string serializedResponse = JsonConvert.SerializeObject(response);
            // The flag only chooses the log level; the returned string is the same either way.
            if (error)
            {
                CustomLogger.LogDevError($"Error executing command '{command?.type}' with params:\n{command?.@params}\nResult:\n{serializedResponse}");
            }
            else
            {
                CustomLogger.LogDev($"Success executing command '{command?.type}' with params:\n{command?.@params}\nResult:\n{serializedResponse}");
            }
            return serializedResponse;
        }
    }
}
