// Stand-in of Unity's immediate-mode GUI (GUI, GUILayout, EditorGUILayout, EditorWindow): nothing is drawn; each pass records text lines and answers queued clicks.
using System;
using System.Collections.Generic;
using UnityEditor;

namespace UnityEngine
{
    public partial class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public partial class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public bool stretchWidth;
        public bool stretchHeight;
        public float fixedWidth;
        public float fixedHeight;
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset border = new RectOffset();
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();

        public GUIStyle() { }

        /// <summary>
        /// Copies only these six settings, while Unity's copy constructor copies the whole style.
        /// Here the copy keeps its defaults for padding, margin, border, the normal, hover and
        /// active states, fixed sizes and stretch flags.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle box = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
    }

    public sealed partial class GUILayoutOption { }

    public static partial class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => EditorHost.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => EditorHost.Record(text);

        public static bool Button(string text, params GUILayoutOption[] options) => EditorHost.Control(text, $"[{text}]");
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => EditorHost.Control(text, $"[{text}]");

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => EditorHost.Control(text, (value ? "[x] " : "[ ] ") + text) ? !value : value;

        public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] options) { }

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}

namespace UnityEditor
{
    using UnityEngine;

    public enum MessageType { None, Info, Warning, Error }

    public static partial class EditorGUIUtility
    {
        /// <summary>
        /// Always true in this stub; in Unity it follows the editor's chosen skin.
        /// </summary>
        public static bool isProSkin => true;
        /// <summary>
        /// Kept in memory here, unlike Unity, which reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static partial class EditorGUILayout
    {
        public static void HelpBox(string message, MessageType type) => EditorHost.Record("! " + message);

        /// <summary>
        /// The text comes back unchanged, because this stub takes no typed input, whereas Unity
        /// returns the edited text.
        /// </summary>
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            EditorHost.Record(text ?? "");
            return text;
        }

        public static string PasswordField(string password, GUIStyle style, params GUILayoutOption[] options)
        {
            EditorHost.Record(new string('*', password?.Length ?? 0));
            return password;
        }

        public static void SelectableLabel(string text, GUIStyle style, params GUILayoutOption[] options) => EditorHost.Record(text);
    }

    public partial class EditorWindow : ScriptableObject
    {
        public Rect position { get; set; } = new Rect(0, 0, 800, 900);
        public Vector2 minSize { get; set; }
        public string title { get; private set; }

        /// <summary>Makes or returns the open window of this type; a new one gets OnEnable.</summary>
        public static T GetWindow<T>(string title) where T : EditorWindow, new()
        {
            foreach (var open in EditorHost.Windows)
            {
                if (open is T existing) return existing;
            }
            var window = new T { title = title, name = title };
            EditorHost.Windows.Add(window);
            EditorHost.Invoke(window, "OnEnable");
            return window;
        }

        public void Repaint() { }

        public void Show() { }

        public void Focus() { }

        public void Close()
        {
            // Only removes the window and runs OnDisable; Unity also destroys the window and calls
            // OnDestroy.
            if (EditorHost.Windows.Remove(this))
            {
                EditorHost.Invoke(this, "OnDisable");
            }
        }
    }
}
