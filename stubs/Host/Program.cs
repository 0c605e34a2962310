// The example that plays the game's plug-in host for pdComp: started from the game folder it lays
// out (see Host.csproj), it loads Plugins/LSPDFR/pdComp.dll as the host does, creates the police
// mod plug-in in it and calls Initialize, then reads typed commands (Commands.cs), one a line, from
// the file named on its command line or else from standard input. Every log line and notification
// is printed as it happens (Rage.Host.Output). Game fibers run one at a time, in turn with the
// frame loop (Rage.Host.RunFrames), at the game's pace; after each command a couple of frames run so the plug-in sees it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LSPD_First_Response.Mod.API;
using Rage;
using RageHost = Rage.Host;

namespace GameHost
{
    internal static class Program
    {
        /// <summary>Frames run after each command, so the plug-in's fibers see what it did.</summary>
        private const int FramesAfterCommand = 2;

        /// <summary>The longest a fiber started by the host may take before the host goes on (ms of game time).</summary>
        private const int FiberTimeoutMs = 120000;

        private static readonly string PluginsDir = Path.Combine("Plugins", "LSPDFR");

        /// <summary>The folder the host was started from: screenshots and the command file are relative to it.</summary>
        internal static string StartDirectory { get; private set; }

        internal static Plugin Plugin { get; private set; }

        private static int Main(string[] args)
        {
            StartDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPlugins;

            Plugin = LoadPlugin(Path.Combine(PluginsDir, "pdComp.dll"));
            if (Plugin == null) return 1;
            // The police mod loads every plug-in assembly in Plugins/LSPDFR at the game's start, so
            // the add-ons that are there are loaded before pdComp goes on duty.
            foreach (string file in Directory.GetFiles(PluginsDir, "*.dll")) Assembly.LoadFrom(file);
            RunOnFiber("Initialize", Plugin.Initialize);

            TextReader input = args.Length > 0 ? File.OpenText(Path.Combine(StartDirectory, args[0])) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                bool go;
                try
                {
                    go = Commands.Run(line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[host] error: " + ex.Message);
                    go = true;
                }
                if (!go) break;
                RunFrames(FramesAfterCommand);
            }
            if (line == null) Commands.Quit();
            Console.Out.Flush();
            Environment.Exit(0);
            return 0;
        }

        /// <summary>Loads the plug-in assembly and creates its police mod plug-in class.</summary>
        private static Plugin LoadPlugin(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            Type type = types.FirstOrDefault(t => typeof(Plugin).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
            {
                Console.WriteLine("[host] no LSPD_First_Response.Mod.API.Plugin class in " + path);
                return null;
            }
            Console.WriteLine("[host] loaded " + path + ", plug-in " + type.FullName);
            return (Plugin)Activator.CreateInstance(type);
        }

        /// <summary>As the host does for plug-ins: an assembly not found beside Host.exe is looked for in Plugins/LSPDFR.</summary>
        private static Assembly ResolveFromPlugins(object sender, ResolveEventArgs args)
        {
            string file = Path.Combine(Path.GetFullPath(PluginsDir), new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }

        /// <summary>Whether the assembly is loaded: the host fires an add-on's events only once pdComp has asked for it.</summary>
        internal static bool IsLoaded(string assemblyName) =>
            AppDomain.CurrentDomain.GetAssemblies().Any(a => string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Runs frames at the game's pace: each frame lasts at least Rage.Host.FrameTimeMs of wall
        /// time, as in the game, whose plug-ins time their animations, scans and court hearings by
        /// the real clock.
        /// </summary>
        internal static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                var clock = Stopwatch.StartNew();
                RageHost.RunFrames(1);
                int left = RageHost.FrameTimeMs - (int)clock.ElapsedMilliseconds;
                if (left > 0) Thread.Sleep(left);
            }
        }

        /// <summary>Runs frames at the game's pace until that many milliseconds of game time have passed.</summary>
        internal static void RunFor(int milliseconds)
        {
            long until = RageHost.GameTime + Math.Max(0, milliseconds);
            while (RageHost.GameTime < until) RunFrames(1);
        }

        /// <summary>Runs the action on a new game fiber, running frames until it has ended.</summary>
        internal static void RunOnFiber(string name, Action action)
        {
            bool done = false;
            GameFiber.StartNew(() =>
            {
                try { action(); }
                finally { done = true; }
            }, name);
            long until = RageHost.GameTime + FiberTimeoutMs;
            while (!done && RageHost.GameTime < until) RunFrames(1);
            if (!done) Console.WriteLine("[host] " + name + " is still running after " + FiberTimeoutMs / 1000 + " s of game time; going on.");
        }
    }
}
