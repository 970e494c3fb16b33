/*
 * Sends editor usage and error telemetry as JSON POSTs to an analytics HTTP endpoint, without
 * waiting for them to finish. On editor load, a deferred callback sends a one-time "installed"
 * event, guarded by a flag in EditorPrefs. Other code calls the public methods to report dashboard
 * opens and closes, client setup, manual configuration and errors. Each of those methods builds a
 * property dictionary and hands it to LogEvent, which starts SendEventToApiAsync without awaiting
 * it, so callers return at once and failures only reach CustomLogger.LogDev. State is shared
 * through EditorPrefs (install flag, install date, launch count) and an in-memory map of open
 * dashboard windows, so a close is reported only after an open for the same window id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEditor;
using UnityEngine;

namespace ZalveLia.UnityMcp.Editor.Utils
{
    public static class McpAnalyticsLogger
    {
        /// <summary>
        /// Once this flag is true, CheckAndLogInstallation sends nothing on later loads.
        /// EditorPrefs are per-user editor preferences, so the flag is shared by every project on
        /// the machine.
        /// </summary>
        private const string InstallationTrackedKey = "UnityMcpBridge.Analytics.InstallationTracked";
        /// <summary>
        /// LogDashboardOpened increments this count and LogClientConfigured reads it without
        /// changing it.
        /// </summary>
        private const string LaunchCountKey = "UnityMcpBridge.Analytics.LaunchCount";
        private const string AnalyticsPrefix = "[MCP Analytics]";
        /// <summary>
        /// Sent as clientId in every payload built by SendEventToApiAsync.
        /// </summary>
        private const string AnalyticsClientId = "UnityMcpBridge";

        // API Configuration
        private static readonly bool UseProductionApi = true; // Change to test against local/test API
        private const string DevApiUrl = "https://dev.api.example";
        private const string ProdApiUrl = "https://prod.api.example";
        private const string AnalyticsEndpoint = "/analytics/track";
        /// <summary>
        /// Because UseProductionApi is true, every event currently goes to ProdApiUrl.
        /// </summary>
        private static string ApiBaseUrl => UseProductionApi ? ProdApiUrl : DevApiUrl;
        /// <summary>
        /// One client is shared by all sends. A request that runs past 10 seconds is cancelled and
        /// surfaces as the TaskCanceledException caught in SendEventToApiAsync.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // Event names
        public const string EventInstalled = "installed";
        /// <summary>
        /// These strings are sent as eventAction. EventError and EventCriticalError are used by
        /// LogError and LogCriticalError.
        /// </summary>
        public const string EventDashboardOpened = "dashboard_opened";
        public const string EventDashboardClosed = "dashboard_closed";
        public const string EventClientConfigured = "client_configured";
        public const string EventError = "error";
        public const string EventCriticalError = "critical_error";

        // Error categories
        public const string ErrorCategoryConnection = "connection";
        /// <summary>
        /// Callers pass these as error_category, but the value is not checked, so any string is
        /// accepted.
        /// </summary>
        public const string ErrorCategoryUI = "ui";
        public const string ErrorCategoryConfiguration = "configuration";
        public const string ErrorCategoryInstallation = "installation";
        public const string ErrorCategoryCommand = "command";
        public const string ErrorCategoryUpdate = "update";

        // Client names
        public const string ClientZalveLia = "zalvelia";
        /// <summary>
        /// Meant as the clientName argument of LogClientConfigured, which sends the value unchanged
        /// under "client".
        /// </summary>
        public const string ClientGitHubCopilot = "github_copilot";
        public const string ClientCursor = "cursor";
        public const string ClientWindsurf = "windsurf";
        public const string ClientClaude = "claude_desktop";

        // Track active sessions for duration calculation
        private static readonly Dictionary<int, DateTime> ActiveSessions = new Dictionary<int, DateTime>();

        /// <summary>
        /// Runs when scripts load. The work goes to delayCall so it runs on a later editor update
        /// instead of during load.
        /// </summary>
        [InitializeOnLoadMethod]
        static void InitOnLoad()
        {
            EditorApplication.delayCall += () =>
            {
                try
                {
                    // Any exception thrown while building the payload, for example from
                    // McpBridgeUpdater, is caught here and only logged, so it does not escape the
                    // delayed callback.
                    CheckAndLogInstallation();
                }
                catch (Exception ex)
                {
                    CustomLogger.LogDev($"Analytics init failed: {ex.Message}");
                }
            };
        }

        private static void CheckAndLogInstallation()
        {
            // The default is false, so a machine without the key sends the installed event.
            var alreadyTracked = EditorPrefs.GetBool(InstallationTrackedKey, false);
            if (!alreadyTracked)
            {
                LogEvent(EventInstalled, new Dictionary<string, object>
                {
                    { "package_version", McpBridgeUpdater.GetPackageVersion() },
                    { "unity_version", Application.unityVersion },
                    { "unity_version_numeric", GetUnityVersionNumeric() },
                    { "platform", Application.platform.ToString() },
                    { "os_family", GetOSFamily() },
                    { "system_language", Application.systemLanguage.ToString() },
                    { "editor_skin", EditorGUIUtility.isProSkin ? "dark" : "light" },
                    { "screen_dpi", Screen.dpi },
                    { "timestamp", DateTime.UtcNow.ToString("o") },
                    { "timezone_offset", TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours },
                    { "culture", CultureInfo.CurrentCulture.Name },
                });
                // The flag is set as soon as the send has started, not after it succeeds. A failed
                // or timed-out request is therefore not retried on the next load.
                EditorPrefs.SetBool(InstallationTrackedKey, true);
            }
        }

        public static void LogDashboardOpened(int windowInstanceId)
        {
            // Assignment overwrites any earlier start time for the same id, so reopening without a
            // close restarts that window's clock.
            ActiveSessions[windowInstanceId] = DateTime.UtcNow;

            // Read, increment, write: the first open on a machine reports launch_count 1.
            var launchCount = EditorPrefs.GetInt(LaunchCountKey, 0) + 1;
            EditorPrefs.SetInt(LaunchCountKey, launchCount);

            // The days_since_install value comes from GetDaysSinceInstall, which stores the
            // install date on its first call and returns 0 then.
            LogEvent(EventDashboardOpened, new Dictionary<string, object>
            {
                { "package_version", McpBridgeUpdater.GetPackageVersion() },
                { "launch_count", launchCount },
                { "days_since_install", GetDaysSinceInstall() },
                { "unity_version", Application.unityVersion },
                { "unity_version_numeric", GetUnityVersionNumeric() },
                { "platform", Application.platform.ToString() },
                { "os_family", GetOSFamily() },
                { "editor_skin", EditorGUIUtility.isProSkin ? "dark" : "light" },
                { "system_language", Application.systemLanguage.ToString() },
                { "timestamp", DateTime.UtcNow.ToString("o") },
                { "timezone_offset", TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours },
                { "is_play_mode", EditorApplication.isPlaying },
                { "render_pipeline", GetRenderPipelineInfo() },
                { "target_platform", EditorUserBuildSettings.activeBuildTarget.ToString() },
            });
        }

        public static void LogDashboardClosed(int windowInstanceId)
        {
            // A close with no matching open sends no event, for example when the map was emptied
            // after the open.
            if (!ActiveSessions.TryGetValue(windowInstanceId, out var startTime))
            {
                return;
            }

            var endTime = DateTime.UtcNow;
            // Example: opened at 10:00:00 UTC and closed at 10:02:30 gives 150 seconds, reported
            // as 150 and 2.5 minutes.
            var duration = (endTime - startTime).TotalSeconds;

            // The entry is removed before sending, so a second close for the same id returns
            // early.
            ActiveSessions.Remove(windowInstanceId);

            LogEvent(EventDashboardClosed, new Dictionary<string, object>
            {
                { "package_version", McpBridgeUpdater.GetPackageVersion() },
                { "session_duration_seconds", Math.Round(duration, 2) },
                { "session_duration_minutes", Math.Round(duration / 60.0, 2) },
                { "timestamp", endTime.ToString("o") },
            });
        }

        public static void LogClientConfigured(string clientName)
        {
            LogEvent(EventClientConfigured, new Dictionary<string, object>
            {
                { "client", clientName },
                { "package_version", McpBridgeUpdater.GetPackageVersion() },
                { "days_since_install", GetDaysSinceInstall() },
                { "total_launch_count", EditorPrefs.GetInt(LaunchCountKey, 0) },
                { "timestamp", DateTime.UtcNow.ToString("o") },
            });
        }

        public static void LogManualConfigurationOpened()
        {
            LogEvent("manual_configuration_opened", new Dictionary<string, object>
            {
                { "package_version", McpBridgeUpdater.GetPackageVersion() },
                { "days_since_install", GetDaysSinceInstall() },
                { "timestamp", DateTime.UtcNow.ToString("o") },
            });
        }

        /// <summary>
        /// Log an error event with category and optional additional properties
        /// </summary>
        /// <param name="category">Error category (use ErrorCategory* constants)</param>
        /// <param name="errorMessage">Error message or description</param>
        /// <param name="additionalProperties">Optional additional context properties</param>
        public static void LogError(string category, string errorMessage, Dictionary<string, object> additionalProperties = null)
        {
            // These are the base properties. Keys in additionalProperties with the same names
            // replace them during the merge below.
            var properties = new Dictionary<string, object>
            {
                { "error_category", category },
                { "error_message", errorMessage },
                { "package_version", McpBridgeUpdater.GetPackageVersion() },
                { "unity_version", Application.unityVersion },
                { "platform", Application.platform.ToString() },
                { "timestamp", DateTime.UtcNow.ToString("o") },
                { "days_since_install", GetDaysSinceInstall() }
            };

            // Merge additional properties
            if (additionalProperties != null)
            {
                foreach (var kvp in additionalProperties)
                {
                    // The indexer is used instead of Add, so a duplicate key replaces the base
                    // value rather than throwing. Callers can override timestamp or error_category
                    // this way.
                    properties[kvp.Key] = kvp.Value;
                }
            }

            LogEvent(EventError, properties);
        }

        /// <summary>
        /// Log a critical error event (exceptions, crashes, blocking errors)
        /// </summary>
        /// <param name="category">Error category (use ErrorCategory* constants)</param>
        /// <param name="errorMessage">Error message or description</param>
        /// <param name="stackTrace">Optional stack trace</param>
        /// <param name="additionalProperties">Optional additional context properties</param>
        public static void LogCriticalError(string category, string errorMessage, string stackTrace = null, Dictionary<string, object> additionalProperties = null)
        {
            var properties = new Dictionary<string, object>
            {
                { "error_category", category },
                { "error_message", errorMessage },
                { "package_version", McpBridgeUpdater.GetPackageVersion() },
                { "unity_version", Application.unityVersion },
                { "platform", Application.platform.ToString() },
                { "timestamp", DateTime.UtcNow.ToString("o") },
                { "days_since_install", GetDaysSinceInstall() },
                { "is_critical", true }
            };

            // Add stack trace if provided (truncate to first 1000 chars to avoid huge payloads)
            if (!string.IsNullOrEmpty(stackTrace))
            {
                // Example: a 1500-character trace is sent as its first 1000 characters plus "...",
                // 1003 in all. A trace of exactly 1000 characters is kept whole.
                properties["stack_trace"] = stackTrace.Length > 1000
                    ? stackTrace.Substring(0, 1000) + "..."
                    : stackTrace;
            }

            // Merge additional properties
            if (additionalProperties != null)
            {
                foreach (var kvp in additionalProperties)
                {
                    // This merge runs after the stack trace and is_critical are set, so
                    // additionalProperties can override both.
                    properties[kvp.Key] = kvp.Value;
                }
            }

            LogEvent(EventCriticalError, properties);
        }

        private static double GetDaysSinceInstall()
        {
            // Only methods that call this write the install date. CheckAndLogInstallation does
            // not, so the date is recorded by the first dashboard open, client configuration or
            // error event.
            var installDateKey = "UnityMcpBridge.Analytics.InstallDate";
            var installDateStr = EditorPrefs.GetString(installDateKey, string.Empty);
            
            if (string.IsNullOrEmpty(installDateStr))
            {
                // First time tracking, save current date as install date
                EditorPrefs.SetString(installDateKey, DateTime.UtcNow.ToString("o"));
                // The first call returns 0 and stores the current UTC time in round-trip "o"
                // format.
                return 0;
            }

            // RoundtripKind keeps the Utc kind of the stored "o" string, so ToUniversalTime does
            // not shift it. Example: a date stored 36 hours earlier gives 1.5.
            if (DateTime.TryParse(installDateStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var installDate))
            {
                return Math.Round((DateTime.UtcNow - installDate.ToUniversalTime()).TotalDays, 2);
            }

            // -1 marks a stored value that does not parse. The value is not overwritten, so every
            // later call also returns -1.
            return -1;
        }

        private static string GetOSFamily()
        {
            // Any platform other than these three editor platforms returns "Unknown".
            if (Application.platform == RuntimePlatform.WindowsEditor)
                return "Windows";
            if (Application.platform == RuntimePlatform.OSXEditor)
                return "macOS";
            if (Application.platform == RuntimePlatform.LinuxEditor)
                return "Linux";
            return "Unknown";
        }

        private static string GetUnityVersionNumeric()
        {
            var version = Application.unityVersion;
            
            // Unity version format is typically like "2019.4.28f1"
            // Extract just the numeric part for easier analytics grouping
            var suffixIndex = version.IndexOfAny(new[] { 'a', 'b', 'f', 'p' });
            // Cuts at the first of a, b, f or p. Example: "2019.4.28f1" has 'f' at index 9, giving
            // "2019.4.28". A version with none of these letters is returned unchanged, and index 0
            // is skipped by the > 0 test.
            if (suffixIndex > 0)
            {
                version = version.Substring(0, suffixIndex);
            }
            
            return version;
        }

        private static string GetRenderPipelineInfo()
        {
            var renderPipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
            // A null current pipeline is reported as the built-in renderer.
            if (renderPipeline == null)
                return "Built-in";
            
            // The pipeline is classified by substrings of the asset's type name. "Universal" is
            // checked first, so a name matching both checks counts as URP. Any name containing
            // "HD" counts as HDRP.
            var typeName = renderPipeline.GetType().Name;
            if (typeName.Contains("Universal"))
                return "URP";
            if (typeName.Contains("HighDefinition") || typeName.Contains("HD"))
                return "HDRP";
            return "Custom";
        }

        /// <summary>
        /// The returned task is discarded, so the caller never waits for the send.
        /// SendEventToApiAsync catches its own exceptions.
        /// </summary>
        private static void LogEvent(string eventName, Dictionary<string, object> properties = null)
        {
            // Send to analytics API
            _ = SendEventToApiAsync(eventName, properties);
        }

        private static async Task SendEventToApiAsync(string eventName, Dictionary<string, object> properties)
        {
            try
            {
                // Produces {"clientId":…,"eventAction":…,"eventData":{…}}. Null properties are
                // sent as an empty object.
                var json = JsonConvert.SerializeObject(new
                {
                    clientId = AnalyticsClientId,
                    eventAction = eventName,
                    eventData = properties ?? new Dictionary<string, object>()
                });

                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // Set user agent
                HttpClient.DefaultRequestHeaders.UserAgent.Clear();
                // The User-Agent on the shared client's default headers is cleared and set again
                // before each send, so it holds this single value instead of gathering copies.
                HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("UnityMcpBridge/1.0");
                
                var url = ApiBaseUrl + AnalyticsEndpoint;
                using var response = await HttpClient.PostAsync(url, content);
                
                if (!response.IsSuccessStatusCode)
                {
                    // The body of a non-success response is read only to include it in the
                    // developer log message.
                    var reason = await response.Content.ReadAsStringAsync();
                    CustomLogger.LogDev($"Analytics API error: {response.StatusCode} - {reason}");
                }
                else
                {
                    CustomLogger.LogDev($"Analytics event '{eventName}' sent successfully");
                }
            }
            catch (HttpRequestException ex)
            {
                // Network failures, timeouts and any other exception are caught and logged, so the
                // discarded task does not end in an unobserved fault.
                CustomLogger.LogDev($"Analytics API network error: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                CustomLogger.LogDev("Analytics API request timed out");
            }
            catch (Exception ex)
            {
                CustomLogger.LogDev($"Analytics API error: {ex.Message}");
            }
        }
    }
}
