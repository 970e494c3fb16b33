/*
 * Shows an editor window with the values needed to register the bridge's MCP server in an MCP
 * client by hand: the server name, a command, its arguments as a JSON array and the stdio
 * transport, each with a copy button except the transport. OnEnable loads the two package fonts,
 * and OnGUI draws nothing until both are present. Each OnGUI pass then rebuilds the styles, paints
 * the window background and lays out the content. Background textures and the code font are
 * created on first need and released in OnDisable. The command and arguments depend on the
 * operating system: cmd.exe running launch.bat on Windows, bash running launch.sh elsewhere, both
 * inside the relay's installation folder.
 */
using ZalveLia.UnityMcp.Editor;
using ZalveLia.UnityMcp.Editor.Utils;
using Newtonsoft.Json;
using UnityEditor;
using UnityEngine;

namespace ZalveLia.Editor
{
    public class McpManualConfigWindow : EditorWindow
    {
        /// <summary>
        /// SetupStyles rebuilds every style from the current GUI.skin on each OnGUI pass, so these
        /// fields only hold the styles of the latest pass.
        /// </summary>
        private GUIStyle _titleStyle;
        private GUIStyle _paragraphStyle;
        private GUIStyle _inputLabelStyle;
        private GUIStyle _inputFieldStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _sectionAreaStyle;
        private GUIStyle _codeBlockStyle;
        /// <summary>
        /// Both fonts come from package assets in OnEnable; while either is null, OnGUI returns
        /// before drawing anything.
        /// </summary>
        private Font _boldFont;
        private Font _normalFont;
        // Made once and destroyed with the window, so the OnGUI passes do not make new ones.
        private Texture2D _sectionBackgroundTexture;
        private Texture2D _codeBackgroundTexture;
        /// <summary>
        /// Unlike the two section textures, which SetupStyles creates, this one is created lazily
        /// by DrawBackground.
        /// </summary>
        private Texture2D _windowBackgroundTexture;
        /// <summary>
        /// Built from an OS font at size 11 to match the code style's fontSize. It is the only font
        /// OnDisable destroys, since the other two are package assets.
        /// </summary>
        private Font _codeFont;

        /// <summary>
        /// GetWindow returns the open window of this type if there is one and otherwise creates it,
        /// so repeated calls do not stack windows; the minimum size is 500 by 600.
        /// </summary>
        public static void ShowWindow()
        {
            var window = GetWindow<McpManualConfigWindow>("Manual MCP Configuration");
            window.minSize = new Vector2(500, 600);
        }

        private void OnEnable()
        {
            // Load the fonts
            _boldFont = McpDashboardWindow.LoadPackageAsset<Font>("Fonts/Archivo/Archivo-Bold.ttf");
            // A failed load leaves the field null, and the window then stays blank; see the check
            // at the top of OnGUI.
            _normalFont = McpDashboardWindow.LoadPackageAsset<Font>("Fonts/Archivo/Archivo-Medium.ttf");
        }

        private void OnDisable()
        {
            // Textures and fonts made in code are native objects that garbage collection does not
            // free. After DestroyImmediate, Unity's null comparison treats the fields as null, so
            // the lazy checks create them again if the window is enabled once more.
            if (_sectionBackgroundTexture != null) DestroyImmediate(_sectionBackgroundTexture);
            if (_codeBackgroundTexture != null) DestroyImmediate(_codeBackgroundTexture);
            if (_windowBackgroundTexture != null) DestroyImmediate(_windowBackgroundTexture);
            if (_codeFont != null) DestroyImmediate(_codeFont);
        }

        /// <summary>
        /// Must run inside OnGUI, because GUI.skin can only be read there. Calling it every pass is
        /// cheap for the styles, but the textures and the code font are created only while their
        /// fields are null.
        /// </summary>
        private void SetupStyles()
        {
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                font = _boldFont,
                fontSize = 18,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color32(225, 225, 225, 255) }
            };

