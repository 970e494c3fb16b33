/*
 * Exercises eight project tool commands end to end through the Ok and Fails helpers, each test
 * driving one tool by JSON parameters and checking the returned data and, where it can be reached,
 * the engine or file state the call changed. Field initializers first snapshot every writable
 * public static property of six settings types, the quality level and the working folder. The
 * constructor then builds a throwaway project with Assets and a Packages manifest and makes it the
 * current folder. Dispose writes the snapshot back, restores the quality level and the folder, and
 * only then deletes the project, so each test starts from the same engine state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static McpBridge.Tests.ToolCalls;

namespace McpBridge.Tests
{
    /// <summary>
    /// The eight project tools, each run through McpCommandExecutor in a temporary project folder; the engine
    /// settings they change are put back afterwards.
    /// </summary>
    public class ProjectToolsTests : IDisposable
    {
        /// <summary>
        /// Only these types are snapshotted; the quality level and the editor preference changed by
        /// the external tools test are put back separately.
        /// </summary>
        private static readonly Type[] SettingsTypes = { typeof(Physics), typeof(Physics2D), typeof(RenderSettings), typeof(GraphicsSettings), typeof(PlayerSettings), typeof(EditorUserBuildSettings) };
        /// <summary>
        /// A field initializer runs before the constructor body, so these values are read before
        /// anything changes; only properties with a setter are kept because Dispose writes each one
        /// back.
        /// </summary>
        private readonly List<(PropertyInfo property, object value)> _settings = SettingsTypes
            .SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Static)).Where(p => p.CanWrite).Select(p => (p, p.GetValue(null))).ToList();
        /// <summary>
        /// Kept as an index because the rendering test switches level with set_quality_level, and
        /// QualitySettings is not among the snapshotted types.
        /// </summary>
        private readonly int _qualityLevel = QualitySettings.GetQualityLevel();
        /// <summary>
        /// Dispose returns here before deleting the temporary project, so the process is not left
        /// in a folder that no longer exists.
        /// </summary>
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new uniquely named folder under the system temp directory for each test instance, so
        /// runs never see each other's assets.
        /// </summary>
        private readonly string _project = Directory.CreateTempSubdirectory("ProjectToolsTests-").FullName;

        public ProjectToolsTests()
        {
            // The tests address assets as Assets/... and the manifest as Packages/manifest.json,
            // relative paths that resolve here once the folder is made current.
            Directory.CreateDirectory(Path.Combine(_project, "Assets"));
            Directory.CreateDirectory(Path.Combine(_project, "Packages"));
            // The manifest starts with one dependency, com.unity.ugui, which the package manager
            // test expects list_packages to report.
            File.WriteAllText(Path.Combine(_project, "Packages", "manifest.json"), "{\"dependencies\":{\"com.unity.ugui\":\"1.0.0\"}}");
            // Made current only after the folder tree is complete.
            Directory.SetCurrentDirectory(_project);
        }

        public void Dispose()
        {
            // Puts back every captured value in the order it was read, which undoes the settings
            // the tests change through these types' properties.
            _settings.ForEach(s => s.property.SetValue(null, s.value));
            QualitySettings.SetQualityLevel(_qualityLevel);
            Directory.SetCurrentDirectory(_previousFolder);
            // The recursive delete removes everything the tests wrote under the project, including
            // the created assets.
            Directory.Delete(_project, true);
        }

        [Fact]
        public void ManagePlayerPrefsKeepsTypesApartAndSavesThem()
        {
            // One key per type, so the reads below can check that each type is stored and reported
            // apart from the others.
            Ok("manage_playerprefs", "{action:'write_key', key:'answer', value:'42', valueType:'string'}");
            Ok("manage_playerprefs", "{action:'write_key', key:'lives', value:3, valueType:'int'}");
            Ok("manage_playerprefs", "{action:'write_key', key:'volume', value:0.5, valueType:'float'}");
            JToken answer = Ok("manage_playerprefs", "{action:'read_key', key:'answer'}");
            Assert.Equal(("42", "string"), ((string)answer["value"], (string)answer["type"]));
            Assert.Equal("int", (string)Ok("manage_playerprefs", "{action:'get_key_type', key:'lives'}")["type"]);
            // 0.5 is exactly representable in binary, so the float written from JSON reads back as
            // exactly 0.5f.
            Assert.Equal(0.5f, (float)Ok("manage_playerprefs", "{action:'read_key', key:'volume'}")["value"]);
            Ok("manage_playerprefs", "{action:'save'}");
            // save is expected to persist the keys to PlayerPrefs.json under
            // $HOME/.config/unity3d, where each entry records its type, so the float type survives
            // the file round trip.
            JObject saved = JObject.Parse(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config", "unity3d", "PlayerPrefs.json")));
            Assert.Equal("float", (string)saved["volume"]["type"]);
            Ok("manage_playerprefs", "{action:'delete_key', key:'lives'}");
            // A deleted key makes exists_key return false instead of failing.
            Assert.False((bool)Ok("manage_playerprefs", "{action:'exists_key', key:'lives'}")["exists"]);
            Ok("manage_playerprefs", "{action:'delete_all_keys'}");
            // After delete_all_keys even the string key is gone, so read_key fails rather than
            // returning a default.
            Assert.Contains("does not exist", Fails("manage_playerprefs", "{action:'read_key', key:'answer'}"));
            // An empty key is rejected as an error, even for a query that only checks existence.
            Assert.Contains("empty", Fails("manage_playerprefs", "{action:'exists_key', key:''}"));
            // bool is rejected as a value type.
            Assert.Contains("Invalid value type", Fails("manage_playerprefs", "{action:'write_key', key:'k', value:1, valueType:'bool'}"));
        }

        [Fact]
        public void ManagePhysicsSetsMatrixSettingsAndMaterials()
        {
            // set_collision_matrix is expected to change both the 3D and the 2D matrix, as the
            // next two assertions check.
            Ok("manage_physics", "{action:'set_collision_matrix', layer1:0, layer2:4, ignore:true}");
            // The matrix is keyed by layer name (layer 4 reads as Water, layer 0 as Default) and
            // records whether a pair collides, so ignore:true reads back as false.
            Assert.False((bool)Ok("manage_physics", "{action:'get_collision_matrix'}")["matrix"]["Water"]["Default"]);
            // The 2D check uses the reversed order (4, 0), so the setting holds in both
            // directions.
            Assert.True(Physics2D.GetIgnoreLayerCollision(4, 0));
            // Switched back so layers 0 and 4 collide again.
            Ok("manage_physics", "{action:'set_collision_matrix', layer1:0, layer2:4, ignore:false}");
            // Layer 3 has no name here, and a pair with an unnamed layer is rejected with an error
            // about names.
            Assert.Contains("names", Fails("manage_physics", "{action:'set_collision_matrix', layer1:0, layer2:3, ignore:true}"));
            // Layers run from 0 to 31, so 32 is out of range.
            Assert.Contains("between 0 and 31", Fails("manage_physics", "{action:'set_collision_matrix', layer1:0, layer2:32, ignore:true}"));
            // Gravity is given as a partial vector and solver iterations as a plain number in one
            // settings object.
            Ok("manage_physics", "{action:'set_3d_settings', settings:{gravity:{y:-20}, defaultSolverIterations:10}}");
            JToken gravity = Ok("manage_physics", "{action:'get_3d_settings'}")["settings"]["gravity"];
            Assert.Equal((0f, -20f, 0f), ((float)gravity["x"], (float)gravity["y"], (float)gravity["z"]));
            Ok("manage_physics", "{action:'set_2d_settings', settings:{gravity:{x:2}}}");
            gravity = Ok("manage_physics", "{action:'get_2d_settings'}")["settings"]["gravity"];
            // Only x was sent, and y reads back as -9.81, so a component left out is not zeroed.
            Assert.Equal((2f, -9.81f), ((float)gravity["x"], (float)gravity["y"]));
            // The 3D material uses the .physicMaterial extension; the 2D one below uses
            // .physicsMaterial2D and sets is2D. The Physics folder is not made beforehand, so
            // creating a material is expected to create it.
            Ok("manage_physics", "{action:'create_physics_material', name:'Bouncy', path:'Assets/Physics/Bouncy.physicMaterial', properties:{bounciness:0.9, bounceCombine:'Maximum'}}");
            Ok("manage_physics", "{action:'create_physics_material', name:'Ice', path:'Assets/Physics/Ice.physicsMaterial2D', is2D:true, properties:{friction:0.05}}");
            // modify changes only the listed property; the bounciness and bounceCombine set at
            // creation are still checked below.
            Ok("manage_physics", "{action:'modify_physics_material', path:'Assets/Physics/Bouncy.physicMaterial', properties:{staticFriction:0.1}}");
            // Single holds because list_physics_materials without is2D lists only 3D materials,
            // which leaves out Ice.
            JToken bouncy = Ok("manage_physics", "{action:'list_physics_materials'}")["materials"].Single();
            Assert.Equal(("Assets/Physics/Bouncy.physicMaterial", 0.9f, 0.1f, "Maximum"), ((string)bouncy["path"], (float)bouncy["properties"]["bounciness"], (float)bouncy["properties"]["staticFriction"], (string)bouncy["properties"]["bounceCombine"]));
            // With is2D set, only the 2D material is listed; 0.05 is cast to float on both sides,
            // so both round to the same 0.05f.
            Assert.Equal(0.05f, (float)Ok("manage_physics", "{action:'list_physics_materials', is2D:true}")["materials"].Single()["properties"]["friction"]);
            // Modifying a path that holds no material fails.
            Assert.Contains("not found", Fails("manage_physics", "{action:'modify_physics_material', path:'Assets/Physics/None.physicMaterial', properties:{}}"));
        }

        [Fact]
        public void ManageRenderingAppliesLightingFogSkyboxQualityBakeAndPipeline()
        {
            // Assets are created directly through AssetDatabase, so configure_skybox and
            // set_render_pipeline have something to load.
            AssetDatabase.CreateAsset(new Material(), "Assets/Sky.mat");
            AssetDatabase.CreateAsset(ScriptableObject.CreateInstance<RenderPipelineAsset>(), "Assets/Pipeline.asset");
            // Colors travel as #RRGGBB text; 0x33 = 51 and 51/255 converts back to 51 exactly, so
            // the same strings come back from get_lighting_info.
            Ok("manage_rendering", "{action:'configure_lighting', settings:{ambientMode:'Flat', ambientSkyColor:'#336699'}}");
            Ok("manage_rendering", "{action:'configure_fog', settings:{enabled:true, mode:'Linear', color:'#FF0000', endDistance:50}}");
            Ok("manage_rendering", "{action:'configure_skybox', skyboxPath:'Assets/Sky.mat'}");
            // One call reports ambient, fog and skybox state together, which is compared as a
            // single tuple.
            JToken lighting = Ok("manage_rendering", "{action:'get_lighting_info'}");
            Assert.Equal(("Flat", "#336699", true, "Linear", "#FF0000", 50f, "Assets/Sky.mat"), ((string)lighting["ambientMode"], (string)lighting["ambientSkyColor"],
                (bool)lighting["fogEnabled"], (string)lighting["fogMode"], (string)lighting["fogColor"], (float)lighting["fogEndDistance"], (string)lighting["skyboxPath"]));
            // A color string that cannot be parsed fails the whole call.
            Assert.Contains("Invalid color", Fails("manage_rendering", "{action:'configure_fog', settings:{color:'blurple'}}"));
            // Six levels are expected, indexed 0 to 5, the range named in the error checked two
            // lines below.
            Assert.Equal(6, Ok("manage_rendering", "{action:'get_quality_settings'}")["levels"].Count());
            // Level 2 is named Medium; it stays set and is reported again by get_rendering_info.
            Assert.Equal("Medium", (string)Ok("manage_rendering", "{action:'set_quality_level', level:2}")["name"]);
            Assert.Contains("between 0 and 5", Fails("manage_rendering", "{action:'set_quality_level', level:6}"));
            // The bake is expected to still be running when the status is read, so bake_lightmaps
            // returns without waiting for it to finish.
            Ok("manage_rendering", "{action:'bake_lightmaps'}");
            Assert.True((bool)Ok("manage_rendering", "{action:'get_lightmap_status'}")["isRunning"]);
            Ok("manage_rendering", "{action:'cancel_lightmap_bake'}");
            Assert.False((bool)Ok("manage_rendering", "{action:'get_lightmap_status'}")["isRunning"]);
            // urp with an asset path assigns that asset, which is then reported by its asset name
            // and path.
            Ok("manage_rendering", "{action:'set_render_pipeline', pipelineType:'urp', assetPath:'Assets/Pipeline.asset'}");
            JToken info = Ok("manage_rendering", "{action:'get_rendering_info'}");
            Assert.Equal(("Pipeline", "Assets/Pipeline.asset", "Medium"), ((string)info["renderPipeline"], (string)info["renderPipelineAsset"], (string)info["qualityLevelName"]));
            // builtin needs no asset path and is reported as the built-in pipeline.
            Ok("manage_rendering", "{action:'set_render_pipeline', pipelineType:'builtin'}");
            Assert.Equal("Built-in Render Pipeline", (string)Ok("manage_rendering", "{action:'get_rendering_info'}")["renderPipeline"]);
            // A path holding no asset fails to load, even with a valid pipeline type.
            Assert.Contains("Could not load", Fails("manage_rendering", "{action:'set_render_pipeline', pipelineType:'hdrp', assetPath:'Assets/None.asset'}"));
        }

        [Fact]
        public void ManageProfilerCapturesStatsSnapshotsAndModules()
        {
            // With the profiler off, capture_frame is refused.
            Assert.Contains("must be enabled", Fails("manage_profiler", "{action:'capture_frame'}"));
            Ok("manage_profiler", "{action:'start'}");
            // try/finally stops the profiler even when an assertion fails, so it does not stay
            // enabled for later tests.
            try
            {
                Assert.True((bool)Ok("manage_profiler", "{action:'get_status'}")["enabled"]);
                // One capture call reports one captured frame.
                Assert.Equal(1, (int)Ok("manage_profiler", "{action:'capture_frame'}")["framesCaptured"]);
                // Memory and script figures depend on the process, so they are only checked for
                // being positive.
                Assert.True((float)Ok("manage_profiler", "{action:'get_memory_stats'}")["total_reserved_memory_mb"] > 0);
                // The test host reports the Null graphics device type.
                Assert.Equal("Null", (string)Ok("manage_profiler", "{action:'get_rendering_stats'}")["graphicsDeviceType"]);
                Assert.True((float)Ok("manage_profiler", "{action:'get_script_stats'}")["monoUsedSizeMB"] > 0);
                // A relative file path resolves against the current folder, which is the temporary
                // project.
                Ok("manage_profiler", "{action:'save_data', filePath:'snapshot.json'}");
                // load_data returns the snapshot as a JSON string inside the response, so it is
                // parsed a second time; the snapshot records that the profiler was enabled when it
                // was saved.
                Assert.True((bool)JObject.Parse((string)Ok("manage_profiler", "{action:'load_data', filePath:'snapshot.json'}")["data"])["profilerEnabled"]);
                // Audio is disabled, checked in list_modules and then enabled again, so the module
                // state does not carry over.
                Ok("manage_profiler", "{action:'enable_module', moduleName:'Audio', moduleEnabled:false}");
                Assert.False((bool)Ok("manage_profiler", "{action:'list_modules'}")["modules"].Single(m => (string)m["name"] == "Audio")["enabled"]);
                Ok("manage_profiler", "{action:'enable_module', moduleName:'Audio', moduleEnabled:true}");
                // An unknown module name fails.
                Assert.Contains("Unknown profiler module", Fails("manage_profiler", "{action:'enable_module', moduleName:'Telepathy'}"));
                // Loading a snapshot file that does not exist fails.
                Assert.Contains("not found", Fails("manage_profiler", "{action:'load_data', filePath:'missing.json'}"));
            }
            finally
            {
                Ok("manage_profiler", "{action:'stop'}");
            }
            // After stop, stats calls are refused again, just as capture_frame was before start.
            Assert.Contains("must be enabled", Fails("manage_profiler", "{action:'get_script_stats'}"));
        }

        [Fact]
        public void ManagePlatformSwitchesToAnInstalledTargetOnly()
        {
            // list_all also names targets whose support is not installed, such as Android.
            Assert.Contains("Android", Ok("manage_platform", "{action:'list_all'}")["platforms"].ToObject<string[]>());
            // StandaloneWindows64 is among the installed targets and Android is not, which the
            // failing switch below relies on.
            string[] installed = Ok("manage_platform", "{action:'list_installed'}")["platforms"].ToObject<string[]>();
            Assert.Contains("StandaloneWindows64", installed);
            Assert.DoesNotContain("Android", installed);
            Ok("manage_platform", "{action:'switch', platform:'StandaloneWindows64'}");
            Assert.Equal("StandaloneWindows64", (string)Ok("manage_platform", "{action:'get_current'}")["platform"]);
            // A known but uninstalled target fails to switch, and an unknown name fails as
            // invalid; the last assertion shows that neither failure changed the current target.
            Assert.Contains("Failed to switch", Fails("manage_platform", "{action:'switch', platform:'Android'}"));
            Assert.Contains("Invalid platform", Fails("manage_platform", "{action:'switch', platform:'Amiga'}"));
            Assert.Equal("StandaloneWindows64", (string)Ok("manage_platform", "{action:'get_current'}")["platform"]);
        }

        [Fact]
        public void ManageProjectSettingsListsGetsAndSetsPlayerSettings()
        {
            // Options come back as name/value string pairs and are turned into a dictionary for
            // lookup; ToDictionary throws if a name repeats.
            var options = Ok("manage_projectsettings", "{action:'list_options'}")["options"].ToDictionary(o => (string)o["name"], o => (string)o["value"]);
            // DefaultCompany and Gamma are the values before this test changes anything.
            Assert.Equal("DefaultCompany", options["companyName"]);
            Assert.Equal("Gamma", options["colorSpace"]);
            Ok("manage_projectsettings", "{action:'set_option_value', option:'productName', value:'Space Goats'}");
            Assert.Equal("Space Goats", (string)Ok("manage_projectsettings", "{action:'get_option_value', option:'productName'}")["value"]);
            // colorSpace is given as the enum name and lands directly on
            // PlayerSettings.colorSpace.
            Ok("manage_projectsettings", "{action:'set_option_value', option:'colorSpace', value:'Linear'}");
            Assert.Equal(ColorSpace.Linear, PlayerSettings.colorSpace);
            Assert.Contains("not found", Fails("manage_projectsettings", "{action:'get_option_value', option:'warpDrive'}"));
            // Sepia is not a color space, so setting it fails.
            Assert.Contains("Failed to set", Fails("manage_projectsettings", "{action:'set_option_value', option:'colorSpace', value:'Sepia'}"));
        }

        /// <summary>
        /// The test uses Unix-only APIs, namely SetUnixFileMode and a sh script, and is marked as
        /// Linux-only.
        /// </summary>
        [Fact, SupportedOSPlatform("linux")]
        public void ManageExternalToolsOpensTheConfiguredEditor()
        {
            string editor = Path.Combine(_project, "editor.sh");
            // $0 is the script's own path, so running it creates a file named after the script
            // with .ran added, which shows it was launched.
            File.WriteAllText(editor, "#!/bin/sh\ntouch \"$0.ran\"\n");
            // Owner read, write and execute, so the script can be launched directly.
            File.SetUnixFileMode(editor, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The current preference is saved, or null if the key is unset, so the finally block
            // can put back exactly what was there.
            string previous = EditorPrefs.HasKey("kScriptsDefaultApp") ? EditorPrefs.GetString("kScriptsDefaultApp") : null;
            try
            {
                EditorPrefs.SetString("kScriptsDefaultApp", editor);
                Ok("manage_externaltools", "{action:'open_ide'}");
                // open_ide is expected to return without waiting for the editor, so the marker
                // file is polled for up to 5000 ms.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(editor + ".ran"), 5000));
                // A configured path that does not exist makes open_ide fail with not found.
                EditorPrefs.SetString("kScriptsDefaultApp", editor + ".missing");
                Assert.Contains("not found", Fails("manage_externaltools", "{action:'open_ide'}"));
                Assert.Contains("Unknown action", Fails("manage_externaltools", "{action:'open_vim'}"));
            }
            finally
            {
                // Deletes the key if it did not exist before; otherwise writes the old path back.
                if (previous == null) EditorPrefs.DeleteKey("kScriptsDefaultApp"); else EditorPrefs.SetString("kScriptsDefaultApp", previous);
            }
        }

        [Fact]
        public void ManagePackageManagerListsSearchesAddsUpdatesAndRemoves()
        {
            // com.unity.ugui comes from the manifest written in the constructor.
            Assert.Contains("com.unity.ugui", Ok("manage_packagemanager", "{action:'list_packages'}")["packages"].Select(p => (string)p["name"]));
            Assert.Contains("com.unity.inputsystem", Ok("manage_packagemanager", "{action:'search_packages', search_term:'input'}")["packages"].Select(p => (string)p["name"]));
            // package_id takes the name@version form, and add reports the version it installed.
            Assert.Equal("3.0.6", (string)Ok("manage_packagemanager", "{action:'add_package', package_id:'com.unity.textmeshpro@3.0.6'}")["version"]);
            Ok("manage_packagemanager", "{action:'update_package', package_id:'com.unity.textmeshpro@3.0.9'}");
            // The update is checked in the manifest file itself, so the dependency entry must be
            // rewritten to the new version.
            Assert.Equal("3.0.9", (string)JObject.Parse(File.ReadAllText("Packages/manifest.json"))["dependencies"]["com.unity.textmeshpro"]);
            Ok("manage_packagemanager", "{action:'remove_package', package_id:'com.unity.textmeshpro'}");
            Assert.DoesNotContain("com.unity.textmeshpro", Ok("manage_packagemanager", "{action:'list_packages'}")["packages"].Select(p => (string)p["name"]));
            // Removing a package that is not listed in the manifest's dependencies fails.
            Assert.Contains("not a direct dependency", Fails("manage_packagemanager", "{action:'remove_package', package_id:'com.unity.cinemachine'}"));
            // A package name that cannot be found fails to add.
            Assert.Contains("cannot be found", Fails("manage_packagemanager", "{action:'add_package', package_id:'com.example.nothing'}"));
            // Leaving out package_id fails.
            Assert.Contains("not specified", Fails("manage_packagemanager", "{action:'add_package'}"));
        }
    }
}
