/*
 * Registers one server entry, keyed by McpServerName, in the JSON configuration files of several
 * MCP clients, and reports whether each file already holds that entry. Each Configure method works
 * in the same order. It requires McpRelayInstaller to report an installed relay, resolves the
 * client's file path, parses the file (or starts an empty JObject), ensures the container object
 * exists, and returns early if the key is present. Otherwise it inserts a launcher entry and
 * rewrites the whole file indented. ConfigureForCopilot nests servers under mcp.servers and
 * requires the file to exist already, while the others create the directory and file when missing.
 * The IsConfigured methods reread the same path and look up the same key without writing anything.
 */
using ZalveLia.UnityMcp.Editor.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEditor;

namespace ZalveLia.UnityMcp.Editor
{
    /// <summary>
    /// Configures MCP clients.
    /// </summary>
    public static class McpClientConfigurator
    {
        /// <summary>
        /// Name under which the server is registered in client configurations.
        /// </summary>
        public const string McpServerName = "ZalveLia - Advanced Unity MCP";

        /// <summary>
        /// Gets the path to the ZalveLia MCP configuration file.
        /// </summary>
        private static string GetZalveLiaConfigPath()
        {
            // UserProfile is the home directory on every OS, so this path has no platform branch;
            // a home of /home/u yields /home/u/.zalvelia/config/mcp_config.json.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(userProfile, ".zalvelia", "config", "mcp_config.json");
        }

        /// <summary>
        /// Creates a platform-specific server configuration for ZalveLia using cmd/bash wrappers.
        /// </summary>
        private static JObject CreatePlatformServerConfig()
        {
            // Both branches point into the same installation directory; only the script file and
            // the interpreter that runs it differ.
            var launcherPath = McpRelayInstaller.GetInstallationPath();
            
            // On Windows the .bat goes through cmd.exe /c, which runs the script and then exits;
            // on every other OS the .sh is passed to bash as an argument, so it does not need an
            // executable bit.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new JObject
                {
                    ["command"] = "cmd.exe",
                    ["args"] = new JArray { "/c", Path.Combine(launcherPath, "launch.bat") }
                };
            }
            else
            {
                return new JObject
                {
                    ["command"] = "bash",
                    ["args"] = new JArray { Path.Combine(launcherPath, "launch.sh") }
                };
            }
        }

        /// <summary>
        /// Creates the ZalveLia server configuration with Unity-specific settings.
        /// </summary>
        private static JObject CreateZalveLiaServerConfig()
        {
            // Unlike CreatePlatformServerConfig, the script path itself is the command and args
            // stays empty, so no interpreter is named in this entry.
            var launcherPath = McpRelayInstaller.GetInstallationPath();

            // Platform-specific command configuration
            var command = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(launcherPath, "launch.bat")
                : Path.Combine(launcherPath, "launch.sh");
            
            // Base configuration for ZalveLia
            var config = new JObject
            {
                ["transport"] = "stdio",
                ["enabled"] = true,
                ["command"] = command,
                ["args"] = new JArray(),
                ["env"] = new JObject(),
                ["url"] = null,
                ["headers"] = null
            };

            // The entry is serialized with all seven keys; url and headers are written as explicit
            // JSON nulls rather than being left out.
            return config;
        }

