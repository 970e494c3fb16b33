using ZalveLia.UnityMcp.Editor;
using ZalveLia.UnityMcp.Editor.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalveLia.Editor
{
    /// <summary>
    /// Provides the code editor dashboard window for the Unity MCP Bridge.
    /// </summary>
    public class McpDashboardWindow : EditorWindow
    {
        #region SIGN IN / SIGN UP

        /// <summary>
        /// Stub email address for demo purposes.
        /// </summary>
        private const string AuthStubEmailAddress = "dev@vendor.example";

        /// <summary>
        /// Stub password for demo purposes.
        /// </summary>
        private const string AuthStubPassword = AuthStubEmailAddress;

        /// <summary>
        /// Stub full name for demo purposes.
        /// </summary>
        private const string AuthStubFullName = "CM-Dev";

        /// <summary>
        /// Duration for the sign-in/sign-up options.
        /// </summary>
        private const float AuthStubDuration = 2f;

        /// <summary>
        /// Whether the user is currently signing in.
        /// </summary>
        private bool _signingIn;

        /// <summary>
        /// Whether the user has successfully signed in.
        /// </summary>
        private bool _signedIn;

        /// <summary>
        /// The time the user started signing in.
        /// </summary>
        private DateTime _signInDate;

        /// <summary>
        /// Email address input during sign in/sign up.
        /// </summary>
        private string _emailInput = "";

        /// <summary>
        /// Password input during sign in/sign up.
        /// </summary>
        private string _passwordInput = "";

        /// <summary>
        /// Whether the user is currently signing up.
        /// </summary>
        private bool _signingUp;

        /// <summary>
        /// Whether the user has successfully signed up.
        /// </summary>
        private bool _signedUp;

        /// <summary>
        /// The time the user started signing up.
        /// </summary>
        private DateTime _signUpDate;

        /// <summary>
        /// Font for bold text.
        /// </summary>
        private Font _boldFont;

        /// <summary>
        /// Font for normal text.
        /// </summary>
        private Font _normalFont;

        /// <summary>
        /// Style for title labels.
        /// </summary>
        private GUIStyle _titleStyle;

        /// <summary>
        /// Style for paragraph text.
        /// </summary>
        private GUIStyle _paragraphStyle;

        /// <summary>
        /// Style for input labels.
        /// </summary>
        private GUIStyle _inputLabelStyle;

        /// <summary>
        /// Style for input text fields.
        /// </summary>
        private GUIStyle _inputFieldStyle;

        /// <summary>
        /// Style for buttons.
        /// </summary>
        private GUIStyle _buttonStyle;

        /// <summary>
        /// Style for section areas.
        /// </summary>
        private GUIStyle _sectionAreaStyle;

        /// <summary>
        /// Style for list items.
        /// </summary>
        private GUIStyle _listItemStyle;

        /// <summary>
        /// Style for tip text.
        /// </summary>
        private GUIStyle _tipTextStyle;

        /// <summary>
        /// Style for tip links.
        /// </summary>
        private GUIStyle _tipLinkStyle;

        /// <summary>
        /// Tiny style for tip text.
        /// </summary>
        private GUIStyle _tipSmallTextStyle;

        /// <summary>
        /// Tiny version of the tip link style.
        /// </summary>
        private GUIStyle _tipSmallLinkStyle;

        /// <summary>
        /// Version text style.
        /// </summary>
        private GUIStyle _versionTextStyle;

        /// <summary>
        /// The current dialog.
        /// </summary>
        private McpDashboardDialog _currentDialog;

        /// <summary>
        /// An animation curve makes a linear 0 to 1 curve into one that eases in and out with a long startup and ending.
        /// </summary>
        private readonly AnimationCurve LogoFadeCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        /// <summary>
        /// The current fade level of the splash logo.
        /// </summary>
        private float _logoFade;

        /// <summary>
        /// The current fade time of the splash logo.
        /// </summary>
        private float _logoFadeTime;

        /// <summary>
        /// Whether the splash logo fade is done.
        /// </summary>
        private bool _logoFadeDone;

        /// <summary>
        /// Key for the first time open flag in EditorPrefs.
        /// </summary>
        public const string FirstTimeOpenKey = "UnityMcpBridge.DashboardOpened";

        /// <summary>
        /// Duration of the logo splash animation.
        /// </summary>
        private const float LogoFadeDuration = 2f;

        /// <summary>
        /// Size of the logo as displayed on the dashboard.
        /// </summary>
        private const int LogoSize = 150;

        /// <summary>
        /// The dialog to land on.
        /// </summary>
        private const McpDashboardDialog LandingDialog = McpDashboardDialog.Dashboard;

        /// <summary>
        /// Whether the full name is invalid.
        /// </summary>
        private bool _fullNameError;

        /// <summary>
        /// Full name input during signing in/signing up.
        /// </summary>
        private string _fullNameInput = "";

        /// <summary>
        /// Whether the email address is invalid.
        /// </summary>
        private bool _emailError;

        /// <summary>
        /// Whether the password is invalid.
        /// </summary>
        private bool _passwordError;

        /// <summary>
        /// Whether there was a sign-in error.
        /// </summary>
        private bool _signInError;

        /// <summary>
        /// Whether there is a sign up error.
        /// </summary>
        private bool _signUpError;

        /// <summary>
        /// The scroll position for the main dashboard window.
        /// </summary>
        private Vector2 _dashboardScrollPosition = Vector2.zero;

        /// <summary>
        /// Background textures, made on the first draw and destroyed when the window is disabled.
        /// </summary>
        private Texture2D _sectionAreaBackgroundTexture;
        private Texture2D _listItemBackgroundTexture;
        private Texture2D _backgroundTexture;

        #endregion

        /// <summary>
        /// Shows the MCP Dashboard window.
        /// </summary>
        [MenuItem("ZalveLia/MCP Dashboard %#M")]
        public static void ShowWindow()
        {
            var window = GetWindow<McpDashboardWindow>("ZalveLia");
            window.minSize = new Vector2(400, 750);

            // Mark that the dashboard was opened for the user
            EditorPrefs.SetBool(FirstTimeOpenKey, true);
            // The analytics open and close events are tied by the window instance ID.
            McpAnalyticsLogger.LogDashboardOpened(window.GetInstanceID());

            // Install/update relay server when user explicitly opens the dashboard
            EditorApplication.delayCall += async () =>
            {
                try
                {
                    // An install is done only when nothing is installed. Otherwise only an update
                    // check runs. The bridge check runs in both cases.
                    if (!McpRelayInstaller.IsInstalled())
                    {
                        CustomLogger.Log("Dashboard opened: Relay server not installed, starting installation...");
                        await McpRelayInstaller.InstallLatestVersion();
                    }
                    else
                    {
                        await McpRelayInstaller.CheckForUpdates();
                    }

                    // The argument false makes this a silent check that does not force an update,
                    // unlike the manual button.
                    McpBridgeUpdater.UpdateToLatestVersion(false); // Silent check on first open
                }
                catch (Exception ex)
                {
                    CustomLogger.LogError($"Dashboard: Failed to check/install relay server: {ex.Message}");
                }
            };
        }

        #region APPEARANCE

        /// <summary>
        /// Loads fonts for the window's lifetime.
        /// </summary>
        private void OnEnable()
        {
            _boldFont = LoadPackageAsset<Font>("Fonts/Archivo/Archivo-Bold.ttf");
            _normalFont = LoadPackageAsset<Font>("Fonts/Archivo/Archivo-Medium.ttf");
        }

        /// <summary>
        /// Logs the closing of the ZalveLia dashboard window.
        /// </summary>
        private void OnDisable()
        {
            McpAnalyticsLogger.LogDashboardClosed(GetInstanceID());
            // The fade state is reset so the next open of the window plays the splash again from
            // alpha 0.
            _logoFade = 0f;
            _logoFadeTime = 0f;
            _logoFadeDone = false;

            // Remove assets for this editor window
            _boldFont = null;
            _normalFont = null;
            if (_sectionAreaBackgroundTexture != null) DestroyImmediate(_sectionAreaBackgroundTexture);
            if (_listItemBackgroundTexture != null) DestroyImmediate(_listItemBackgroundTexture);
            if (_backgroundTexture != null) DestroyImmediate(_backgroundTexture);
        }

        /// <summary>
        /// Prepares styles for the window based on the current skin.
        /// </summary>
        private void SetupStyles()
        {
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                font = _boldFont,
                fontSize = 20,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255)
                }
            };

            _paragraphStyle = new GUIStyle(GUI.skin.label)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255)
                }
            };

            _inputLabelStyle = new GUIStyle(GUI.skin.label)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255)
                }
            };

            _inputFieldStyle = new GUIStyle(GUI.skin.textField)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255)
                },
                padding = new RectOffset(10, 10, 5, 5)
            };

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255)
                },
            };

            var sectionAreaBackground = new Color32(37, 37, 37, 255);
            // The 1x1 texture is made once, not each time the styles are built.
            if (_sectionAreaBackgroundTexture == null)
            {
                _sectionAreaBackgroundTexture = new Texture2D(1, 1);
                _sectionAreaBackgroundTexture.SetPixel(0, 0, sectionAreaBackground);
                _sectionAreaBackgroundTexture.Apply();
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
                    background = _sectionAreaBackgroundTexture
                },
                padding = new RectOffset(15, 15, 15, 15)
            };

            var listItemBackground = new Color32(0, 0, 0, 25);
            if (_listItemBackgroundTexture == null)
            {
                _listItemBackgroundTexture = new Texture2D(1, 1);
                _listItemBackgroundTexture.SetPixel(0, 0, listItemBackground);
                _listItemBackgroundTexture.Apply();
            }

            _listItemStyle = new GUIStyle(GUI.skin.box)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255),
                    background = _listItemBackgroundTexture
                },
                padding = new RectOffset(10, 10, 10, 10)
            };

            _tipTextStyle = new GUIStyle(GUI.skin.label)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                normal =
                {
                    textColor = new Color32(225, 225, 225, 255)
                }
            };

            _tipLinkStyle = new GUIStyle(GUI.skin.label)
            {
                font = _normalFont,
                fontSize = 12,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                normal =
                {
                    textColor = new Color32(0, 150, 255, 255)
                },
                hover =
                {
                    textColor = new Color32(50, 200, 255, 255)
                }
            };

            _tipSmallTextStyle = new GUIStyle(GUI.skin.label)
            {
                font = _normalFont,
                fontSize = 10,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                normal =
                {
                    textColor = new Color32(185, 185, 185, 255)
                }
            };

            _tipSmallLinkStyle = new GUIStyle(GUI.skin.label)
            {
                font = _normalFont,
                fontSize = 10,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                normal =
                {
                    textColor = new Color32(255, 255, 255, 255)
                }
            };

            _versionTextStyle = new GUIStyle(GUI.skin.label)
            {
                font = _normalFont,
                fontSize = 10,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(0, 0, 5, 5),
                normal =
                {
                    textColor = new Color32(150, 150, 150, 255)
                }
            };
        }

        /// <summary>
        /// Draws the background of the window.
        /// </summary>
        private void DrawBackground()
        {
            var backgroundRect = new Rect(0, 0, position.width, position.height);
            var backgroundColor = new Color32(25, 25, 25, 255);
            // A 1x1 texture, made on the first draw, is filled with one solid colour and
            // stretched over the whole window.
            if (_backgroundTexture == null)
            {
                _backgroundTexture = new Texture2D(1, 1);
                _backgroundTexture.SetPixel(0, 0, backgroundColor);
                _backgroundTexture.Apply();
            }
            GUI.DrawTexture(backgroundRect, _backgroundTexture);
        }
        #endregion
        #region SPLASH

        /// <summary>
        /// Draws the splash dialog for the ZalveLia dashboard window.
        /// </summary>
        private void DrawSplashDialog()
        {
            var editorRect = new Rect(0, 0, position.width, position.height);

            // Central mini area
            GUILayout.BeginArea(new Rect(0, 0, LogoSize, position.height)
            {
                center = editorRect.center
            });
            GUILayout.FlexibleSpace();

            // Logo
            var logoStyle = new GUIStyle
            {
                alignment = TextAnchor.MiddleCenter,
                fixedHeight = LogoSize,
                fixedWidth = LogoSize
            };
            // Lerp(0, 1, t) clamps the fade to the range 0 to 1 and gives back the same value for
            // any t in that range.
            var logoFade = Mathf.Lerp(0, 1, _logoFade);
            var color = GUI.color;
            // The alpha is applied through GUI.color, and the old colour is restored straight
            // after. Without the restore, everything drawn later would fade too.
            GUI.color = new Color(color.r, color.g, color.b, logoFade);
            GUILayout.Box(LoadPackageAsset<Texture>("Textures/Logo_Splash.png"), logoStyle);
            GUI.color = color;
            GUILayout.FlexibleSpace();

            // Version
            GUILayout.Label("Version " + McpBridgeUpdater.GetPackageVersion(), _versionTextStyle);

            GUILayout.EndArea();
        }

        /// <summary>
        /// Draws the sign in dialog for the ZalveLia dashboard window.
        /// </summary>
        private void DrawSignInDialog()
        {
            var editorRect = new Rect(0, 0, position.width, position.height);

            // Central mini area
            GUILayout.BeginArea(new Rect(0, 0, 300, position.height)
            {
                center = editorRect.center
            });
            GUILayout.FlexibleSpace();

            // Title
            GUILayout.Label("Sign in to ZalveLia", _titleStyle);
            GUILayout.Space(20);

            // Email address input
            GUILayout.Label("Email Address", _inputLabelStyle);
            _emailInput = EditorGUILayout.TextField(_emailInput, _inputFieldStyle, GUILayout.Height(30));
            if (_emailError)
            {
                EditorGUILayout.HelpBox("Invalid email address.", MessageType.Error);
            }
            GUILayout.Space(10);

            // Password input
            GUILayout.Label("Password", _inputLabelStyle);
            _passwordInput = EditorGUILayout.PasswordField(_passwordInput, _inputFieldStyle, GUILayout.Height(30));
            // When both fields are bad, only the email error is shown, so two help boxes never
            // stack.
            if (_passwordError && !_emailError) // Email takes priority
            {
                EditorGUILayout.HelpBox("Password must be at least 8 characters long.", MessageType.Error);
            }
            GUILayout.Space(10);

            // Sign in button
            GUI.enabled = !_signingIn;
            if (GUILayout.Button(_signingIn ? "Signing in..." : "Sign in", _buttonStyle, GUILayout.Height(30)))
            {
                // Both checks run on every click, so an error from an earlier attempt is cleared
                // once the input is fixed.
                _emailError = !ValidateEmailAddress(_emailInput);
                _passwordError = !ValidatePassword(_passwordInput);

                if (!_emailError && !_passwordError)
                {
                    // Stub: only accept specific credentials
                    _signInError = !(_emailInput == AuthStubEmailAddress && _passwordInput == AuthStubPassword);
                    // The pending state starts only on a match. A failed match leaves it false, so
                    // the logging block below runs.
                    _signingIn = !_signInError;
                    _signInDate = DateTime.Now;
                }
            }
            GUI.enabled = true;
            if (_signInError)
            {
                EditorGUILayout.HelpBox("Invalid email address or password.", MessageType.Error);

                // Log the error case if needed for debugging, but only once
                if (!_signingIn && _signInError)
                {
                    McpAnalyticsLogger.LogError("ui", "Sign in failed", new Dictionary<string, object>
                    {
                        { "dialog", "sign_in" },
                        { "has_email", !string.IsNullOrEmpty(_emailInput) }
                    });

                    // Reset the error flag after logging to avoid repeated logs
                    _signInError = false;
                }
            }
            GUILayout.Space(10);

            // Sign up link section
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();

            GUILayout.Label("Don't have an account? ", _tipTextStyle);
            GUILayout.Space(-5); // Reduce space between labels
            if (GUILayout.Button("Sign up", _tipLinkStyle))
            {
                // Switch to sign up dialog
                _currentDialog = McpDashboardDialog.SignUp;
                _fullNameInput = "";
                _emailInput = "";
                _passwordInput = "";
                _emailError = false;
                _passwordError = false;
                _fullNameError = false;
                _signInError = false;
                _signUpError = false;
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.FlexibleSpace();

            // Version
            GUILayout.Label("Version " + McpBridgeUpdater.GetPackageVersion(), _versionTextStyle);

            GUILayout.EndArea();
        }

        /// <summary>
        /// Draws the sign up dialog for the ZalveLia dashboard window.
        /// </summary>
        private void DrawSignUpDialog()
        {
            var editorRect = new Rect(0, 0, position.width, position.height);

            // Central mini area
            GUILayout.BeginArea(new Rect(0, 0, 300, position.height)
            {
                center = editorRect.center
            });
            GUILayout.FlexibleSpace();

            // Title
            GUILayout.Label("Sign up to ZalveLia", _titleStyle);
            GUILayout.Space(20);

            // Full name input
            GUILayout.Label("Full Name", _inputLabelStyle);
            _fullNameInput = EditorGUILayout.TextField(_fullNameInput, _inputFieldStyle, GUILayout.Height(30));
            if (_fullNameError)
            {
                EditorGUILayout.HelpBox("Invalid full name.", MessageType.Error);
            }
            GUILayout.Space(10);

            // Email address input
            GUILayout.Label("Email Address", _inputLabelStyle);
            _emailInput = EditorGUILayout.TextField(_emailInput, _inputFieldStyle, GUILayout.Height(30));
            if (_emailError)
            {
                EditorGUILayout.HelpBox("Invalid email address.", MessageType.Error);
            }
            GUILayout.Space(10);

            // Password input
            GUILayout.Label("Password", _inputLabelStyle);
            _passwordInput = EditorGUILayout.PasswordField(_passwordInput, _inputFieldStyle, GUILayout.Height(30));
            if (_passwordError && !_emailError) // Email takes priority
            {
                EditorGUILayout.HelpBox("Password must be at least 8 characters long.", MessageType.Error);
            }
            GUILayout.Space(10);

            // Sign up button
            GUI.enabled = !_signingUp;
            if (GUILayout.Button(_signingUp ? "Signing up..." : "Sign up", _buttonStyle, GUILayout.Height(30)))
            {
                // All three validators run before the stub compare, so every field error is shown
                // at once.
                _fullNameError = !ValidateFullName(_fullNameInput);
                _emailError = !ValidateEmailAddress(_emailInput);
                _passwordError = !ValidatePassword(_passwordInput);

                if (!_fullNameError && !_emailError && !_passwordError)
                {
                    // Stub: only accept specific credentials
                    _signUpError =
                        !(_fullNameInput == AuthStubFullName && _emailInput == AuthStubEmailAddress && _passwordInput == AuthStubPassword);
                    _signingUp = !_signUpError;
                    _signUpDate = DateTime.Now;
                }
            }
            GUI.enabled = true;
            if (_signUpError)
            {
                EditorGUILayout.HelpBox("Error signing up. Please try again.", MessageType.Error);

                // Log the error case if needed for debugging, but only once
                if (!_signingUp && _signUpError)
                {
                    McpAnalyticsLogger.LogError("ui", "Sign up failed", new Dictionary<string, object>
                    {
                        { "dialog", "sign_up" },
                        { "has_name", !string.IsNullOrEmpty(_fullNameInput) },
                        { "has_email", !string.IsNullOrEmpty(_emailInput) }
                    });

                    // Reset the error flag after logging to avoid repeated logs
                    _signUpError = false;
                }
            }
            GUILayout.Space(10);

            // Privacy / sign in area
            GUILayout.BeginVertical();

            // Privacy notice
            GUILayout.BeginVertical();
            GUILayout.Label(
                "By submitting this form, you confirm that you agree to the storing",
                _tipSmallTextStyle);
            GUILayout.Label(
                "and processing of your personal data by ZalveLia as",
                _tipSmallTextStyle);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("described in the", _tipSmallTextStyle);
            // A negative space pulls the link up against the text around it, so the sentence reads
            // as one line.
            GUILayout.Space(-5);
            if (GUILayout.Button("Privacy Policy", _tipSmallLinkStyle))
            {
                Application.OpenURL("https://www.vendor.example/privacy");
            }
            GUILayout.Space(-5);
            GUILayout.Label(".", _tipSmallTextStyle);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(10);

            // Sign in link
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();

            GUILayout.Label("Already have an account? ", _tipTextStyle);
            GUILayout.Space(-5); // Reduce space between labels
            if (GUILayout.Button("Sign in", _tipLinkStyle))
            {
                // Switch to sign in dialog
                _currentDialog = McpDashboardDialog.SignIn;
                _fullNameInput = "";
                _emailInput = "";
                _passwordInput = "";
                _emailError = false;
                _passwordError = false;
                _fullNameError = false;
                _signInError = false;
                _signUpError = false;
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();

            GUILayout.FlexibleSpace();

            // Version
            GUILayout.Label("Version " + McpBridgeUpdater.GetPackageVersion(), _versionTextStyle);

            GUILayout.EndArea();
        }
        #endregion
        #region DASHBOARD

        /// <summary>
        /// Gets a status indicator style and image based on whether the server is running.
        /// </summary>
        /// <param name="running">Whether the server is running.</param>
        /// <returns>A tuple containing the GUIStyle and Texture for the status indicator.</returns>
        private static (GUIStyle style, Texture texture) GetServerIndicator(bool running)
        {
            var style = new GUIStyle
            {
                alignment = TextAnchor.MiddleLeft,
                fixedHeight = 16,
                fixedWidth = 16
            };

            var texture = LoadPackageAsset<Texture>(
                running ? "Textures/Indicator_Running.png" : "Textures/Indicator_NotRunning.png");

            return (style, texture);
        }

        /// <summary>
        /// Gets the style and texture for a client MCP logo.
        /// </summary>
        /// <param name="mcpClient">The MCP client to get the logo for.</param>
        /// <returns>A tuple containing the GUIStyle and Texture for the client logo.</returns>
        private static (GUIStyle style, Texture texture) GetClientMcpLogo(McpClient mcpClient)
        {
            var style = new GUIStyle
            {
                alignment = TextAnchor.MiddleLeft,
                fixedHeight = 30,
                fixedWidth = 30
            };

            var texture = LoadPackageAsset<Texture>(
                mcpClient switch
                {
                    McpClient.ZalveLiaDesktop => "Textures/Logo_Client_ZalveLia.png",
                    McpClient.GitHubCopilot => "Textures/Logo_Client_GitHubCopilot.png",
                    McpClient.Cursor => "Textures/Logo_Client_Cursor.png",
                    McpClient.Windsurf => "Textures/Logo_Client_Windsurf.png",
                    McpClient.ClaudeDesktop => "Textures/Logo_Client_ClaudeDesktop.png",
                    _ => throw new ArgumentOutOfRangeException(nameof(mcpClient), mcpClient, null)
                });

            return (style, texture);
        }


        /// <summary>
        /// Gets the display name for an MCP client.
        /// </summary>
        /// <param name="mcpClient">The MCP client.</param>
        /// <returns>The display name for the client.</returns>
        private static string GetClientMcpName(McpClient mcpClient) =>
            mcpClient switch
            {
                McpClient.ZalveLiaDesktop => "ZalveLia Desktop",
                McpClient.GitHubCopilot => "GitHub Copilot (VS Code)",
                McpClient.Cursor => "Cursor",
                McpClient.Windsurf => "Windsurf",
                McpClient.ClaudeDesktop => "Claude Desktop",
                _ => throw new ArgumentOutOfRangeException(nameof(mcpClient), mcpClient, null)
            };

        /// <summary>
        /// Gets the analytics name for an MCP client.
        /// </summary>
        /// <param name="mcpClient">The MCP client.</param>
        /// <returns>The analytics name for the client.</returns>
        private static string GetClientAnalyticsName(McpClient mcpClient) =>
            mcpClient switch
            {
                McpClient.ZalveLiaDesktop => "zalvelia",
                McpClient.GitHubCopilot => "github_copilot",
                McpClient.Cursor => "cursor",
                McpClient.Windsurf => "windsurf",
                McpClient.ClaudeDesktop => "claude_desktop",
                _ => throw new ArgumentOutOfRangeException(nameof(mcpClient), mcpClient, null)
            };

        /// <summary>
        /// Configures a specific MCP client.
        /// </summary>
        /// <param name="mcpClient">The MCP client to configure.</param>
        private static void ConfigureMcpClient(McpClient mcpClient)
        {
            try
            {
                // The delegate is chosen up front, so an unknown client throws into the outer
                // catch and nothing is queued.
                Action configureAction = mcpClient switch
                {
                    McpClient.ZalveLiaDesktop => McpClientConfigurator.ConfigureForZalveLia,
                    McpClient.GitHubCopilot => McpClientConfigurator.ConfigureForCopilot,
                    McpClient.Cursor => McpClientConfigurator.ConfigureForCursor,
                    McpClient.Windsurf => McpClientConfigurator.ConfigureForWindsurf,
                    McpClient.ClaudeDesktop => McpClientConfigurator.ConfigureForClaude,
                    _ => throw new ArgumentOutOfRangeException(nameof(mcpClient), mcpClient, null)
                };

                // Log analytics for certain client setups
                var analyticsClientName = GetClientAnalyticsName(mcpClient);
                // The analytics event is logged when the click happens, before the configuration
                // runs. It is logged even if the configuration later fails.
                McpAnalyticsLogger.LogClientConfigured(analyticsClientName);

                // The configuration and its modal dialog are put off until after this GUI pass. A
                // modal opened during OnGUI can break the layout that is still running.
                EditorApplication.delayCall += () =>
                {
                    try
                    {
                        configureAction();

                        var mcpClientName = GetClientMcpName(mcpClient);
                        EditorUtility.DisplayDialog(
                            "Configuration Complete",
                            $"{mcpClientName} has been configured successfully.\n\n" +
                            "Please restart your IDE or reload the extension/plugin for the changes to take effect.",
                            "OK");
                    }
                    catch (Exception ex)
                    {
                        var mcpClientName = GetClientMcpName(mcpClient);
                        var errorMessage = $"Failed to configure {mcpClientName}: {ex.Message}";
                        CustomLogger.LogError(errorMessage);

                        // Log the exception for analytics
                        McpAnalyticsLogger.LogError("configuration", errorMessage, new Dictionary<string, object>
                        {
                            { "client", analyticsClientName },
                            { "exception_type", ex.GetType().Name }
                        });

                        EditorUtility.DisplayDialog("Configuration Failed", errorMessage, "OK");
                    }
                };
            }
            catch (Exception ex)
            {
                // Log the exception for analytics
                var analyticsClientName = GetClientAnalyticsName(mcpClient);
                // This outer catch only sees errors from choosing the delegate or from logging.
                // Errors from the configuration itself are handled in the deferred catch.
                McpAnalyticsLogger.LogCriticalError("configuration", "Failed to setup client configuration", ex.StackTrace, new Dictionary<string, object>
                {
                    { "client", analyticsClientName },
                    { "exception_type", ex.GetType().Name }
                });
            }
        }

        /// <summary>
        /// Checks if a specific MCP client is configured.
        /// </summary>
        /// <param name="mcpClient">The MCP client to check.</param>
        /// <returns>True if the client is configured, false otherwise.</returns>
        private static bool IsMcpClientConfigured(McpClient mcpClient) =>
            mcpClient switch
            {
                McpClient.ZalveLiaDesktop => McpClientConfigurator.IsConfiguredForZalveLia(),
                McpClient.GitHubCopilot => McpClientConfigurator.IsConfiguredForCopilot(),
                McpClient.Cursor => McpClientConfigurator.IsConfiguredForCursor(),
                McpClient.Windsurf => McpClientConfigurator.IsConfiguredForWindsurf(),
                McpClient.ClaudeDesktop => McpClientConfigurator.IsConfiguredForClaude(),
                _ => throw new ArgumentOutOfRangeException(nameof(mcpClient), mcpClient, null)
            };

        /// <summary>
        /// Draws the dashboard dialog for the ZalveLia dashboard window.
        /// </summary>
        private void DrawDashboardDialog()
        {
            var editorRect = new Rect(0, 0, position.width, position.height);

            // Central mini area
            GUILayout.BeginArea(new Rect(0, 0, position.width - 20, position.height)
            {
                center = editorRect.center
            });

            // Buffer
            GUILayout.Space(10);

            // Nav bar
            GUILayout.BeginHorizontal();

            // Logo
            var navbarLogoStyle = new GUIStyle
            {
                alignment = TextAnchor.MiddleLeft,
                fixedHeight = 40,
                fixedWidth = 40
            };
            GUILayout.Box(LoadPackageAsset<Texture>("Textures/Logo_NavBar.png"), navbarLogoStyle);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // Custom styles with larger fonts
            var dashboardTitleStyle = new GUIStyle(_titleStyle)
            {
                alignment = TextAnchor.MiddleLeft
            };

            var sectionTitleStyle = new GUIStyle(_titleStyle)
            {
                alignment = TextAnchor.MiddleLeft,
                fontSize = 16
            };

            var sectionBodyTextStyle = new GUIStyle(_paragraphStyle)
            {
                fontSize = 14
            };

            var footerTextStyle = new GUIStyle(_paragraphStyle)
            {
                normal =
                {
                    textColor = new Color32(165, 165, 165, 255)
                }
            };

            // Title
            GUILayout.Space(10);
            GUILayout.Label("MCP Dashboard", dashboardTitleStyle);
            GUILayout.Space(10);

            // Main sections
            _dashboardScrollPosition = GUILayout.BeginScrollView(_dashboardScrollPosition);

            // Connection section
            GUILayout.BeginVertical(_sectionAreaStyle);
            GUILayout.Label("Connection Mode", sectionTitleStyle);
            GUILayout.Space(5);
            GUILayout.BeginHorizontal();
            // Each mode button is disabled while its mode is active, so clicking it never
            // re-triggers a switch to the current mode.
            GUI.enabled = McpConnectionManager.ConnectionType != McpConnectionType.ZeroMqHub;
            if (GUILayout.Button("ZalveLia Desktop App", _buttonStyle))
            {
                McpConnectionManager.SwitchToZeroMqHub();
            }
            GUI.enabled = McpConnectionManager.ConnectionType != McpConnectionType.TcpServer;
            if (GUILayout.Button("Other Clients", _buttonStyle))
            {
                McpConnectionManager.SwitchToTcpServer();
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
            if (McpConnectionManager.ConnectionType == McpConnectionType.TcpServer)
            {
                string serverStateMessage;
                var serverDetails = "";
                var serverRunning = false;
                var serverError = false;
                string retryButtonLabel = null;
                // The retry button is shown only when both a label and an action are set. Only the
                // TCP error state sets them.
                Action retryAction = null;

                switch (McpConnectionManager.Status)
                {
                    case McpConnectionStatus.RunningFallbackServer:
                        serverStateMessage = "Running TCP Server";
                        serverDetails = $"Port: {McpBridgeServer.Port}";
                        serverRunning = true;
                        break;
                    case McpConnectionStatus.FallbackServerError:
                        serverStateMessage = "TCP Server Error";
                        // The error text may be null or empty. In that case the check below skips
                        // the help box, but the retry button still shows.
                        serverDetails = McpBridgeServer.StartErrorMessage;
                        serverRunning = false;
                        serverError = true;
                        retryButtonLabel = "Retry TCP Server";
                        // SwitchToTcpServer does nothing while the mode is already TCP, so the
                        // server itself is started again.
                        retryAction = McpBridgeServer.Start;
                        break;
                    default:
                        serverStateMessage = "TCP Server Stopped";
                        serverRunning = false;
                        break;
                }

                var (style, indicatorTexture) = GetServerIndicator(serverRunning);

                GUILayout.BeginHorizontal();
                GUILayout.Box(indicatorTexture, style, GUILayout.Height(16));
                GUILayout.Label(serverStateMessage, sectionBodyTextStyle);
                GUILayout.EndHorizontal();

                if (!string.IsNullOrEmpty(serverDetails))
                {
                    if (serverError)
                    {
                        EditorGUILayout.HelpBox(serverDetails, MessageType.Error);
                    }
                    else
                    {
                        GUILayout.Label(serverDetails, footerTextStyle);
                    }
                }

                if (retryButtonLabel != null && retryAction != null && GUILayout.Button(retryButtonLabel, _buttonStyle, GUILayout.Height(30)))
                {
                    retryAction();
                }
            }
            else
            {
                string hubStateMessage;
                // In the hub branch the details, error flag and retry values are never set. The
                // display blocks that follow do nothing here.
                var hubDetails = "";
                var hubConnected = false;
                var hubError = false;
                string retryButtonLabel = null;
                Action retryAction = null;

                switch (McpConnectionManager.Status)
                {
                    case McpConnectionStatus.ConnectingToHub:
                        hubStateMessage = "Connecting to ZalveLia Desktop App...";
                        hubConnected = false;
                        break;
                    case McpConnectionStatus.ConnectedToHub:
                        hubStateMessage = "Connected to ZalveLia Desktop App";
                        hubConnected = true;
                        break;
                    default:
                        hubStateMessage = "Disconnected from ZalveLia Desktop App";
                        hubConnected = false;
                        break;
                }

                var (style, indicatorTexture) = GetServerIndicator(hubConnected);

                GUILayout.BeginHorizontal();
                GUILayout.Box(indicatorTexture, style, GUILayout.Height(16));
                GUILayout.Label(hubStateMessage, sectionBodyTextStyle);
                GUILayout.EndHorizontal();

                if (!string.IsNullOrEmpty(hubDetails))
                {
                    if (hubError)
                    {
                        EditorGUILayout.HelpBox(hubDetails, MessageType.Error);
                    }
                    else
                    {
                        GUILayout.Label(hubDetails, footerTextStyle);
                    }
                }

                if (retryButtonLabel != null && retryAction != null && GUILayout.Button(retryButtonLabel, _buttonStyle, GUILayout.Height(30)))
                {
                    retryAction();
                }
            }
            GUILayout.EndVertical();

            GUILayout.Space(4);

            // Relay Server Section (Only shown when using the TCP server)
            if (McpConnectionManager.ConnectionType == McpConnectionType.TcpServer)
            {
                GUILayout.BeginVertical(_sectionAreaStyle);
                GUILayout.Label("Relay Server", sectionTitleStyle);
                GUILayout.Space(2);

                var isInstalling = McpRelayInstaller.IsInstalling;
                var isInstalled = McpRelayInstaller.IsInstalled();
                var hasUpdate = McpRelayInstaller.IsUpdateAvailable;

                string message;
                bool isFullyInstalled;
                if (isInstalling)
                {
                    // The label reads "Updating" only when an install is already on disk and an
                    // update is flagged. An install from nothing reads "Installing".
                    message = isInstalled && hasUpdate ? "Updating..." : "Installing...";
                    isFullyInstalled = false;
                }
                else if (isInstalled)
                {
                    message = "Installed";
                    isFullyInstalled = true;
                }
                else
                {
                    message = "Not Installed";
                    isFullyInstalled = false;
                }

                var (serverStatusStyle, statusTexture) = GetServerIndicator(isFullyInstalled);

                GUILayout.Space(2);
                GUILayout.BeginHorizontal();
                GUILayout.Box(statusTexture, serverStatusStyle, GUILayout.Height(16));
                GUILayout.Label(message, sectionBodyTextStyle);
                GUILayout.EndHorizontal();

                GUILayout.Space(2);
                GUILayout.Label("Transport: stdio", footerTextStyle);
                GUILayout.Space(2);

                if (isInstalled)
                {
                    var version = McpRelayInstaller.GetInstallationVersion() ?? "Unknown";
                    GUILayout.Label($"Version: {version}", footerTextStyle);
                }

                if (!isInstalled && !isInstalling)
                {
                    if (GUILayout.Button("Install Now", _buttonStyle, GUILayout.Width(100), GUILayout.Height(30)))
                    {
                        // The install is deferred to delayCall and runs as async void, so its
                        // exception is caught and logged inside the lambda. The button hides by
                        // itself once IsInstalling turns true.
                        EditorApplication.delayCall += async () =>
                        {
                            try
                            {
                                await McpRelayInstaller.InstallLatestVersion();
                            }
                            catch (Exception ex)
                            {
                                CustomLogger.LogError($"Manual installation failed: {ex.Message}");
                            }
                        };
                    }
                }

                GUILayout.EndVertical();
            }

            GUILayout.Space(4);

            // Client Section (Only shown when using the TCP server)
            if (McpConnectionManager.ConnectionType == McpConnectionType.TcpServer)
            {
                GUILayout.BeginVertical(_sectionAreaStyle);
                GUILayout.Label("Clients", sectionTitleStyle);
                GUILayout.Space(2);

                foreach (McpClient mcpClient in Enum.GetValues(typeof(McpClient)))
                {
                    // ZalveLia Desktop is skipped here because it is reached through the hub mode
                    // button, not through TCP client setup.
                    if (mcpClient == McpClient.ZalveLiaDesktop)
                        continue;

                    GUILayout.BeginHorizontal(_listItemStyle);
                    var (logoStyle, logoTexture) = GetClientMcpLogo(mcpClient);
                    var mcpClientName = GetClientMcpName(mcpClient);

                    GUILayout.Box(logoTexture, logoStyle, GUILayout.Height(30));
                    GUILayout.Label(mcpClientName, _paragraphStyle, GUILayout.Height(30));
                    GUILayout.FlexibleSpace();
                    // IsMcpClientConfigured is called for every client on every repaint. Its cost
                    // grows with the number of listed clients.
                    var isConfigured = IsMcpClientConfigured(mcpClient);
                    GUI.enabled = !isConfigured;
                    if (GUILayout.Button(isConfigured ? "Configured" : "Configure", _buttonStyle,
                            GUILayout.Width(100), GUILayout.Height(30)))
                    {
                        ConfigureMcpClient(mcpClient);
                    }
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(10);

                // Manual configuration button for other clients
                if (GUILayout.Button("Manual Configuration for Other Clients", _buttonStyle, GUILayout.Height(30)))
                {
                    McpManualConfigWindow.ShowWindow();
                    McpAnalyticsLogger.LogManualConfigurationOpened();
                }

                GUILayout.EndVertical();
            }

            // Settings Section
            GUILayout.BeginVertical(_sectionAreaStyle);
            GUILayout.Label("Settings", sectionTitleStyle);
            GUILayout.Space(5);

            var currentAutoUpdateState = McpBridgeUpdater.IsAutoUpdateEnabled;
            var newAutoUpdateState = GUILayout.Toggle(currentAutoUpdateState, " Automatically check for updates");
            // The setting is written only when the toggle changes, so the updater is not written
            // to on every repaint.
            if (newAutoUpdateState != currentAutoUpdateState)
            {
                McpBridgeUpdater.IsAutoUpdateEnabled = newAutoUpdateState;

                // If the user just enabled automatic updates, trigger an immediate check
                if (newAutoUpdateState)
                {
                    // Turning auto-update on runs a silent check right away, so there is no wait
                    // for the next scheduled check.
                    McpBridgeUpdater.UpdateToLatestVersion(false); // Silent check
                }
            }

            GUILayout.Space(10);

            // The button is disabled while a check is running, so a second check cannot overlap
            // the first.
            GUI.enabled = !McpBridgeUpdater.IsCheckingForUpdates;
            if (GUILayout.Button(McpBridgeUpdater.IsCheckingForUpdates ? "Checking..." : "Check for Updates Now", _buttonStyle, GUILayout.Height(30)))
            {
                McpBridgeUpdater.UpdateToLatestVersion(true); // Manual check always forces
            }

            GUI.enabled = true;
            GUILayout.EndVertical();
            
            GUILayout.Space(10);

            GUILayout.EndScrollView();
            
            // Footer
            GUILayout.FlexibleSpace();
            GUILayout.Label("Version " + McpBridgeUpdater.GetPackageVersion(), _versionTextStyle);

            GUILayout.EndArea();
        }
        #endregion

        /// <summary>
        /// Draws the GUI of the ZalveLia dashboard window.
        /// </summary>
        private void OnGUI()
        {
            // The styles are rebuilt on every OnGUI call because they read GUI.skin, which is only
            // valid inside OnGUI. Caching them here would need a skin-change check.
            SetupStyles();
            DrawBackground();

            (_currentDialog switch
            {
                McpDashboardDialog.Splash => (Action)DrawSplashDialog,
                McpDashboardDialog.SignIn => DrawSignInDialog,
                McpDashboardDialog.SignUp => DrawSignUpDialog,
                McpDashboardDialog.Dashboard => DrawDashboardDialog,
                _ => DrawSplashDialog
            })?.Invoke();
        }

        /// <summary>
        /// Update EditorWindow.
        /// </summary>
        private void Update()
        {
            // Splash logo
            if (!_logoFadeDone)
            {
                // The fade runs on a clock that Update advances. The curve is sampled before the
                // clock moves, so the first frame shows alpha 0. The input goes past 1 on the last
                // frame, and the curve clamps it to the end value. With a 2-second duration and
                // 0.5 s elapsed, the curve is sampled at 0.25.
                _logoFade = LogoFadeCurve.Evaluate(_logoFadeTime / LogoFadeDuration);
                // The done flag is tested before the time is added, so one more frame runs after
                // the time reaches the duration. Once this is true, the splash moves to
                // LandingDialog and Update stops driving the fade.
                _logoFadeDone = _logoFadeTime >= LogoFadeDuration;
                // Time.deltaTime is used here as given, with no clamp. A long editor stall can
                // make the splash finish within one frame.
                _logoFadeTime += Time.deltaTime;
                if (_logoFadeDone)
                {
                    _currentDialog = LandingDialog;
                    // This pins the alpha to 1, so a value near 1 from the last sample does not
                    // stay on screen.
                    _logoFade = 1;
                }
                // The window is repainted every tick while the fade runs. Without it,
                // OnInspectorUpdate would only repaint about ten times a second and the fade would
                // look choppy.
                Repaint();
            }

            // Signing in
            if (_signingIn)
            {
                // This uses the wall clock, not Time.deltaTime, so the stub delay still elapses
                // while the editor is idle. Once 2 seconds pass, the flags flip once.
                var totalSeconds = (DateTime.Now - _signInDate).TotalSeconds;
                if (totalSeconds >= AuthStubDuration)
                {
                    _signingIn = false;
                    _signedIn = true;
                }
            }

            // Signing up
            if (_signingUp)
            {
                var totalSeconds = (DateTime.Now - _signUpDate).TotalSeconds;
                if (totalSeconds >= AuthStubDuration)
                {
                    _signingUp = false;
                    _signedUp = true;
                }
            }
        }

        /// <summary>
        /// Repaints the dashboard.
        /// </summary>
        private void OnInspectorUpdate() => Repaint();

        /// <summary>
        /// Repaints the dashboard when it gains focus.
        /// </summary>
        private void OnFocus() => Repaint();

        /// <summary>
        /// Validates a user's full name.
        /// </summary>
        private static bool ValidateFullName(string fullName) =>
            new Regex("^[a-zA-Z\\s\\-\\.]{2,}$").IsMatch(fullName);

        /// <summary>
        /// Validates a user's email address.
        /// </summary>
        /// <param name="email">Email address to validate.</param>
        private static bool ValidateEmailAddress(string email) =>
            new Regex(@"^\S+@\S+\.\S+$").IsMatch(email);

        /// <summary>
        /// Validates a user's password.
        /// </summary>
        /// <param name="password">Password to validate.</param>
        private static bool ValidatePassword(string password) =>
            new Regex(@".{8,}").IsMatch(password);

        /// <summary>
        /// Gets the package path, supporting both embedded packages and gitmodules.
        /// </summary>
        /// <returns>The package path.</returns>
        private static string GetPackagePath()
        {
            // First, check if it's an embedded package in Assets
            if (Directory.Exists("Assets/McpBridge"))
            {
                return "Assets/McpBridge";
            }

            // Second, check if it's a git submodule or direct package reference
            var packagePath = "Packages/com.zalveliaai.advancedunitymcp";
            if (Directory.Exists(packagePath))
            {
                return packagePath;
            }

            // Third, try to find it in the package cache (for cases where it's referenced by git URL)
            var packageCacheDirectories = Directory.GetDirectories("Packages", "com.zalveliaai.advancedunitymcp@*");
            if (packageCacheDirectories.Length > 0)
            {
                // The path is changed to forward slashes, because AssetDatabase paths use "/".
                return packageCacheDirectories[0].Replace('\\', '/');
            }

            // If none found, return the default path that will fail gracefully
            Debug.LogError("Could not find MCP Bridge package!");
            // If no folder is found, this path is still returned so callers get a path instead of
            // an exception. Later loads from it return null and log an error.
            return "Assets/McpBridge";
        }

        /// <summary>
        /// Loads an asset in the project.
        /// </summary>
        /// <typeparam name="T">Expected type of the asset.</typeparam>
        /// <param name="relativePath">The path of the asset, relative to the MCP Bridge folder (to be combined with <see cref="GetPackagePath"/>).</param>
        /// <returns>The loaded asset if found.</returns>
        public static T LoadPackageAsset<T>(string relativePath) where T : Object
        {
            // GetPackagePath is run again on each load, which hits the disk every time. Draw code
            // calls this many times per frame.
            var path = Path.Combine(GetPackagePath(), relativePath);
            // A null result is returned to the caller. GUILayout.Box with a null texture draws an
            // empty box, so a missing asset does not throw.
            var asset = AssetDatabase.LoadAssetAtPath<T>(path);
            if (asset == null)
            {
                // This can help debug asset loading issues
                CustomLogger.LogError($"Failed to load asset at path: {path}");
            }

            return asset;
        }

        /// <summary>
        /// Loads an asset in the project as an Unity Object.
        /// </summary>
        /// <param name="relativePath">The path of the asset, relative to the MCP Bridge folder (to be combined with <see cref="GetPackagePath"/>).</param>
        /// <param name="type">Expected type of the asset.</param>
        /// <returns>The loaded asset if found.</returns>
        public static Object LoadPackageAsset(string relativePath, Type type)
        {
            var path = Path.Combine(GetPackagePath(), relativePath);
            var asset = AssetDatabase.LoadAssetAtPath(path, type);
            if (asset == null)
            {
                // This can help debug asset loading issues
                CustomLogger.LogError($"Failed to load asset at path: {path}");
            }

            return asset;
        }
    }
}