            _paragraphStyle = new GUIStyle(GUI.skin.label)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                normal = { textColor = new Color32(225, 225, 225, 255) }
            };

            _inputLabelStyle = new GUIStyle(GUI.skin.label)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color32(225, 225, 225, 255) }
            };

            _inputFieldStyle = new GUIStyle(GUI.skin.textField)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255),
                },
                padding = new RectOffset(10, 10, 5, 5),
            };

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255),
                },
            };

            // A 1x1 texture is stretched over the whole box as its background; Apply uploads the
            // pixel set by SetPixel so it is actually drawn.
            var backgroundColor = new Color32(37, 37, 37, 255);
            if (_sectionBackgroundTexture == null)
            {
                _sectionBackgroundTexture = new Texture2D(1, 1);
                _sectionBackgroundTexture.SetPixel(0, 0, backgroundColor);
                _sectionBackgroundTexture.Apply();
            }

            _sectionAreaStyle = new GUIStyle(GUI.skin.box)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255),
                    background = _sectionBackgroundTexture,
                },
                padding = new RectOffset(15, 15, 15, 15),
            };

            var codeBackgroundColor = new Color32(20, 20, 20, 255);
            if (_codeBackgroundTexture == null)
            {
                _codeBackgroundTexture = new Texture2D(1, 1);
                _codeBackgroundTexture.SetPixel(0, 0, codeBackgroundColor);
                _codeBackgroundTexture.Apply();
            }
            if (_codeFont == null)
            {
                _codeFont = Font.CreateDynamicFontFromOSFont("Consolas", 11);
            }

            _codeBlockStyle = new GUIStyle(GUI.skin.box)
            {
                font = _codeFont,
                fontSize = 11,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.UpperLeft,
                wordWrap = true,
                normal =
                {
                    textColor = new Color32(200, 200, 200, 255),
                    background = _codeBackgroundTexture,
                },
                padding = new RectOffset(10, 10, 10, 10),
            };
        }

        private void DrawBackground()
        {
            // Uses the window's own size with a (0,0) origin, because OnGUI draws in window-local
            // coordinates. It is drawn before BeginArea so that all the layout is painted on top
            // of it.
            var backgroundRect = new Rect(0, 0, position.width, position.height);
            var backgroundColor = new Color32(25, 25, 25, 255);
            if (_windowBackgroundTexture == null)
            {
                _windowBackgroundTexture = new Texture2D(1, 1);
                _windowBackgroundTexture.SetPixel(0, 0, backgroundColor);
                _windowBackgroundTexture.Apply();
            }
            GUI.DrawTexture(backgroundRect, _windowBackgroundTexture);
        }

        private void OnGUI()
        {
            // Skipping the whole pass keeps SetupStyles from running with missing fonts.
            if (_normalFont == null || _boldFont == null)
            {
                return;
            }

            SetupStyles();
            DrawBackground();

            // Leaves a 20-pixel margin on every side, hence the width and height minus 40.
            GUILayout.BeginArea(new Rect(20, 20, position.width - 40, position.height - 40));

            GUILayout.Label("Manual MCP Configuration", _titleStyle);
            GUILayout.Space(20);

            GUILayout.Label("To configure the ZalveLia Unity MCP server with other MCP clients, use the following configuration values:", _paragraphStyle);
            GUILayout.Space(15);

            GUILayout.BeginVertical(_sectionAreaStyle);

            GUILayout.Label("Server Name", _inputLabelStyle);
            // The name, relay path and platform are read again on every pass, so the labels and
            // copy buttons always show the current values.
            var serverName = McpClientConfigurator.McpServerName;
            EditorGUILayout.SelectableLabel(serverName, _inputFieldStyle, GUILayout.Height(25));

            GUILayout.Space(10);

            GUILayout.Label("Command", _inputLabelStyle);
            var mcpRelayPath = McpRelayInstaller.GetInstallationPath();
            string command, args;
            // The same OS test is repeated for the note below, so the note always matches the
            // command shown here.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                command = "cmd.exe";
                // SerializeObject quotes the path and escapes its backslashes, so the arguments
                // are valid JSON text. For example, C:\a\b gives ["/c", "C:\\a\\b\\launch.bat"].
                args = $"[\"/c\", {JsonConvert.SerializeObject(System.IO.Path.Combine(mcpRelayPath, "launch.bat"))}]";
            }
            else
            {
                command = "bash";
                // On other platforms the array has a single element, the script path, which bash
                // runs.
                args = $"[{JsonConvert.SerializeObject(System.IO.Path.Combine(mcpRelayPath, "launch.sh"))}]";
            }
            // SelectableLabel lets the value be selected and copied by hand without being
            // editable.
            EditorGUILayout.SelectableLabel(command, _inputFieldStyle, GUILayout.Height(25));

            GUILayout.Space(10);

            GUILayout.Label("Arguments", _inputLabelStyle);
            EditorGUILayout.SelectableLabel(args, _inputFieldStyle, GUILayout.Height(25));

            GUILayout.Space(10);

            GUILayout.Label("Transport", _inputLabelStyle);
            // The transport is fixed and is shown only as text; there is no copy button for it.
            EditorGUILayout.SelectableLabel("stdio", _inputFieldStyle, GUILayout.Height(25));

            GUILayout.EndVertical();

            GUILayout.Space(15);


            GUILayout.BeginHorizontal();

            // The copy buttons place exactly the strings shown above on the system clipboard; the
            // arguments go as the JSON array text, not as separate values.
            if (GUILayout.Button("Copy Name", _buttonStyle, GUILayout.Height(30)))
            {
                EditorGUIUtility.systemCopyBuffer = serverName;
                CustomLogger.Log("Server name copied to clipboard");
            }

            if (GUILayout.Button("Copy Command", _buttonStyle, GUILayout.Height(30)))
            {
                EditorGUIUtility.systemCopyBuffer = command;
                CustomLogger.Log("Command copied to clipboard");
            }

            if (GUILayout.Button("Copy Arguments", _buttonStyle, GUILayout.Height(30)))
            {
                EditorGUIUtility.systemCopyBuffer = args;
                CustomLogger.Log("Arguments copied to clipboard");
            }

            GUILayout.EndHorizontal();

            GUILayout.Space(15);

            GUILayout.BeginVertical(_sectionAreaStyle);
            GUILayout.Label("Note:", _inputLabelStyle);
            GUILayout.Space(5);
            GUILayout.Label(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
                ? "Some MCP clients (like ZalveLia Desktop) can execute .bat files directly. In that case, use the launch.bat path as the command with empty arguments."
                : "Some MCP clients (like ZalveLia Desktop) can execute .sh files directly. In that case, use the launch.sh path as the command with empty arguments.", _paragraphStyle);
            GUILayout.EndVertical();

            // Takes up the remaining height of the area, so the Close button sits at the bottom of
            // the window.
            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Close", _buttonStyle, GUILayout.Height(30)))
            {
                // Closing the window makes Unity call OnDisable, which releases the textures and
                // the code font.
                Close();
            }

            GUILayout.EndArea();
        }
    }
}