        /// <summary>
        /// Configures ZalveLia.
        /// </summary>
        public static void ConfigureForZalveLia()
        {
            // The installation check runs before any file I/O, so no directory or config file is
            // created while the relay is missing.
            if (!McpRelayInstaller.IsInstalled())
            {
                // The throw below is outside the try, so this case is logged once through LogError
                // and never reaches the critical-error catch.
                var ex = new Exception("Server is not installed. Please install it first.");
                McpAnalyticsLogger.LogError("configuration", "Relay server not installed", new Dictionary<string, object>
                {
                    {"client", "zalvelia"}
                });
                throw ex;
            }

            var configPath = GetZalveLiaConfigPath();
            var configDir = Path.GetDirectoryName(configPath);

            // Directory creation sits outside the try; an I/O failure here propagates to the
            // caller without analytics logging.
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            try
            {
                JObject root;
                // A missing file counts as an empty object, so the first run writes a fresh file.
                // Invalid JSON makes JObject.Parse throw, which the catch logs and rethrows.
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    root = JObject.Parse(json);
                }
                else
                {
                    root = new JObject();
                }

                // The "as" cast yields null both when the key is absent and when it holds a
                // non-object such as an array. In that second case the value is replaced by an
                // empty object and its old contents are dropped.
                var mcpServers = root["mcpServers"] as JObject;
                if (mcpServers == null)
                {
                    mcpServers = new JObject();
                    root["mcpServers"] = mcpServers;
                }

                // Check if already configured
                if (mcpServers[McpServerName] != null)
                {
                    // Any existing entry under the name counts as configured, whatever it
                    // contains, so this method never rewrites an entry; to change one, the key
                    // must first be removed from the file.
                    CustomLogger.Log("Server already configured.");
                    return;
                }

                // Add server configuration
                mcpServers[McpServerName] = CreateZalveLiaServerConfig();

                // Write configuration back to file
                var updatedJson = root.ToString(Newtonsoft.Json.Formatting.Indented);
                // The file is rebuilt from the parsed tree, so other clients' entries and
                // top-level keys keep their values, but the original formatting is not kept.
                File.WriteAllText(configPath, updatedJson);

                CustomLogger.Log("Server configured successfully.");
            }
            catch (Exception ex)
            {
                // The stack trace and exception type name go to analytics, and the bare throw
                // rethrows the original exception with its stack intact.
                McpAnalyticsLogger.LogCriticalError("configuration", "Failed to configure ZalveLia", ex.StackTrace, new Dictionary<string, object>
                {
                    {"client", "zalvelia"},
                    {"exception_type", ex.GetType().Name}
                });
                throw;
            }
        }

        /// <summary>
        /// Checks if ZalveLia is configured.
        /// </summary>
        /// <returns>True if ZalveLia is configured, false otherwise.</returns>
        public static bool IsConfiguredForZalveLia()
        {
            // Reading has no try, so a malformed file makes this method throw instead of returning
            // false.
            var configPath = GetZalveLiaConfigPath();

            if (!File.Exists(configPath))
            {
                return false;
            }

            var json = File.ReadAllText(configPath);
            var root = JObject.Parse(json);
            var mcpServers = root["mcpServers"] as JObject;

            // The null-conditional index turns both a missing and a non-object mcpServers into
            // false.
            return mcpServers?[McpServerName] != null;
        }

        /// <summary>
        /// Gets the VSCode settings file path for the current platform.
        /// </summary>
        /// <returns>The full path to the VSCode settings.json file.</returns>
        /// <exception cref="NotSupportedException">Thrown when the operating system is not supported.</exception>
        private static string GetVSCodeSettingsPath()
        {
            string path;

            // OSX is tested before Linux. Each supported OS maps to its per-user settings.json
            // (ApplicationData on Windows, Library/Application Support on OSX, .config on Linux);
            // any other OS throws, and the two Copilot methods then throw too.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                path = Path.Combine(appData, "Code", "User", "settings.json");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                path = Path.Combine(home, "Library", "Application Support", "Code", "User", "settings.json");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                path = Path.Combine(home, ".config", "Code", "User", "settings.json");
            }
            else
            {
                throw new NotSupportedException("Unsupported OS platform.");
            }

            return path;
        }

        /// <summary>
        /// Configures VSCode to use this MCP server.
        /// </summary>
        public static void ConfigureForCopilot()
        {
            // The same installation gate as the other Configure methods, tagged with its own
            // client value in analytics.
            if (!McpRelayInstaller.IsInstalled())
            {
                var ex = new Exception("Server is not installed. Please install it first.");
                McpAnalyticsLogger.LogError("configuration", "Relay server not installed", new Dictionary<string, object>
                {
                    {"client", "github_copilot"}
                });
                throw ex;
            }

            var settingsPath = GetVSCodeSettingsPath();

            // Unlike the other clients, a missing settings file is an error rather than a reason
            // to create one, so no directory is made and nothing is written.
            if (!File.Exists(settingsPath))
            {
                var ex = new FileNotFoundException($"VS Code settings file not found at {settingsPath}. Please ensure VS Code is installed.");
                McpAnalyticsLogger.LogError("configuration", "VS Code settings not found", new Dictionary<string, object>
                {
                    {"client", "github_copilot"},
                    {"settings_path", settingsPath}
                });
                // Thrown before the try, so this failure is logged once as a plain error and not
                // as a critical one.
                throw ex;
            }

            try
            {
                var settingsJson = File.ReadAllText(settingsPath);
                // The settings file holds many unrelated keys; only mcp.servers is touched, and
                // everything else is written back with the same values.
                var settings = JObject.Parse(settingsJson);

                // Ensure mcp section exists
                var mcpSection = settings["mcp"] as JObject;
                // Two levels are ensured. Settings with no "mcp" key end up as
                // {"mcp":{"servers":{McpServerName:{command,args}}}}, and an existing mcp object
                // keeps its other keys.
                if (mcpSection == null)
                {
                    mcpSection = new JObject();
                    settings["mcp"] = mcpSection;
                }
                JObject servers = mcpSection["servers"] as JObject;
                if (servers == null)
                {
                    servers = new JObject();
                    mcpSection["servers"] = servers;
                }

                // Check if already configured
                if (servers[McpServerName] != null)
                {
                    CustomLogger.Log("Server already configured for Copilot.");
                    // This return leaves the try normally, so an existing entry is neither logged
                    // as a failure nor rewritten.
                    return;
                }

                // Platform-specific command configuration
                servers[McpServerName] = CreatePlatformServerConfig();

                // Write settings back to file
                var updatedJson = settings.ToString(Newtonsoft.Json.Formatting.Indented);
                // The whole settings file is rewritten indented; if writing fails, the catch below
                // logs it as critical and rethrows.
                File.WriteAllText(settingsPath, updatedJson);

                CustomLogger.Log("Server configured successfully for Copilot.");
            }
            catch (Exception ex)
            {
                McpAnalyticsLogger.LogCriticalError("configuration", "Failed to configure Copilot", ex.StackTrace, new Dictionary<string, object>
                {
                    {"client", "github_copilot"},
                    {"exception_type", ex.GetType().Name}
                });
                throw;
            }
        }

        /// <summary>
        /// Checks if VSCode is configured to use this MCP server.
        /// </summary>
        /// <returns>True if VSCode is configured to use this MCP server, false otherwise.</returns>
        public static bool IsConfiguredForCopilot()
        {
            // Path resolution happens first, so on an unsupported OS this check throws rather than
            // returning false.
            var settingsPath = GetVSCodeSettingsPath();

            if (!File.Exists(settingsPath))
            {
                return false;
            }

            var settingsJson = File.ReadAllText(settingsPath);
            var settings = JObject.Parse(settingsJson);

            // Check if MCP servers are configured
            var mcpSection = settings["mcp"] as JObject;
            // Each nesting level is checked separately, and the first missing or non-object level
            // returns false; a parse error still propagates.
            if (mcpSection == null)
            {
                return false;
            }

            JObject servers = mcpSection["servers"] as JObject;
            if (servers == null)
            {
                return false;
            }

            // Check for our server entry
            return servers[McpServerName] != null;
        }

        /// <summary>
        /// Gets the Cursor configuration file path for the current platform.
        /// </summary>
        private static string GetCursorConfigPath()
        {
            // The same home-relative .cursor/mcp.json is used on every OS, so there is no platform
            // branch.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".cursor",
                "mcp.json"
            );
        }

        /// <summary>
        /// Configures Cursor to use ZalveLia.
        /// </summary>
        public static void ConfigureForCursor()
        {
            // Unlike the ZalveLia and Copilot paths, failures in this method are not logged to
            // analytics and exceptions pass straight to the caller.
            if (!McpRelayInstaller.IsInstalled())
            {
                throw new Exception("Server is not installed. Please install it first.");
            }

            var configPath = GetCursorConfigPath();
            var configDir = Path.GetDirectoryName(configPath);

            // A missing .cursor directory is created so that the first write can succeed.
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            JObject config;
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                config = JObject.Parse(json);
            }
            else
            {
                config = new JObject();
            }

            var servers = config["mcpServers"] as JObject;
            if (servers == null)
            {
                servers = new JObject();
                config["mcpServers"] = servers;
            }

            // Presence of the key alone means configured; an entry with a different command is
            // left as it is.
            if (servers[McpServerName] != null)
            {
                CustomLogger.Log("Server already configured for Cursor.");
                return;
            }

            // Add our server configuration
            servers[McpServerName] = CreatePlatformServerConfig();

            // Write the updated config
            var updatedJson = config.ToString(Newtonsoft.Json.Formatting.Indented);
            // An I/O or parse exception in this method reaches the caller unchanged.
            File.WriteAllText(configPath, updatedJson);

            CustomLogger.Log("Server configured successfully for Cursor.");
        }

        /// <summary>
        /// Checks if Cursor is configured to use ZalveLia.
        /// </summary>
        /// <returns>True if Cursor is configured to use ZalveLia, false otherwise.</returns>
        public static bool IsConfiguredForCursor()
        {
            var configPath = GetCursorConfigPath();
            // No file means not configured; unreadable or malformed JSON throws.
            if (!File.Exists(configPath))
            {
                return false;
            }

            var json = File.ReadAllText(configPath);
            var config = JObject.Parse(json);

            var servers = config["mcpServers"] as JObject;
            if (servers == null)
            {
                return false;
            }

            return servers[McpServerName] != null;
        }

        /// <summary>
        /// Gets the Windsurf configuration file path for the current platform.
        /// </summary>
        /// <returns>The full path to the Windsurf configuration file.</returns>
        private static string GetWindsurfConfigPath()
        {
            // The home-relative .codeium/windsurf path is the same on every OS.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".codeium", "windsurf", "mcp_config.json");
        }

        /// <summary>
        /// Configures Windsurf to use ZalveLia.
        /// </summary>
        public static void ConfigureForWindsurf()
        {
            if (!McpRelayInstaller.IsInstalled())
            {
                throw new Exception("Server is not installed. Please install it first.");
            }

            var configPath = GetWindsurfConfigPath();
            var configDir = Path.GetDirectoryName(configPath);

            // Both nested directories are created in one call if missing.
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            JObject config;
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                config = JObject.Parse(json);
            }
            else
            {
                config = new JObject();
            }

            // A non-object mcpServers value is replaced by an empty object before insertion.
            var mcpServers = config["mcpServers"] as JObject;
            if (mcpServers == null)
            {
                mcpServers = new JObject();
                config["mcpServers"] = mcpServers;
            }

            // Check if already configured
            if (mcpServers[McpServerName] != null)
            {
                CustomLogger.Log("Server already configured for Windsurf.");
                return;
            }

            // Platform-specific command configuration
            mcpServers[McpServerName] = CreatePlatformServerConfig();

            // Write configuration back to file
            var updatedJson = config.ToString(Newtonsoft.Json.Formatting.Indented);
            // The entry comes from CreatePlatformServerConfig, so it carries the
            // interpreter-plus-script form rather than the transport fields used by
            // ConfigureForZalveLia.
            File.WriteAllText(configPath, updatedJson);

            CustomLogger.Log("Server configured successfully for Windsurf.");
        }

        /// <summary>
        /// Checks if Windsurf is configured to use ZalveLia.
        /// </summary>
        /// <returns>True if Windsurf is configured to use ZalveLia, false otherwise.</returns>
        public static bool IsConfiguredForWindsurf()
        {
            var configPath = GetWindsurfConfigPath();

            if (!File.Exists(configPath))
            {
                return false;
            }

            var json = File.ReadAllText(configPath);
            var config = JObject.Parse(json);
            var servers = config["mcpServers"] as JObject;

            // Returns false for a missing file or section and true only when the key holds a
            // non-null token.
            return servers?[McpServerName] != null;
        }

        /// <summary>
        /// Gets the Claude configuration file path for the current platform.
        /// </summary>
        private static string GetClaudeConfigPath()
        {
            // The same three-way OS split as GetVSCodeSettingsPath; an unsupported OS throws here,
            // so both Claude methods throw there as well.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "Claude", "claude_desktop_config.json");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(home, "Library", "Application Support", "Claude", "claude_desktop_config.json");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(home, ".config", "Claude", "claude_desktop_config.json");
            }
            else
            {
                throw new NotSupportedException("Unsupported OS platform.");
            }
        }

        /// <summary>
        /// Configures Claude client to use ZalveLia.
        /// </summary>
        public static void ConfigureForClaude()
        {
            if (!McpRelayInstaller.IsInstalled())
            {
                throw new Exception("Server is not installed. Please install it first.");
            }

            var configPath = GetClaudeConfigPath();
            var configDir = Path.GetDirectoryName(configPath);

            // Create config directory if it doesn't exist
            if (!Directory.Exists(configDir))
            {
                // On a first run the client's folder may not exist yet; creating it lets
                // WriteAllText succeed.
                Directory.CreateDirectory(configDir);
            }

            JObject claudeConfig;

            // Read existing config if it exists
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                claudeConfig = JObject.Parse(json);
            }
            else
            {
                claudeConfig = new JObject();
            }

            var servers = claudeConfig["mcpServers"] as JObject;
            if (servers == null)
            {
                servers = new JObject();
                claudeConfig["mcpServers"] = servers;
            }

            // As with the other clients, an existing key stops the method before any write.
            if (servers[McpServerName] != null)
            {
                CustomLogger.Log("Server already configured for Claude.");
                return;
            }

            // Add our server configuration
            servers[McpServerName] = CreatePlatformServerConfig();

            // Write the updated configuration
            string updatedJson = claudeConfig.ToString(Newtonsoft.Json.Formatting.Indented);
            // The whole file is rewritten indented, keeping any other entries under mcpServers.
            File.WriteAllText(configPath, updatedJson);

            CustomLogger.Log("Server configured successfully for Claude.");
        }

        private class CmPluginConfigurationMcpServer
        {
            public string Name;
            public string Command;
            public List<string> Args;
        }

        /// <summary>
        /// Checks if Claude client is configured to use ZalveLia.
        /// </summary>
        /// <returns>True if Claude client is configured to use ZalveLia, false otherwise.</returns>
        public static bool IsConfiguredForClaude()
        {
            var configPath = GetClaudeConfigPath();

            // A missing config file reads as not configured; parse errors are not caught.
            if (!File.Exists(configPath))
            {
                return false;
            }

            var json = File.ReadAllText(configPath);
            var config = JObject.Parse(json);
            var servers = config["mcpServers"] as JObject;

            // The null-conditional covers a missing or non-object mcpServers section.
            return servers?[McpServerName] != null;
        }
    }
}
