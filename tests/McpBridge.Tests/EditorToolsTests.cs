/*
 * Runs each editor tool through the Ok, Fails and Run helpers of ToolCalls, checking both its
 * answers and its effects on files and editor state. Every test gets a fresh temporary project
 * folder containing Assets, made the current directory so that relative "Assets/..." paths resolve
 * there, plus a new empty active scene. Dispose restores the previous directory and deletes the
 * folder. Changing the process-wide directory and shared statics such as EditorBuildSettings and
 * EditorPrefs relies on the assembly running tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using Xunit;
using static McpBridge.Tests.ToolCalls;

namespace McpBridge.Tests
{
    /// <summary>
    /// The nine editor tools, each run through McpCommandExecutor in a temporary project folder.
    /// </summary>
    public class EditorToolsTests : IDisposable
    {
        /// <summary>
        /// The counter is static because the menu method is static and is reached by its menu path,
        /// not through a test instance. Its value survives across tests, so the test compares
        /// against the value it read beforehand.
        /// </summary>
        private static int _menuRuns;
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so every test instance gets its own
        /// folder name.
        /// </summary>
        private readonly string _project = Path.Combine(Path.GetTempPath(), "EditorToolsTests-" + Guid.NewGuid().ToString("N"));

        public EditorToolsTests()
        {
            Directory.CreateDirectory(Path.Combine(_project, "Assets"));
            Directory.SetCurrentDirectory(_project);
            // A new scene keeps objects created by earlier tests out of this one; new GameObjects
            // join whatever scene is active.
            EditorSceneManager.NewScene(NewSceneSetup.EmptyScene);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousFolder);
            // The recursive delete also removes everything the tools wrote during the test, such
            // as Builds and the adb device folder.
            Directory.Delete(_project, true);
        }

        /// <summary>
        /// The MenuItem attribute registers CountRun under the path that execute_menu_item is given
        /// below.
        /// </summary>
        [MenuItem("Tests/Count Run")]
        private static void CountRun() => _menuRuns++;

        [Fact]
        public void ExecuteMenuItemRunsTheMenuMethodAndRefusesAnUnknownPath()
        {
            int before = _menuRuns;
            Ok("execute_menu_item", new { menuPath = "Tests/Count Run" });
            Assert.Equal(before + 1, _menuRuns);
            Assert.Contains("No/Such Item", Fails("execute_menu_item", new { menuPath = "No/Such Item" }));
        }

        [Fact]
        public void ManageEditorEntersPausesAndStopsPlayMode()
        {
            // Pausing outside play mode is refused with an error that mentions pause.
            Assert.Contains("pause", Fails("manage_editor", new { action = "pause" }));
            Assert.True((bool)Ok("manage_editor", new { action = "play" })["isPlaying"]);
            // Pause toggles: the first call pauses and the second, checked on the next line,
            // unpauses.
            Assert.True((bool)Ok("manage_editor", new { action = "pause" })["isPaused"]);
            Assert.False((bool)Ok("manage_editor", new { action = "pause" })["isPaused"]);
            JToken state = Ok("manage_editor", new { action = "stop" });
            Assert.False((bool)state["isPlaying"]);
            Assert.Equal(UnityEditor.Tools.current.ToString(), (string)Ok("manage_editor", new { action = "get_state" })["activeTool"]);
            // The error for an unknown action mentions get_state, one of the valid actions.
            Assert.Contains("get_state", Fails("manage_editor", new { action = "rewind" }));
        }

        [Fact]
        public void ManageConsoleReadsEntriesByTypeAndCountAndClears()
        {
            // Clears first so entries logged by earlier tests are not read back here.
            Ok("manage_console", new { action = "clear" });
            Debug.LogWarning("first warning");
            Debug.LogError("an error");
            Debug.LogWarning("second warning");
            var warnings = Ok("manage_console", new { action = "read", types = new[] { "warning" } })["entries"];
            // Filtering by type drops the error and keeps the two warnings in the order they were
            // logged.
            Assert.Equal(new[] { "first warning", "second warning" }, warnings.Select(e => (string)e["message"]));
            // With count 1 and no type filter, only the newest entry comes back: the second
            // warning, which was logged last.
            var newest = Ok("manage_console", new { action = "read", count = 1 })["entries"].Single();
            Assert.Equal("second warning", (string)newest["message"]);
            Assert.False(string.IsNullOrEmpty((string)newest["stackTrace"]));
            Ok("manage_console", new { action = "clear" });
            Assert.Empty(Ok("manage_console", new { action = "read" })["entries"]);
            // An unknown type name fails, and the message lists the three allowed types.
            Assert.Contains("'log', 'warning', 'error'", Fails("manage_console", new { action = "read", types = new[] { "info" } }));
        }

        [Fact]
        public void ManageScriptCreatesReadsUpdatesAndDeletesAScript()
        {
            const string path = "Assets/Scripts/Player.cs";
            // Only Assets exists at this point, so create must make the missing Scripts folder
            // itself.
            Ok("manage_script", new { action = "create", path, contents = "class Player {}" });
            Assert.Contains("already exists", Fails("manage_script", new { action = "create", path, contents = "" }));
            Ok("manage_script", new { action = "update", path, contents = "class Player { int hp; }" });
            Assert.Equal("class Player { int hp; }", (string)Ok("manage_script", new { action = "read", path })["contents"]);
            Ok("manage_script", new { action = "delete", path });
            // The relative path resolves inside the temporary project because it is the current
            // directory.
            Assert.False(File.Exists(path));
            Assert.Contains("not found", Fails("manage_script", new { action = "update", path, contents = "" }));
            // A path whose ".." climbs out of Assets is refused, and the message mentions Assets/.
            Assert.Contains("Assets/", Fails("manage_script", new { action = "create", path = "Assets/../Outside.cs", contents = "" }));
        }

        [Fact]
        public void ManageSceneSavesAndReopensAHierarchy()
        {
            Ok("manage_scene", new { action = "create", path = "Assets/Scenes/Level.unity" });
            Ok("manage_gameobject", new { action = "create", name = "World" });
            Ok("manage_gameobject", new { action = "create", name = "Tree", parent = "World" });
            // Creating objects leaves the scene marked dirty until it is saved.
            Assert.True((bool)Ok("manage_scene", new { action = "get_active" })["isDirty"]);
            Ok("manage_scene", new { action = "save" });
            // Making another scene replaces the active one, so the following open has to rebuild
            // Level from the saved file.
            Ok("manage_scene", new { action = "create", path = "Assets/Scenes/Other.unity" });
            Ok("manage_scene", new { action = "open", path = "Assets/Scenes/Level.unity" });
            JToken active = Ok("manage_scene", new { action = "get_active" });
            // One root remains because Tree was saved as a child of World, and a freshly opened
            // scene is not dirty.
            Assert.Equal(("Level", "Assets/Scenes/Level.unity", false, 1), ((string)active["name"], (string)active["path"], (bool)active["isDirty"], (int)active["rootCount"]));
            JToken world = Ok("manage_scene", new { action = "get_hierarchy" })["hierarchy"].Single();
            Assert.Equal(("World", "Tree"), ((string)world["name"], (string)world["children"].Single()["name"]));
            Assert.Contains("not found", Fails("manage_scene", new { action = "open", path = "Assets/Scenes/Missing.unity" }));
        }

        [Fact]
        public void ManageGameObjectCreatesModifiesFindsAndDeletes()
        {
            Ok("manage_gameobject", new { action = "create", name = "Rig" });
            // The position is sent as whole numbers and read back as floats.
            Ok("manage_gameobject", new { action = "create", name = "Lamp", parent = "Rig", position = new[] { 1, 2, 3 } });
            Ok("manage_gameobject", new { action = "modify", target = "Rig/Lamp", rotation = new[] { 0, -90, 0 }, scale = new[] { 2, 2, 2 }, active = false });
            Ok("manage_gameobject", new { action = "add_component", target = "Lamp", componentType = "Light" });
            // Lamp is still found by its plain name even though it was deactivated by the modify
            // above.
            JToken lamp = Ok("manage_gameobject", new { action = "find", target = "Lamp" });
            Assert.Equal("Rig/Lamp", (string)lamp["path"]);
            Assert.False((bool)lamp["active"]);
            Assert.Equal(new float[] { 1, 2, 3 }, lamp["position"].ToObject<float[]>());
            // The -90 sent for rotation comes back as 270, because euler angles wrap into [0,
            // 360): (-90 % 360 + 360) % 360 = 270.
            Assert.Equal(new float[] { 0, 270, 0 }, lamp["rotation"].ToObject<float[]>());
            // Transform comes first because every GameObject gets it as its first component; the
            // Light added above follows.
            Assert.Equal(new[] { "Transform", "Light" }, lamp["components"].ToObject<string[]>());
            Assert.Contains("not found", Fails("manage_gameobject", new { action = "add_component", target = "Lamp", componentType = "Warp" }));
            // Parenting Rig under its own child Lamp is refused.
            Assert.Contains("itself", Fails("manage_gameobject", new { action = "modify", target = "Rig", parent = "Rig/Lamp" }));
            Ok("manage_gameobject", new { action = "delete", target = "Rig" });
            // Deleting Rig also removes its child, so Lamp can no longer be found.
            Assert.Contains("not found", Fails("manage_gameobject", new { action = "find", target = "Lamp" }));
        }

        [Fact]
        public void ManageAssetSearchesDescribesMovesAndDeletes()
        {
            Assert.Equal("Assets/Code", (string)Ok("manage_asset", new { action = "create_folder", parent = "Assets", name = "Code" })["path"]);
            // The script is written straight to disk rather than through the tool, yet the search
            // below still finds it by type and name.
            File.WriteAllText("Assets/Code/Enemy.cs", "class Enemy {}");
            Assert.Equal(new[] { "Assets/Code/Enemy.cs" }, Ok("manage_asset", new { action = "search", filter = "t:MonoScript Enemy", folder = "Assets/Code" })["paths"].ToObject<string[]>());
            JToken info = Ok("manage_asset", new { action = "get_info", path = "Assets/Code/Enemy.cs" });
            Assert.Equal(("Enemy", "MonoScript"), ((string)info["name"], (string)info["type"]));
            Assert.Equal(AssetDatabase.AssetPathToGUID("Assets/Code/Enemy.cs"), (string)info["guid"]);
            Ok("manage_asset", new { action = "move", path = "Assets/Code/Enemy.cs", destination = "Assets/Boss.cs" });
            Assert.True(File.Exists("Assets/Boss.cs"));
            // The old path fails now because the file was moved away from it.
            Assert.Contains("Source asset not found", Fails("manage_asset", new { action = "move", path = "Assets/Code/Enemy.cs", destination = "Assets/X.cs" }));
            Ok("manage_asset", new { action = "delete", path = "Assets/Boss.cs" });
            Assert.False(File.Exists("Assets/Boss.cs"));
        }

        [Fact]
        public void ManageBuildBuildsTheSettingsScenesAndReportsAFailedBuild()
        {
            Ok("manage_scene", new { action = "create", path = "Assets/Main.unity" });
            // EditorBuildSettings.scenes is shared static state, so the finally block empties it
            // again for the other tests.
            EditorBuildSettings.scenes = new[] { new EditorBuildSettingsScene("Assets/Main.unity", true) };
            try
            {
                JToken settings = Ok("manage_build", new { action = "get_settings" });
                Assert.Equal("Assets/Main.unity", (string)settings["scenes"].Single()["path"]);
                JToken summary = Ok("manage_build", new { action = "build", outputPath = "Builds/Game.x86_64" });
                Assert.Equal("Succeeded", (string)summary["result"]);
                // The reported total size must equal the length of the file the build wrote.
                Assert.Equal(new FileInfo("Builds/Game.x86_64").Length, (long)summary["totalSize"]);
                Assert.Contains("Assets/Main.unity", File.ReadAllText("Builds/Game.x86_64"));

                // Run returns the whole response rather than only its data. A failed build reports
                // status error but still carries the summary, with result Failed and one error.
                JObject failed = Run("manage_build", new { action = "build", outputPath = "Builds/Game.apk", target = "Android" });
                Assert.Equal("error", (string)failed["status"]);
                Assert.Equal(("Failed", 1), ((string)failed["result"]["data"]["result"], (int)failed["result"]["data"]["totalErrors"]));
            }
            finally
            {
                EditorBuildSettings.scenes = new EditorBuildSettingsScene[0];
            }
        }

        [Fact]
        public void ManageAdbListsTheDeviceInstallsAndRunsAShell()
        {
            // Five levels up from the test output folder is the folder that holds
            // stubs/android-sdk.
            string sdk = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/android-sdk"));
            // The current SDK root is saved so the finally block can put EditorPrefs back exactly
            // as it was, or delete the key if it was unset.
            string previousSdk = EditorPrefs.HasKey("AndroidSdkRoot") ? EditorPrefs.GetString("AndroidSdkRoot") : null;
            // ADB_DEVICE_ROOT is pointed inside the temporary project, so whatever lands there is
            // deleted with it in Dispose.
            Environment.SetEnvironmentVariable("ADB_DEVICE_ROOT", Path.Combine(_project, "device"));
            EditorPrefs.SetString("AndroidSdkRoot", sdk);
            try
            {
                // Exactly one device is expected, and its serial is passed to the calls that
                // follow.
                JToken device = Ok("manage_adb", new { action = "list_devices" })["devices"].Single();
                string serial = (string)device["serial"];
                Assert.Equal("device", (string)device["state"]);
                File.WriteAllText("Game.apk", "apk");
                Ok("manage_adb", new { action = "install", apkPath = "Game.apk", deviceId = serial });
                // The installed package then shows up in a listing of data/app taken through
                // shell.
                Assert.Contains("Game.apk", (string)Ok("manage_adb", new { action = "shell", command = "ls data/app", deviceId = serial })["output"]);
                // Installing a file that does not exist fails, and the message names the file.
                Assert.Contains("Missing.apk", Fails("manage_adb", new { action = "install", apkPath = "Missing.apk" }));

                EditorPrefs.SetString("AndroidSdkRoot", Path.Combine(_project, "no-sdk"));
                // With the SDK root pointing at a folder that does not exist, list_devices fails
                // with "adb not found".
                Assert.Contains("adb not found", Fails("manage_adb", new { action = "list_devices" }));
            }
            finally
            {
                // Passing null removes the variable again for the other tests.
                Environment.SetEnvironmentVariable("ADB_DEVICE_ROOT", null);
                if (previousSdk == null) EditorPrefs.DeleteKey("AndroidSdkRoot"); else EditorPrefs.SetString("AndroidSdkRoot", previousSdk);
            }
        }
    }
}
