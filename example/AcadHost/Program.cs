/*
 * Plays the host application for a plug-in assembly, driven by stdin. Main takes the plug-in path
 * and the drawing from the arguments, opens or creates a document, loads the assembly, calls
 * Initialize on its first concrete IExtensionApplication and prints what that added to eplot.log.
 * It then indexes the public methods marked CommandMethod or LispFunction by global name and reads
 * stdin line by line: a line in parentheses goes to CallLisp, a known name runs that command, and
 * end of input calls Terminate. Editor.InputReader reads the same stdin, so a prompt consumes the
 * lines that follow its command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace AcadHost
{
    /// <summary>
    /// Does AutoCAD's part for the plug-in on the stand-in, and no more: opens a drawing, loads the plug-in,
    /// calls Initialize, runs commands and LISP functions read from stdin, answers prompts from stdin,
    /// and calls Terminate at the end of input.
    /// Usage: AcadHost.exe [drawing.json] [--plugin path\to\AcadPlotting26.dll]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string hostDir = AppDomain.CurrentDomain.BaseDirectory;
            // With a BaseDirectory of ...\example\AcadHost\bin\Release\net48\, Parent.Name is
            // Release, and the five ".." steps climb from net48 to the folder above example, where
            // AcadPlotting\bin\Release\net48 is then looked for.
            string configuration = new DirectoryInfo(hostDir).Parent?.Name ?? "Debug";
            string plugin = Path.GetFullPath(Path.Combine(hostDir, "..", "..", "..", "..", "..", "AcadPlotting", "bin", configuration, "net48", "AcadPlotting26.dll"));
            string drawing = null;
            for (int i = 0; i < args.Length; i++)
            {
                // --plugin takes the next argument, and any other argument becomes the drawing,
                // with the last one winning; a trailing --plugin with nothing after it is itself
                // taken as the drawing.
                if (args[i] == "--plugin" && i + 1 < args.Length) plugin = Path.GetFullPath(args[++i]);
                else drawing = args[i];
            }

            var document = drawing == null ? Application.DocumentManager.Add("") : Application.DocumentManager.Open(Path.GetFullPath(drawing));
            Console.WriteLine("Drawing: " + document.Name);
            Editor.InputReader = Console.ReadLine;

            Assembly assembly = Assembly.LoadFrom(plugin);
            Console.WriteLine("Loaded: " + plugin);
            string log = Path.Combine(Path.GetDirectoryName(plugin), "eplot.log");
            long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

            Type appType = assembly.GetTypes().First(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
            var app = (IExtensionApplication)Activator.CreateInstance(appType);
            Run("Initialize", app.Initialize);
            ShowLog(log, logStart);

            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            var lispFunctions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (MethodInfo method in assembly.GetTypes().SelectMany(t => t.GetMethods()))
            {
                var command = method.GetCustomAttribute<CommandMethodAttribute>();
                if (command != null) commands[command.GlobalName] = method;
                var lisp = method.GetCustomAttribute<LispFunctionAttribute>();
                if (lisp != null) lispFunctions[lisp.GlobalName] = method;
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.StartsWith("(") && line.EndsWith(")"))
                {
                    CallLisp(lispFunctions, line);
                }
                else if (commands.TryGetValue(line, out MethodInfo method))
                {
                    Console.WriteLine("Command: " + line);
                    // A non-static command gets a fresh instance of its declaring type on every
                    // call, so instance fields keep nothing between commands; the method is
                    // invoked with no arguments.
                    object target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType);
                    Run(line, () => method.Invoke(target, null));
                }
                else if (line.Length > 0)
                {
                    Console.WriteLine("Unknown command: " + line);
                }
            }

            Run("Terminate", app.Terminate);
            return 0;
        }

        private static void CallLisp(Dictionary<string, MethodInfo> lispFunctions, string line)
        {
            // The inner text splits into quoted strings, whose contents land in group 1 and may
            // hold backslash escapes, and runs of non-whitespace: (plot "a b" 3 2.5 x) gives plot,
            // "a b", 3, 2.5 and x.
            var tokens = Regex.Matches(line.Substring(1, line.Length - 2), "\"((?:[^\"\\\\]|\\\\.)*)\"|(\\S+)").Cast<Match>().ToList();
            if (tokens.Count == 0 || !lispFunctions.TryGetValue(tokens[0].Value, out MethodInfo method))
            {
                Console.WriteLine("; error: no function definition: " + (tokens.Count > 0 ? tokens[0].Value : ""));
                return;
            }
            // int is tried before double, so 3 becomes type code 5010 and 2.5 becomes 5001;
            // 99999999999 overflows int and falls through to 5001, and x stays a 5005 string like
            // the quoted ones.
            var values = tokens.Skip(1).Select(t =>
                t.Groups[1].Success ? new TypedValue(5005, Regex.Unescape(t.Groups[1].Value))
                : int.TryParse(t.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? new TypedValue(5010, n)
                : double.TryParse(t.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? new TypedValue(5001, d)
                : new TypedValue(5005, t.Value)).ToArray();
            Run(tokens[0].Value, () =>
            {
                // The function is invoked as static with one argument, which is null rather than
                // an empty ResultBuffer when no arguments were given.
                var result = (ResultBuffer)method.Invoke(null, new object[] { values.Length == 0 ? null : new ResultBuffer(values) });
                Console.WriteLine(result == null ? "nil" : string.Join(" ", result.AsArray().Select(v => v.Value is string s ? "\"" + s + "\"" : Convert.ToString(v.Value, CultureInfo.InvariantCulture))));
            });
        }

        /// <summary>
        /// Reports an exception the way AutoCAD does for a plug-in, then carries on.
        /// </summary>
        private static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                System.Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.WriteLine("Unhandled exception in " + what + ": " + inner.GetType().FullName + ": " + inner.Message);
            }
        }

        private static void ShowLog(string log, long start)
        {
            if (!File.Exists(log))
            {
                return;
            }
            // FileShare.ReadWrite lets the log be read while the plug-in still holds it open for
            // writing; if the file shrank below start, the seek lands past its end and nothing is
            // printed.
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(start, SeekOrigin.Begin);
                Console.Write(reader.ReadToEnd());
            }
        }
    }
}
