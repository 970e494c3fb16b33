/*
 * Exposes Unity PlayerPrefs to command callers: HandleCommand reads the "action" string from the
 * JSON parameters and routes to one private handler, passing the "key", "value" and "valueType"
 * fields as each one needs them. Each handler validates its own input and returns a
 * Response.Success or Response.Error object instead of throwing. Reads and type queries share
 * GetKeyValueAndType, which infers whether a key holds an int, float or string by probing the
 * PlayerPrefs getters with sentinel defaults. Writes and deletes change PlayerPrefs, and the
 * "save" action calls PlayerPrefs.Save to write pending changes to disk.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    public static class ManagePlayerPrefs
    {
        /// <summary>
        /// The schema is rebuilt on each access and marks only "action" as required, so each
        /// handler must reject a missing key, value or valueType itself.
        /// </summary>
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_playerprefs",
            Description = "Manages Unity's PlayerPrefs, a simple, persistent key-value storage system for saving and retrieving data (int, float, string) between game sessions.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new
                    {
                        type = "string",
                        description = "The operation to perform.",
                        @enum = new[] { "exists_key", "get_key_type", "read_key", "write_key", "delete_key", "delete_all_keys", "save" }
                    },
                    key = new
                    {
                        type = "string",
                        description = "The key for the PlayerPrefs entry. Required for all actions except 'delete_all_keys' and 'save'."
                    },
                    value = new
                    {
                        type = new[] { "string", "number", "integer" },
                        description = "The value to write. Required for the 'write_key' action."
                    },
                    valueType = new
                    {
                        type = "string",
                        description = "The type of the value to write. Required for the 'write_key' action.",
                        @enum = new[] { "int", "float", "string" }
                    }
                },
                required = new[] { "action" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            // A missing "action" becomes null and falls to the default case, whose message then
            // shows empty quotes.
            string action = @params["action"]?.ToString();

            switch (action)
            {

                case "exists_key":
                    // A missing "key" arrives here as null; each key-based handler turns null or
                    // empty into an error before touching PlayerPrefs.
                    return ExistsKey(@params["key"]?.ToString());
                
                
                case "get_key_type":
                    return GetKeyType(@params["key"]?.ToString());
                
                
                case "read_key":
                    return ReadKey(@params["key"]?.ToString());
                
                
                case "write_key":
                    // The value is passed as the raw JToken so WriteKey can convert it according
                    // to valueType instead of forcing it to text here.
                    return WriteKey(@params["key"]?.ToString(), 
                        @params["value"], 
                        @params["valueType"]?.ToString());
                
                
                case "delete_key":
                    return DeleteKey(@params["key"]?.ToString());
                
                
                case "delete_all_keys":
                    return DeleteAllKeys();
                
                
                case "save":
                    return SavePlayerPrefs();
                
                
                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are: 'exists_key', 'get_key_type', 'read_key', 'write_key', 'delete_key', 'delete_all_keys', 'save'.");
            }
        }

        private static object ExistsKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Response.Error("Key cannot be null or empty");
            }

            // A missing key is a successful result with exists = false, not an error.
            bool exists = PlayerPrefs.HasKey(key);
            return Response.Success($"Key '{key}' existence check completed", new
            {
                key = key,
                exists = exists
            });
        }

        private static object GetKeyType(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Response.Error("Key cannot be null or empty");
            }

            // Unlike ExistsKey, an absent key is an error here, so a caller never receives a type
            // for a key that is not stored.
            if (!PlayerPrefs.HasKey(key))
            {
                return Response.Error($"Key '{key}' does not exist");
            }

            // PlayerPrefs doesn't provide a direct way to check the type, so we need to check by attempting to retrieve values
            string type = GetKeyValueAndType(key).type;
            
            return Response.Success($"Retrieved type for key '{key}'", new
            {
                key = key,
                type = type
            });
        }

        private static object ReadKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Response.Error("Key cannot be null or empty");
            }

            if (!PlayerPrefs.HasKey(key))
            {
                return Response.Error($"Key '{key}' does not exist");
            }

            // We need to determine the type and retrieve the appropriate value
            var (value, type) = GetKeyValueAndType(key);
            
            return Response.Success($"Read value for key '{key}'", new
            {
                key = key,
                value = value,
                type = type
            });
        }

        /// <summary>
        /// Validates key, value token and valueType in that order, then converts the token and
        /// calls the matching PlayerPrefs setter; the reply echoes the converted value rather than
        /// the raw input.
        /// </summary>
        private static object WriteKey(string key, JToken value, string valueType)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Response.Error("Key cannot be null or empty");
            }

            if (value == null)
            {
                return Response.Error("Value cannot be null");
            }

            if (string.IsNullOrEmpty(valueType))
            {
                return Response.Error("Value type must be specified ('int', 'float', or 'string')");
            }

            try
            {
                // Lower-casing makes "Int" or "FLOAT" valid; any other name reaches the default
                // error without writing anything.
                switch (valueType.ToLower())
                {
                    case "int":
                        // A token that cannot convert to int, such as the text "abc", throws and
                        // is reported by the catch below, leaving the stored key unchanged.
                        int intValue = value.ToObject<int>();
                        PlayerPrefs.SetInt(key, intValue);
                        return Response.Success($"Wrote int value to key '{key}'", new
                        {
                            key = key,
                            value = intValue,
                            type = "int"
                        });
                    
                    case "float":
                        float floatValue = value.ToObject<float>();
                        PlayerPrefs.SetFloat(key, floatValue);
                        return Response.Success($"Wrote float value to key '{key}'", new
                        {
                            key = key,
                            value = floatValue,
                            type = "float"
                        });
                    
                    case "string":
                        // Any token type is accepted for strings: a JSON number 5 is stored as the
                        // text "5".
                        string stringValue = value.ToString();
                        PlayerPrefs.SetString(key, stringValue);
                        return Response.Success($"Wrote string value to key '{key}'", new
                        {
                            key = key,
                            value = stringValue,
                            type = "string"
                        });
                    
                    default:
                        return Response.Error($"Invalid value type '{valueType}'. Must be 'int', 'float', or 'string'.");
                }
            }
            catch (Exception e)
            {
                // Conversion errors and PlayerPrefs errors both end here, so WriteKey returns an
                // error object instead of throwing to the caller.
                return Response.Error($"Failed to write value: {e.Message}");
            }
        }

        private static object DeleteKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Response.Error("Key cannot be null or empty");
            }

            // Deleting an absent key is reported as an error rather than treated as a no-op.
            if (!PlayerPrefs.HasKey(key))
            {
                return Response.Error($"Key '{key}' does not exist");
            }

            PlayerPrefs.DeleteKey(key);
            return Response.Success($"Deleted key '{key}'", new
            {
                key = key
            });
        }

        private static object DeleteAllKeys()
        {
            // Takes no key and applies no filter: every stored entry is removed.
            PlayerPrefs.DeleteAll();
            return Response.Success("Deleted all PlayerPrefs keys");
        }

        private static object SavePlayerPrefs()
        {
            // Writes the pending PlayerPrefs changes made by the write and delete actions to disk.
            PlayerPrefs.Save();
            return Response.Success("PlayerPrefs saved to disk");
        }

        /// <summary>
        /// Infers a key's stored type because PlayerPrefs exposes no type query: it reads the key
        /// as a string first and tests a non-empty string against the int and float getters before
        /// settling on string; otherwise it probes the int getter and then the float getter, each
        /// with a sentinel default meaning "no value of this type". Both callers check HasKey
        /// first, so the final fallback is reached only when every probe returns its sentinel.
        /// </summary>
        private static (object value, string type) GetKeyValueAndType(string key)
        {
            // Try to determine the type by attempting to parse
            string stringValue = PlayerPrefs.GetString(key, null);
            
            // A null result (from the null default) and an empty string both skip to the int and
            // float probes, so a stored empty string is decided by those probes.
            if (!string.IsNullOrEmpty(stringValue))
            {
                // It's a string or was saved as a string
                // Try to parse as int first
                if (int.TryParse(stringValue, out int intValue))
                {
                    // int.MaxValue is the "no int value" marker; int is chosen only when the int
                    // reading also equals the number parsed from the text, for example text "42"
                    // with an int reading of 42.
                    int prefsInt = PlayerPrefs.GetInt(key, int.MaxValue);
                    if (prefsInt != int.MaxValue && prefsInt == intValue)
                    {
                        return (prefsInt, "int");
                    }
                }
                
                // Try to parse as float
                if (float.TryParse(stringValue, out float floatValue))
                {
                    // NaN marks "no float value"; the two readings must agree within 0.0001, so
                    // text "1.5" with a float reading of 1.5 yields "float".
                    float prefsFloat = PlayerPrefs.GetFloat(key, float.NaN);
                    if (!float.IsNaN(prefsFloat) && Math.Abs(prefsFloat - floatValue) < 0.0001f)
                    {
                        return (prefsFloat, "float");
                    }
                }
                
                // Default to string
                return (stringValue, "string");
            }
            
            // Try as int (if not found as string)
            int intValueCheck = PlayerPrefs.GetInt(key, -2147483647);
            // The default passed in the call above is the marker for "no int value", so any other
            // reading is treated as an int.
            if (intValueCheck != -2147483647)
            {
                return (intValueCheck, "int");
            }
            
            // Try as float (if not found as string or int)
            float floatValueCheck = PlayerPrefs.GetFloat(key, float.NaN);
            // NaN coming back from the default means no float was found either.
            if (!float.IsNaN(floatValueCheck))
            {
                return (floatValueCheck, "float");
            }
            
            // If we get here, it doesn't exist or we couldn't determine the type
            return (PlayerPrefs.GetString(key, ""), "string");
        }
    }
}
