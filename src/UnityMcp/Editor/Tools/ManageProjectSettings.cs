/*
 * Reads and writes public static properties of UnityEditor.PlayerSettings through reflection for
 * command callers. HandleCommand dispatches on "action": ListOptions enumerates every property
 * that has both a getter and a setter, with its current value taken through GetSafeValue;
 * GetOptionValue fetches one property by exact name; SetOptionValue converts the incoming JSON
 * value to the property's type, assigns it and then saves assets.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    public static class ManageProjectSettings
    {
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_projectsettings",
            Description = "Manages Unity's global project settings. Allows for listing, retrieving, and updating values in the PlayerSettings class.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new
                    {
                        type = "string",
                        description = "The operation to perform.",
                        @enum = new[] { "list_options", "get_option_value", "set_option_value" }
                    },
                    option = new
                    {
                        type = "string",
                        description = "The name of the project setting option (e.g., 'companyName', 'productName'). Required for 'get_option_value' and 'set_option_value'."
                    },
                    value = new
                    {
                        type = "object",
                        description = "The new value for the specified option. Required for 'set_option_value'."
                    }
                },
                required = new[] { "action" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"].ToString();

            switch (action)
            {
                case "list_options":
                    return ListOptions();
                case "get_option_value":
                    return GetOptionValue(@params["option"].ToString());
                case "set_option_value":
                    string option = @params["option"].ToString();
                    // Newtonsoft turns JSON scalars into plain CLR values here, for example an
                    // integer into a long, which SetOptionValue then converts to the property's
                    // type.
                    object value = @params["value"].ToObject<object>();
                    return SetOptionValue(option, value);
                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are 'list_options', 'get_option_value', and 'set_option_value'.");
            }
        }

        private static object ListOptions()
        {
            // Only properties with both a getter and a setter are listed, so read-only settings
            // are left out even though GetOptionValue can read them.
            var options = typeof(PlayerSettings)
                .GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.CanRead && p.CanWrite)
                .Select(p => new
                {
                    name = p.Name,
                    type = p.PropertyType.Name,
                    value = GetSafeValue(p)
                })
                .ToList();

            return Response.Success("Retrieved project settings options", new { options = options });
        }

        /// <summary>
        /// A getter exception becomes the text "Error retrieving value", so one failing property
        /// does not abort the whole listing.
        /// </summary>
        private static object GetSafeValue(PropertyInfo property)
        {
            try
            {
                var value = property.GetValue(null);
                if (value == null) return null;

                // For types that might cause issues, return string representation
                if (property.PropertyType.Namespace?.StartsWith("UnityEngine") == true)
                {
                    // Values of types whose namespace starts with "UnityEngine", including nested
                    // namespaces such as UnityEngine.Rendering, are sent as their ToString text
                    // instead of being serialized field by field.
                    return value.ToString();
                }

                return value;
            }
            catch
            {
                return "Error retrieving value";
            }
        }

        private static object GetOptionValue(string option)
        {
            // GetProperty matches the name case-sensitively, so "companyName" is found while
            // "CompanyName" is not.
            var property = typeof(PlayerSettings).GetProperty(option, BindingFlags.Public | BindingFlags.Static);
            if (property == null || !property.CanRead)
            {
                return Response.Error($"Option '{option}' not found or is not readable.");
            }

            object value = property.GetValue(null);
            return Response.Success($"Retrieved value for option '{option}'", new { option = option, type = property.PropertyType.Name, value = value });
        }

        private static object SetOptionValue(string option, object value)
        {
            var property = typeof(PlayerSettings).GetProperty(option, BindingFlags.Public | BindingFlags.Static);
            if (property == null || !property.CanWrite)
            {
                return Response.Error($"Option '{option}' not found or is not writable.");
            }

            try
            {
                object typedValue;
                // Enum.Parse accepts a member name or a numeric string such as "1", and matches
                // names case-sensitively.
                if (property.PropertyType.IsEnum)
                {
                    typedValue = Enum.Parse(property.PropertyType, value.ToString());
                }
                else
                {
                    // Convert.ChangeType handles scalar conversions such as a long 30 to int or
                    // the text "true" to bool; a value that cannot be converted throws and is
                    // reported by the catch below.
                    typedValue = Convert.ChangeType(value, property.PropertyType);
                }

                property.SetValue(null, typedValue);
                // Runs after every successful assignment.
                AssetDatabase.SaveAssets(); // Save changes to disk
                // The reply echoes the value as received, not the converted one.
                return Response.Success($"Set value for option '{option}'", new { option = option, value = value });
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to set value for option '{option}': {e.Message}");
            }
        }
    }
}
