// Stand-in of the Unity editor program: loads the plug-in in a project folder, ticks the editor loop and takes commands from standard input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEditor;

namespace ZalveLia.UnityMcp.EditorHostExample
{
    public static class Program
    {
        private const int FrameMilliseconds = 20;

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: dotnet run --project stubs/EditorHost -- <Unity project folder>");
                return 2;
            }
            Directory.SetCurrentDirectory(args[0]);
            Console.WriteLine($"Editor started on {Directory.GetCurrentDirectory()}. Commands: menu PATH | click LABEL [N] | screen | quit");

            var commands = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    commands.Enqueue(line.Trim());
                }
                commands.Enqueue("quit");
            }) { IsBackground = true };

            EditorHost.Load(typeof(ZalveLia.UnityMcp.Editor.McpCommandExecutor).Assembly);
            reader.Start();
            while (true)
            {
                // One command a frame, so that each one sees the frames that the previous one caused.
                if (commands.TryDequeue(out string command))
                {
                    if (!Run(command))
                    {
                        EditorHost.Quit();
                        Console.WriteLine("Editor quit.");
                        return 0;
                    }
                }
                EditorHost.Tick();
                Thread.Sleep(FrameMilliseconds);
            }
        }

        /// <summary>Runs one command; false for quit.</summary>
        private static bool Run(string command)
        {
            string[] words = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? words[1] : "";
            switch (words.Length > 0 ? words[0] : "")
            {
                case "quit":
                    return false;
                case "screen":
                    Console.Write(EditorHost.Screen());
                    Console.WriteLine($"(copy buffer: {EditorGUIUtility.systemCopyBuffer})");
                    break;
                case "menu":
                    Console.WriteLine(EditorApplication.ExecuteMenuItem(rest) ? $"Ran menu item {rest}." : $"No menu item {rest}.");
                    break;
                case "click":
                    int space = rest.LastIndexOf(' '), index = 0;
                    bool indexed = space > 0 && int.TryParse(rest.Substring(space + 1), out index);
                    EditorHost.Click(indexed ? rest.Substring(0, space) : rest, index);
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine($"Unknown command: {command}. Commands: menu PATH | click LABEL [N] | screen | quit");
                    break;
            }
            return true;
        }
    }
}
