// Stand-in of the Unity editor's host loop: loads the plug-in, runs editor frames, draws windows as text and takes clicks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace UnityEditor
{
    public static class EditorHost
    {
        internal static readonly List<EditorWindow> Windows = new List<EditorWindow>();
        private static readonly Dictionary<EditorWindow, string> LastPass = new Dictionary<EditorWindow, string>();
        private static readonly object Gate = new object();
        private static (string label, int index)? _pendingClick;
        private static int _seen;
        private static StringBuilder _pass;

        /// <summary>Runs the static constructors of [InitializeOnLoad] classes and the [InitializeOnLoadMethod] methods.</summary>
        public static void Load(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                if (type.GetCustomAttribute<InitializeOnLoadAttribute>() != null)
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.GetCustomAttribute<InitializeOnLoadMethodAttribute>() != null)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }

        /// <summary>One editor frame: time, the delay calls queued so far, update, then each window's Update and OnGUI.</summary>
        public static void Tick()
        {
            lock (Gate)
            {
                Time.frameCount++;
                Time.time += Time.deltaTime;
                var calls = EditorApplication.delayCall;
                EditorApplication.delayCall = null;
                Guarded(() => calls?.Invoke());
                Guarded(() => EditorApplication.update?.Invoke());
                _seen = 0;
                foreach (var window in Windows.ToList())
                {
                    Invoke(window, "Update");
                    if (!Windows.Contains(window)) continue;
                    _pass = new StringBuilder();
                    Invoke(window, "OnGUI");
                    LastPass[window] = _pass.ToString();
                    _pass = null;
                }
                if (_pendingClick != null)
                {
                    Console.WriteLine($"No enabled button or toggle \"{_pendingClick.Value.label}\" to click.");
                    _pendingClick = null;
                }
            }
        }

        /// <summary>Queues a click on the n-th button or toggle with this label (leading and trailing spaces aside), answered in the next frame.</summary>
        public static void Click(string label, int n = 0)
        {
            lock (Gate) _pendingClick = (label.Trim(), n);
        }

        /// <summary>The text of the last OnGUI pass of each open window, under its title.</summary>
        public static string Screen()
        {
            lock (Gate)
            {
                var text = new StringBuilder();
                foreach (var window in Windows)
                {
                    text.AppendLine($"=== {window.title} ===");
                    text.Append(LastPass.TryGetValue(window, out var pass) ? pass : "");
                }
                return text.ToString();
            }
        }

        public static void Quit()
        {
            lock (Gate) EditorApplication.RaiseQuitting();
        }

        internal static void Invoke(object target, string method)
        {
            Guarded(() => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null));
        }

        /// <summary>As in the editor, an exception in a callback is logged and the frame goes on.</summary>
        private static void Guarded(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException { InnerException: not null } ? e.InnerException : e;
                Debug.LogError($"{inner.GetType().Name}: {inner.Message}\n{inner.StackTrace}");
            }
        }

        internal static void Record(string text)
        {
            _pass?.AppendLine(text);
        }

        /// <summary>Records a button or toggle and tells whether the queued click is on it.</summary>
        internal static bool Control(string label, string line)
        {
            Record(line);
            if (_pendingClick == null || _pendingClick.Value.label != label.Trim()) return false;
            if (_seen++ != _pendingClick.Value.index || !GUI.enabled) return false;
            _pendingClick = null;
            return true;
        }
    }
}
